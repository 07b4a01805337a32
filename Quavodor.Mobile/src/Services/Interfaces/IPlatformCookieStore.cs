using System.Collections.Generic;
using System.Net;

namespace Quavodor.Mobile.Services.Interfaces
{
    // Provides access to the platform specific cookie store.
    public interface IPlatformCookieStore
    {
        // Enumerate the current cookie collection.
        IEnumerable<Cookie> CurrentCookies { get; }

        // Dump all cookies in the store to the log.
        void DumpAllCookiesToLog();

        // Delete all cookies in the store for a given site.
        void DeleteAllCookiesForSite(string url);

        /// <summary>
        /// Reloads cookies from the platform store and returns the refreshed collection.
        /// </summary>
        IEnumerable<Cookie> RefreshCookies();
    }
}

using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Quavodor.Mobile.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Quavodor.Mobile
{
    public class Settings
    {
        public const string Domain = "login.site-au.example";
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string Audience = "https://auth.example/userinfo";

        public const string InfoURL = "https://site.example/cms/downloads/app.html";
        public const string DashboardURL = "https://site-au.example/dashboard";

        public const string Version = "Version - 1.04";

        /// <summary>
        /// Resolved on every access through the settings plugin's current instance.
        /// </summary>
        static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        /// <summary>
        /// Stored as one JSON string under the "AuthenticationResult" key. Each get deserializes a
        /// fresh object, so changing its members does not persist; assign the whole result back to
        /// save.
        /// </summary>
        internal static AuthenticationResult authenticationResult
        {
            get
            {
                AuthenticationResult auth = new AuthenticationResult();
                string storedResult = AppSettings.GetValueOrDefault("AuthenticationResult", string.Empty);

                // With nothing stored, an empty AuthenticationResult is returned rather than null.
                if (!string.IsNullOrEmpty(storedResult))
                {
                    auth = JsonConvert.DeserializeObject<AuthenticationResult>(storedResult);
                }

                return auth;
            }
            set
            {
                AppSettings.AddOrUpdateValue("AuthenticationResult", JsonConvert.SerializeObject(value));
            }
        }
    }
}

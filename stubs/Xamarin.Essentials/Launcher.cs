// Stand-in for Xamarin.Essentials' Launcher: the served package's portable build throws on every
// call, so the address is handed on to Xamarin.Forms' Device.OpenUri, where the platform opens it.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
#pragma warning disable CS0618 // Device.OpenUri is the platform's own way to open an address.
            Device.OpenUri(uri);
#pragma warning restore CS0618
            return Task.CompletedTask;
        }
    }
}

/*
 * Tabbed page that builds its layout from XAML, then limits the whole process's networking to TLS
 * 1.2.
 */
using System.ComponentModel;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavodor.Mobile.Views
{
    [DesignTimeVisible(false)]
    public partial class MainPage : TabbedPage
    {
        public MainPage()
        {
            InitializeComponent();
            // Assigning replaces the process-wide protocol set rather than adding to it, so only
            // TLS 1.2 stays enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}

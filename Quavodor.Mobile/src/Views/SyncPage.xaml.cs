/*
 * Tabbed page whose content is defined entirely in its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavodor.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncPage : TabbedPage
    {
        public SyncPage()
        {
            // Builds the XAML-declared children; named elements are unset before this.
            InitializeComponent();
        }
    }
}

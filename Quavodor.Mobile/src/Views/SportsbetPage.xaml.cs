/*
 * Builds the compiled XAML layout for a page and binds it to a new view model per instance.
 */
using Quavodor.Common;
using Quavodor.Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavodor.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SportsbetPage : ContentPage
    {
        public SportsbetPage()
        {
            InitializeComponent();
            // Child elements' XAML bindings inherit this context.
            BindingContext = new SportsbetPageViewModel();
        }
    }
}

/*
 * Xamarin.Forms page code-behind that loads its compiled XAML and binds it to a new
 * BetfairPageViewModel.
 */
using Quavodor.Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavodor.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BetfairPage : ContentPage
    {
        public BetfairPage ()
        {
            InitializeComponent ();
            // Each page instance creates and binds its own view model.
            BindingContext = new BetfairPageViewModel();
        }
    }
}

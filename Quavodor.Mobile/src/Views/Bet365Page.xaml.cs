/*
 * Defines a Xamarin.Forms page with XAML compiled at build time, whose bindings resolve against a
 * view model it creates.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Quavodor.Mobile.ViewModels;

namespace Quavodor.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Bet365Page : ContentPage
    {
        public Bet365Page()
        {
            InitializeComponent();
            // Each page constructs its own view model instance rather than receiving one.
            BindingContext = new Bet365PageViewModel();
        }
    }
}

using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Quavodor.Mobile
{
    public class WebViewer : WebView
    {
        // Mvvm EvaluateJavascript
        public Func<string, Task<string>> EvaluateJavascript
        {
            get { return (Func<string, Task<string>>)GetValue(EvaluateJavascriptProperty); }
            set { SetValue(EvaluateJavascriptProperty, value); }
        }

        /// <summary>
        /// OneWayToSource means the platform renderer sets the runner and a bound view model only
        /// reads it; it stays null until the renderer assigns it.
        /// </summary>
        public static BindableProperty EvaluateJavascriptProperty =
            BindableProperty.Create("EvaluateJavascript", typeof(Func<string, Task<string>>), typeof(WebViewer), null, BindingMode.OneWayToSource);
    }
}

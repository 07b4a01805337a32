/*
 * Base for the page view models. Setters store a new value and raise PropertyChanged only when it
 * differs from the old one. The property name comes either from the caller's member name or from a
 * lambda such as () => Status. PageTitle, Status, IsBusy and IsLoading go through this path, so
 * bound views refresh when they change. Email and Version are computed from Settings on each read
 * and raise no change events. LogoutCommand is created on first read and then reused by the same
 * instance.
 */
using Newtonsoft.Json;
using System;
using Xamarin.Forms;
using System.Diagnostics;
using Quavodor.Mobile.Views;
using System.Linq.Expressions;
using Xamarin.Essentials;
using Plugin.Settings.Abstractions;
using Quavodor.Mobile.Services;
using Quavodor.Mobile.Services.Interfaces;
using Plugin.Settings;
using Quavodor.Mobile.Models;
using Quavodor.Common.Bet365;
using Quavodor.Common.Sportsbet;
using Quavodor.Common.Betfair;
using Quavodor.Common.Pinnacle;
using Quavodor.Common.Sportmarket;
using Quavodor.Common.Quavodor;
using System.Linq;using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;

namespace Quavodor.Mobile.ViewModels
{
    public class BasePageViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Starting with an empty delegate keeps the event non-null even with no subscribers, so
        /// raising it never fails for lack of a handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private string _pageTitle;
        /// <summary>
        /// Initial text shown in the status area before any operation has set a message.
        /// </summary>
        private string _status = "Ready !";
        private bool _isBusy;
        private bool _isLoading;
        private ICommand _logoutCommand;

        public string PageTitle
        {
            get { return _pageTitle; }
            set { SetPropertyValue(ref _pageTitle, value, () => PageTitle); }
        }

        public string Status
        {
            get { return _status; }
            set { SetPropertyValue(ref _status, value, () => Status); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetPropertyValue(ref _isBusy, value, () => IsBusy); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetPropertyValue(ref _isLoading, value, () => IsLoading); }
        }

        /// <summary>
        /// Null when no authentication result is stored, because of the ?. access. Being computed,
        /// it raises no change event when the stored result changes.
        /// </summary>
        public string Email => Settings.authenticationResult?.Email;

        public string Version => Settings.Version;

        /// <summary>
        /// Takes the name from a lambda such as () =&gt; PageTitle instead of a string, so renaming
        /// the property also updates the call.
        /// </summary>
        public void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpr)
        {
            var memberExpr = GetMemberInfo(propertyExpr);
            RaisePropertyChangedExplicit(memberExpr.Name);
        }

        /// <summary>
        /// When called with no argument from inside a property, CallerMemberName fills in that
        /// property's name.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            RaisePropertyChangedExplicit(propertyName);
        }

        protected void RaisePropertyChangedExplicit(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal; object.Equals also treats
        /// two nulls as equal. For example, setting IsBusy to true while it is already true fires
        /// no event, and the method returns false.
        /// </summary>
        protected bool SetPropertyValue<T>(ref T storageField, T newValue, Expression<Func<T>> propertyExpr)
        {
            if (object.Equals(storageField, newValue))
                return false;

            storageField = newValue;

            var memberExpr = GetMemberInfo(propertyExpr);
            RaisePropertyChangedExplicit(memberExpr.Name);

            return true;
        }

        /// <summary>
        /// Same contract as the lambda overload, but the name comes from CallerMemberName, so no
        /// expression tree has to be taken apart on each call.
        /// </summary>
        protected bool SetPropertyValue<T>(ref T storageField, T newValue, [CallerMemberName] string propertyName = "")
        {
            if (object.Equals(storageField, newValue))
                return false;

            storageField = newValue;
            RaisePropertyChangedExplicit(propertyName);

            return true;
        }

        /// <summary>
        /// A body wrapped in a conversion node is unwrapped to reach the member access. Any other
        /// body, such as a method call, makes the cast throw InvalidCastException.
        /// </summary>
        private MemberInfo GetMemberInfo(Expression expression)
        {
            var lambdaExpression = (LambdaExpression)expression;

            MemberExpression memberExpression;
            if (lambdaExpression.Body is UnaryExpression)
            {
                var unaryExpression = (UnaryExpression)lambdaExpression.Body;
                memberExpression = (MemberExpression)unaryExpression.Operand;
            }
            else
            {
                memberExpression = (MemberExpression)lambdaExpression.Body;
            }

            return memberExpression.Member;
        }

        /// <summary>
        /// Does nothing here; derived view models override it to release whatever they hold.
        /// </summary>
        public virtual void Dispose()
        {
        }
        
        /// <summary>
        /// CanLogout always returns true, so the logout button is always enabled.
        /// </summary>
        public ICommand LogoutCommand => _logoutCommand ?? (_logoutCommand = new Command(LogoutAction, CanLogout));

        private bool CanLogout()
        {
            return true;
        }

        /// <summary>
        /// Resetting the stored result to an empty AuthenticationResult leaves no usable IdToken,
        /// so the next sign-in goes through full authentication again.
        /// </summary>
        private async void LogoutAction()
        {
            // DisplayAlert with two buttons returns true only when the first one, Yes, is pressed;
            // No leaves the session untouched.
            if (await Application.Current.MainPage.DisplayAlert("Logout ", "Would you like to logout", "Yes", "No"))
            {
                await Application.Current.MainPage.DisplayAlert("Quavodor !", "Please Logout Quavodor from your default browser as well", "Ok");

                Settings.authenticationResult = new AuthenticationResult();
                // Browser sign-in state is separate from the app's, which is why the user is asked
                // to log out there too. A phone app can't close itself, so the login page is shown.
                Application.Current.MainPage = new LoginPage();
            }
        }
    }
}

// The platform services the app asks DependencyService for, as the phone platform stand-in gives
// them. AuthenticationService is a plain stand-in for the sign-in service (Settings.Domain).
using Quavodor.Mobile;
using Quavodor.Mobile.Models;
using Quavodor.Mobile.Services.Interfaces;
using Xamarin.Forms;

namespace Quavodor.Stubs.Host
{
    class FileService : IFileService
    {
        readonly string folder;

        public FileService(string folder)
        {
            this.folder = folder;
        }

        public Task SaveCSV(string name, string data)
        {
            return File.WriteAllTextAsync(Path.Combine(folder, name), data);
        }
    }

    /// <summary>
    /// Asks for the email with a prompt and issues new random tokens; Refresh keeps the email and
    /// refresh token and issues new id and access tokens.
    /// </summary>
    class AuthenticationService : IAuthenticationService
    {
        public AuthenticationResult AuthenticationResult { get; private set; }

        public async Task<AuthenticationResult> Authenticate()
        {
            var email = await Application.Current.MainPage.DisplayPromptAsync("Sign in at " + Settings.Domain, "Email", "OK", "Cancel", "you@example.com", -1, Keyboard.Email);
            if (string.IsNullOrWhiteSpace(email))
                return AuthenticationResult = new AuthenticationResult(true, "Login cancelled");

            return AuthenticationResult = new AuthenticationResult
            {
                Email = email.Trim(),
                IdToken = NewToken(),
                AccessToken = NewToken(),
                RefreshToken = NewToken()
            };
        }

        public Task<AuthenticationResult> Refresh(AuthenticationResult authenticationResult)
        {
            AuthenticationResult = new AuthenticationResult
            {
                Email = authenticationResult.Email,
                RefreshToken = authenticationResult.RefreshToken,
                IdToken = NewToken(),
                AccessToken = NewToken()
            };
            return Task.FromResult(AuthenticationResult);
        }

        static string NewToken() => Guid.NewGuid().ToString("N");
    }
}

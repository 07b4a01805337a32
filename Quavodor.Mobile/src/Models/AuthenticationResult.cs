/*
 * Carries a sign-in outcome: tokens and email, or an error flag and message.
 */
namespace Quavodor.Mobile.Models
{
    public class AuthenticationResult
    {
        public AuthenticationResult()
        {

        }

        public AuthenticationResult(bool isError, string error)
        {
            IsError = isError;
            Error = error;
        }

        public string IdToken { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Get-only, so the parameterless constructor leaves it false and Error null.
        /// </summary>
        public bool IsError { get; }
        public string Error { get; }
    }
}

/*
 * Declares sign-in, token refresh from an earlier result, and access to the current authentication
 * result.
 */
using System.Threading.Tasks;
using Quavodor.Mobile.Models;

namespace Quavodor.Mobile.Services.Interfaces
{
    public interface IAuthenticationService
    {
        Task<AuthenticationResult> Authenticate();
        Task<AuthenticationResult> Refresh(AuthenticationResult authenticationResult);
        AuthenticationResult AuthenticationResult { get; }
    }
}

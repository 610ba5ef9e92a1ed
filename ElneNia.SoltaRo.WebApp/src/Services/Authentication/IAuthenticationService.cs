/*
 * Declares the async login contract: Login and GetLoginResult each map a LoginModel to a
 * LoginResult.
 */
using ElneNia.SoltaRo.Web.Common.Models;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication;

public interface IAuthenticationService
{
    Task<LoginResult> Login(LoginModel login);
    Task Logout();
    Task<LoginResult> GetLoginResult(LoginModel login);
}

/*
 * Holds the user name and password for a pending cookie login.
 */
namespace ElneNia.SoltaRo.WebApp.Services.Authentication.Middleware
{
    public class LoginInfo
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

// Stand-in for Microsoft.Identity.Web.UI: the MicrosoftIdentity/Account sign-in and sign-out routes and AddMicrosoftIdentityUI.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Identity.Web.UI
{
    /// <summary>
    /// Signs the user in through a scheme's challenge; signs out of the given scheme and the cookie schemes, or of every
    /// scheme that can sign out when none is given, then returns to the site root.
    /// </summary>
    [AllowAnonymous]
    [Route("MicrosoftIdentity/Account")]
    public class AccountController : Controller
    {
        private readonly IAuthenticationSchemeProvider _schemes;

        public AccountController(IAuthenticationSchemeProvider schemes) => _schemes = schemes;

        [HttpGet("SignIn/{scheme?}")]
        public IActionResult SignIn([FromRoute] string scheme, [FromQuery] string redirectUri)
        {
            var properties = new AuthenticationProperties { RedirectUri = LocalOrRoot(redirectUri) };
            return string.IsNullOrEmpty(scheme) ? Challenge(properties) : Challenge(properties, scheme);
        }

        [HttpGet("SignOut/{scheme?}")]
        public async Task<IActionResult> SignOut([FromRoute] string scheme)
        {
            var names = new List<string>();
            foreach (var candidate in await _schemes.GetAllSchemesAsync())
                if (typeof(IAuthenticationSignOutHandler).IsAssignableFrom(candidate.HandlerType) &&
                    (string.IsNullOrEmpty(scheme) || candidate.Name == scheme || typeof(CookieAuthenticationHandler).IsAssignableFrom(candidate.HandlerType)))
                    names.Add(candidate.Name);
            var properties = new AuthenticationProperties { RedirectUri = Url.Content("~/") };
            return names.Count == 0 ? LocalRedirect("~/") : SignOut(properties, names.ToArray());
        }

        private string LocalOrRoot(string redirectUri) =>
            !string.IsNullOrEmpty(redirectUri) && Url.IsLocalUrl(redirectUri) ? redirectUri : Url.Content("~/");
    }

    public static class MicrosoftIdentityUiMvcBuilderExtensions
    {
        /// <summary>Adds the account controller to the application's MVC parts.</summary>
        public static IMvcBuilder AddMicrosoftIdentityUI(this IMvcBuilder builder) =>
            builder.AddApplicationPart(typeof(AccountController).Assembly);
    }
}

/*
 * Handles sign-out for the UI/LogOut page. A POST signs the current user out through the injected
 * SignInManager when someone is signed in, then redirects to the application root. The page body
 * itself writes no markup. The framework fills the RazorInject properties before a handler runs,
 * so SignInManager is set by the time OnPost reads it.
 */
using Microsoft.AspNetCore.Mvc;

namespace AspNetCoreGeneratedDocument
{
#pragma warning disable 1591
    /// <summary>
    /// With this attribute, the POST handler runs without an antiforgery token being validated.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.IgnoreAntiforgeryToken]
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/UI/LogOut.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class UI_LogOut : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// The body is empty, so rendering this page adds no content to the response.
        /// </summary>
        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
        }
        /// <summary>
        /// Sign-out is skipped for an anonymous user, but the redirect is returned in both cases,
        /// so a second post just redirects again. "~/" is resolved against the app's path base
        /// rather than the host root.
        /// </summary>
        public async System.Threading.Tasks.Task<IActionResult> OnPost()
        {
            if (SignInManager.IsSignedIn(User))
                await SignInManager.SignOutAsync();
            return Redirect("~/");
        }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Identity.SignInManager<ElneNia.SoltaRo.Plugin.Common.Application.Authentication.IApplicationUser> SignInManager { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<UI_LogOut> Html { get; private set; }
        /// <summary>
        /// Yields null when PageContext is null. The cast assumes the page's view data is typed for
        /// UI_LogOut.
        /// </summary>
        public Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<UI_LogOut> ViewData => (Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<UI_LogOut>)PageContext?.ViewData;
        /// <summary>
        /// The page acts as its own model. Reading this throws if ViewData is null.
        /// </summary>
        public UI_LogOut Model => ViewData.Model;
    }
#pragma warning restore 1591
}

using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

/// <summary>
/// How users sign in. A missing settings file reads as ActiveDirectory (the first value). The
/// provider names of the settings pages (Native, Microsoft) are the same modes as Local and
/// AzureActiveDirectory.
/// </summary>
public enum AuthenticationType
{
    [Display(Name = "Active Directory")]
    ActiveDirectory = 0,

    [Display(Name = "Microsoft")]
    AzureActiveDirectory = 1,

    [Display(Name = "Google")]
    Google = 2,

    [Display(Name = "Custom OIDC")]
    CustomOidc = 3,

    [Display(Name = "Native")]
    Local = 4,

    [Display(Name = "Not Configured")]
    NotConfigured = 5,

    Microsoft = AzureActiveDirectory,

    Native = Local
}

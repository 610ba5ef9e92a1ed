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

    // The native accounts are the ones kept per permission set under the default type (see
    // AuthenticationRepositoryService.GetAccounts): the same value.
    [Display(Name = "Native")]
    Local = ActiveDirectory,

    [Display(Name = "Not Configured")]
    NotConfigured = 5,

    Microsoft = AzureActiveDirectory,

    Native = Local
}

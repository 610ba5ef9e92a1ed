/*
 * Edits a SharePoint distributor's settings in an admin pane. On initialization it loads the
 * settings, shares them with the base pane and builds the authentication choices shown to the
 * user. The selected authentication type is written straight into the settings' UseModernAuth
 * flag. A warning flag tracks whether a "graph" OAuth token exists and is refreshed whenever the
 * token repository reports an update.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.UI;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint.UI;

public partial class SharePointSettingsView : BaseDistributorAdministrationPane
{
    protected SharePointDistributorSettings _distributorSettings;

    [Inject]
    private IOffice365OAuthRepositoryService AuthRepositoryService { get; set; }
    
    [Parameter]
    public string DistributorId { get; set; }

    public bool OauthWarningVisible { get; set; }
    
    public List<SharePointAuthItem> SharePointAuthTypes { get; set; }

    private SharePointAuthenticationType _selectedAuthType;
    public SharePointAuthenticationType SelectedAuthType
    {
        get => _selectedAuthType;
        // This writes through to the loaded settings, so it must not be set before
        // OnInitializedAsync has loaded them. For example, choosing BasicAuth stores UseModernAuth
        // = false.
        set
        {
            _selectedAuthType = value;
            _distributorSettings.UseModernAuth = _selectedAuthType == SharePointAuthenticationType.ModernAuth;
        }
    }
    
    protected override Task OnInitializedAsync()
    {
        _distributorSettings = DistributorService.GetDistributorSettings<SharePointDistributorSettings>();
        // The base pane works on this same object, so edits made here are the ones it sees.
        _baseDistributorSettings = _distributorSettings;
        
        // None is left out, so the user can only pick ModernAuth or BasicAuth.
        SharePointAuthTypes = Enum.GetValues<SharePointAuthenticationType>()
            .Where(x => x != SharePointAuthenticationType.None)
            .Select(x => new SharePointAuthItem { AuthEnum = x})
            .ToList();

        if (Globals.ApplicationMode == ApplicationModeEnum.Online)
        {
            SelectedAuthType = _distributorSettings.UseModernAuth ? SharePointAuthenticationType.ModernAuth : SharePointAuthenticationType.BasicAuth;
        }
        else
        {
            // Outside Online mode, ModernAuth is forced, which also sets UseModernAuth to true
            // through the setter.
            SelectedAuthType = SharePointAuthenticationType.ModernAuth;
        }

        OauthWarningVisible = !AuthRepositoryService.TokenExists("graph");
        AuthRepositoryService.OnTokenUpdated += async () =>
        {
            OauthWarningVisible = !AuthRepositoryService.TokenExists("graph");
            // The callback may run outside the render context, so the re-render goes through
            // InvokeAsync.
            await InvokeAsync(StateHasChanged);
        };

        return base.OnInitializedAsync();
    }

    public Task EditAzureSettings()
    {
        // Does nothing when no navigation delegate is cascaded.
        CascadingNavigateAdmin?.Invoke("microsoft365");
        return Task.CompletedTask;
    }

    public enum SharePointAuthenticationType
    {
        [Display(Name = "None")]
        None = 0,
        [Display(Name = "Microsoft 365")]
        ModernAuth = 1,
        [Display(Name = "Basic Authentication")]
        BasicAuth = 2
    }
    
    public class SharePointAuthItem()
    {
        /// <summary>
        /// The enum name, such as "BasicAuth", is the item's value, while AuthDisplayName gives its
        /// label.
        /// </summary>
        public string AuthValue => AuthEnum.ToString();
        public string AuthDisplayName => AuthEnum.GetDisplayName();
        public SharePointAuthenticationType AuthEnum { get; set; }
    }
}

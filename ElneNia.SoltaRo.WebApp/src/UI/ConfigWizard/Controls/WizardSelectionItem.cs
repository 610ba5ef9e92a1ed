namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard.Controls;

/// <summary>
/// One connection type that a wizard step offers to set up.
/// </summary>
public class WizardSelectionItem
{
    public WizardSelectionItem(string providerType, string displayName, string imageName, bool isConfigured)
    {
        ProviderType = providerType;
        DisplayName = displayName;
        ImageName = imageName;
        IsConfigured = isConfigured;
    }

    public string ProviderType { get; }
    public string DisplayName { get; }
    public string ImageName { get; }
    public bool IsConfigured { get; }
    public bool IsSelected { get; set; }
}

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class Welcome: WizardStepBase
    {
    }
}

using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard;

/// <summary>
/// Base of each step of the config wizard; the wizard body cascades itself to its steps.
/// </summary>
public abstract class WizardStepBase : ComponentBase
{
    [CascadingParameter] public WizardBody Wizard { get; set; }

    protected Task NavigateToNextStep() => Wizard.NavigateToStep(+1);

    protected Task NavigateToPreviousStep() => Wizard.NavigateToStep(-1);
}

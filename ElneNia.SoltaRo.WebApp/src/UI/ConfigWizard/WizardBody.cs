/*
 * Runs a fixed sequence of setup steps and shows one step at a time under its title, with the
 * current position kept in StepIndex. The step components get this WizardBody as a cascading value
 * and move through the sequence by calling NavigateToStep. Moving past the last step forces a full
 * page reload at the base URI.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard;

/// <summary>
/// The on-prem config wizard: shows one step at a time; after the last step the page is loaded
/// again, so that the layout shows the logon view.
/// </summary>
public class WizardBody : ComponentBase
{
    /// <summary>
    /// The order of this array is the order of the steps. Each entry pairs the title shown above a
    /// step with the component type that renders it.
    /// </summary>
    private static readonly (string Title, Type Step)[] Steps =
    {
        ("Welcome to SoltaRo", typeof(Welcome)),
        ("License", typeof(License)),
        ("Planning Analytics", typeof(PAServer)),
        ("SQL Server", typeof(SQLServer)),
        ("Administrator", typeof(Users)),
        ("Finished", typeof(Finish)),
    };

    [Inject] private NavigationManager _navigationManager { get; set; }
    [Inject] private ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.IUserSession _userSession { get; set; }

    public int StepIndex { get; private set; }

    /// <summary>No one is signed in yet: the steps store into the first workspace.</summary>
    protected override void OnInitialized() => _userSession.SetWizardMode();

    /// <summary>
    /// Example with six steps: from index 5, an offset of +1 gives 6, which reloads the page. From
    /// index 0, an offset of -1 is clamped to 0. Any offset that lands on or past the end ends the
    /// wizard.
    /// </summary>
    public Task NavigateToStep(int offset)
    {
        var next = StepIndex + offset;
        if (next >= Steps.Length)
        {
            // forceLoad true makes the browser request the page again instead of routing inside
            // the running app.
            _navigationManager.NavigateTo(_navigationManager.BaseUri, true);
            return Task.CompletedTask;
        }

        StepIndex = Math.Max(0, next);
        StateHasChanged();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wizard-ui");
        builder.AddMarkupContent(2, "<div class=\"login-logo\"><img src=\"images/cw_logo_horizontal_white.svg\"></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "wizard-context");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "wizard-title");
        builder.AddContent(7, Steps[StepIndex].Title);
        builder.CloseElement();
        builder.OpenComponent<CascadingValue<WizardBody>>(8);
        builder.AddComponentParameter(9, "Value", this);
        // IsFixed is true because the cascaded instance never changes, so the children need no
        // change notifications.
        builder.AddComponentParameter(10, "IsFixed", true);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(step =>
        {
            step.OpenComponent(12, Steps[StepIndex].Step);
            // Keying on the index makes the renderer create a fresh step component whenever the
            // index changes.
            step.SetKey(StepIndex);
            step.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/*
 * Blazor code-behind for editing a parameter variable. On each parameter set it copies the
 * parameter name from the incoming variable code into Value, and GetVariableSpec builds a new
 * parameter spec from Value. It also supplies the sidebar help text.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;

namespace ElneNia.SoltaRo.WebApp.UI.Variables;

public partial class VariableParameterEditorView : VariableEditorBase, ISideBarHelp
{
    public string Value { get; set; } = string.Empty;
    public string DocumentationTitle => "Configure a Parameter variable.";

    public string DocumentationUrl => "";

    public string Documentation =>
        @"A parameter, that has been defined for use in the job, can be inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message field for email distribution.";

    protected override void OnParametersSet()
    {
        // The "as" cast yields null when VariableCode is some other variable type, so Value
        // becomes null rather than keeping its empty-string default.
        var param = VariableCode as VariableCodeParameter;

        Value = param?.Parameter;

        base.OnParametersSet();
    }

    /// <summary>
    /// Each call returns a new object built from whatever Value holds at that moment.
    /// </summary>
    public override IVariableCode GetVariableSpec()
    {
        return new VariableCodeParameter()
        {
            Parameter = Value
        };
    }
}

/*
 * Renders a "Variables" section listing draggable variable pills from the variable service, plus a
 * toggle that switches between display and formatting mode. After render it registers a .NET
 * object reference with the page's JavaScript under DistributionViewKey, so the HTML editor can
 * call InvokeEditVariable. That method turns the JSON map from JavaScript into a variable,
 * resolves an editor component type by name and opens it in a sidebar. When the sidebar saves, the
 * editor's spec goes back to JavaScript through onSidebarSave. Dispose unregisters the key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Variables;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;

public class VariablesView : ComponentBase, IDisposable
{
    [Inject] private IVariableService _variableService { get; set; }
    [Inject] private IJSRuntime _jsRuntime { get; set; }
    [Inject] private ISideBarService _sideBarService { get; set; }
    [Inject] private IDialogService _dialogService { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Parameter] public JobModelRw Job { get; set; }
    [Parameter] public bool IsDataCollection { get; set; }

    private bool _pillMode = false;

    [Parameter]
    public bool PillMode
    {
        get => _pillMode;
        set
        {
            // The callback fires only on a real change, so a parent that binds the value back does
            // not trigger it again. The invocation is not awaited.
            if (_pillMode != value)
            {
                _pillMode = value;
                PillModeChanged.InvokeAsync(PillMode);
            }
        }
    }

    /// <summary>
    /// Event called when PillMode changes.
    /// </summary>
    [Parameter]
    public EventCallback<bool> PillModeChanged { get; set; }

    /// <summary>
    /// Holds the key last registered with JavaScript. It is compared with DistributionViewKey to
    /// detect when the key changes.
    /// </summary>
    private string _setDistributionViewKey;
    [Parameter] public string DistributionViewKey { get; set; }

    /// <summary>
    /// Created once and reused for every key registration.
    /// </summary>
    private DotNetObjectReference<VariablesView> _dotNetObjectReference;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ComponentSection>(0);
        builder.AddComponentParameter(1, "Class", "job-variables-editor");
        builder.AddComponentParameter(2, "Title", "Variables");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "variables-box");
            // Each variable becomes a non-editable, draggable span showing its display name. Its
            // ToHtmlPill output is stored in data-defaulthtml.
            foreach (var variable in _variableService.GetVariables(IsDataCollection))
            {
                content.OpenElement(6, "span");
                content.AddAttribute(7, "class", "variable-template");
                content.AddAttribute(8, "data-defaulthtml", variable.ToHtmlPill());
                content.AddAttribute(9, "contenteditable", "false");
                content.AddAttribute(10, "draggable", "true");
                content.AddContent(11, variable.GetDisplayName());
                content.CloseElement();
            }

            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "variable-toggle-formatting");
            content.OpenComponent<TelerikToggleButton>(14);
            content.AddComponentParameter(15, "FillMode", "flat");
            content.AddComponentParameter(16, "Selected", PillMode);
            content.AddComponentParameter(17, "SelectedChanged",
                EventCallback.Factory.Create<bool>(this, value => PillMode = value));
            content.AddAttribute(18, "ChildContent", (RenderFragment)(label =>
                label.AddContent(19, PillMode ? "Display Mode" : "Formatting Mode")));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Ensure the JS `DistributionView.js` script correctly has this
        // component instance so that the HTML editor can correctly callback.
        if (firstRender || DistributionViewKey != _setDistributionViewKey)
        {
            _dotNetObjectReference ??= DotNetObjectReference.Create(this);

            // On first render nothing has been registered yet, so no removal happens. If the key
            // changes from "a" to "b", "a" is removed, "b" is set and then recorded.
            if (!string.IsNullOrEmpty(_setDistributionViewKey))
                await _jsRuntime.InvokeVoidAsync("removeDistributionViewDotNetInstance", _setDistributionViewKey);

            await _jsRuntime.InvokeAsync<object>("setDistributionViewDotNetInstance",
                _dotNetObjectReference, DistributionViewKey);
            _setDistributionViewKey = DistributionViewKey;
        }
    }

    public void Dispose()
    {
        try
        {
            // Unregisters the current DistributionViewKey. Any exception from this call or from
            // disposing the reference is swallowed.
            _jsRuntime.InvokeVoidAsync("removeDistributionViewDotNetInstance", DistributionViewKey);
            _dotNetObjectReference?.SafeDispose();
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    [JSInvokable]
    public async Task InvokeEditVariable(string json)
    {
        try
        {
            // The JSON must be an object of string values. The literal "null" deserializes to
            // null, and the exception thrown for it is reported by the catch below.
            var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            if (deserialized is null)
                throw new ArgumentOutOfRangeException();

            var variable = _variableService.CreateVariableFromHTMLMap(deserialized);
            var viewTypeStr = variable.GetComponentViewType();
            if (string.IsNullOrEmpty(viewTypeStr))
            {
                _notificationService.ShowError(
                    new Exception($"Unable to find a view for the type '{variable.GetDisplayName()}'"));
                return;
            }

            // The view name is resolved in VariableContactEditorView's namespace; for example, "X"
            // becomes that namespace plus ".X". Type.GetType without an assembly name searches
            // only the calling assembly and core library. Both failures show the same error and
            // open nothing.
            var viewType = System.Type.GetType($"{typeof(VariableContactEditorView).Namespace}.{viewTypeStr}");
            if (viewType is null)
            {
                _notificationService.ShowError(
                    new Exception($"Unable to find a view for the type '{variable.GetDisplayName()}'"));
                return;
            }

            // The editor receives the variable and the job as its VariableCode and Job parameters.
            var sidebarOptions = new SideBarOptions()
            {
                ComponentType = viewType,
                Parameters = new()
                {
                    { nameof(VariableEditorBase.VariableCode), variable },
                    { nameof(VariableEditorBase.Job), Job },
                },
                Title = $"Edit {variable.GetDisplayName()}",
                ShowSave = true,
                SaveCallback = async (obj) =>
                {
                    // The save callback receives the editor instance. Anything that is not a
                    // VariableEditorBase is ignored.
                    var componentInstance = obj as VariableEditorBase;
                    if (componentInstance is null)
                        return;

                    var variableCode = componentInstance.GetVariableSpec();
                    // A null spec sends nothing back to JavaScript.
                    if (variableCode is not null)
                        await _jsRuntime.InvokeAsync<object>("onSidebarSave", variableCode.ToJsonStringForHTML());
                },
            };

            _sideBarService.OpenDrawer(sidebarOptions);
        }
        catch (Exception ex)
        {
            // Errors are shown to the user rather than propagated back to the JavaScript caller.
            _notificationService.ShowError(ex);
        }

        return;
    }
}

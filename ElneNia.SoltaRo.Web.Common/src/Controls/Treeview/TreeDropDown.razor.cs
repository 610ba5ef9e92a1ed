/*
 * Code-behind for a dropdown that shows a tree of selectable items inside a Telerik animation
 * container. Value is copied into _value on every parameter set. Each toggle flips DropDownShown
 * and the container together. When the tree reports a selection, the dropdown is toggled and the
 * selected items are then passed to the parent through OnSelectionChange.
 */
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

public partial class TreeDropDown
{
    #region Params
    [Parameter]
    public string Value { get; set; }

    [Parameter]
    public string Width { get; set; } = "350px";

    [Parameter]
    public string Height { get; set; } = "500px";

    [Parameter]
    public string Top { get; set; } = "";

    [Parameter]
    public string Left { get; set; } = "";

    [Parameter]
    public bool IsSearchable { get; set; }

    [Parameter]
    public List<SelectionViewModel> Items { get; set; }

    [Parameter]
    public List<string> SelectedPaths { get; set; }

    [Parameter]
    public TreeSelectionModeEnum SelectionMode { get; set; }

    [Parameter]
    public EventCallback<List<SelectionViewModel>> OnSelectionChange { get; set; }

    [Parameter]
    public Action<SelectionViewModel> OnLoadVirtualItems { get; set; }

    [Parameter]
    public Action<VirtualSearchEventArgs> OnLoadVirtualSearch { get; set; }
    #endregion

    TelerikAnimationContainer _dropdown;

    private bool DropDownShown { get; set; }
    private string _value;
    protected override void OnParametersSet()
    {
        _value = Value;
        base.OnParametersSet();
    }
    /// <summary>
    /// DropDownShown and the container stay in step only while every open and close goes through
    /// this method.
    /// </summary>
    private async Task ToggleDropdown()
    {
        DropDownShown = !DropDownShown;
        await _dropdown.ToggleAsync();
        StateHasChanged();
    }

    private async Task OnSelectionChangeInternal(List<SelectionViewModel> selectedItems)
    {
        // Toggling before notifying means the dropdown closes before the parent handles the
        // selection, given that it was open.
        await ToggleDropdown();
        await this.OnSelectionChange.InvokeAsync(selectedItems);
    }
}

/*
 * Lets the user build a .NET numeric format string, either by typing it or by picking parts from a
 * context menu, and previews it by formatting a fixed sample number. Clicking the parameter fills
 * the menu with the numeric and currency entries and opens it at the pointer. Choosing an entry
 * appends its format to Value, and both paths refresh ExampleValue through UpdateExample.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Common;

public partial class NumberFormatEditorView : ComponentBase, ISideBarHelp {

    #region Properties

    public string Value { get; set; } = string.Empty;
    
    public string DocumentationTitle => "Configure a Numeric Format.";
    
    public string DocumentationUrl => "";
    
    public string Documentation => "A numeric format can be selected or manually entered.";

    public List<ContextMenuItem>? MenuItems { get; set; }
    
    public TelerikContextMenu<ContextMenuItem>? TreeContextMenu { get; set; }
    
    public string ExampleValue { get; set; }

    #endregion

    #region Event Handlers

    private async Task ParamOnClickHandler(MouseEventArgs e) {
        List<ContextMenuItem> items = GetNumericItems();
        MenuItems = items;
        // Calling StateHasChanged and then Task.Yield lets the menu render with its new items
        // before ShowAsync opens it at the click coordinates.
        StateHasChanged();
        await Task.Yield();
        await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
    }
    
    private void ContextMenuClickHandler(ContextMenuItem? item) {
        // Entries whose Id contains "_title" are group headings without a Value and are ignored.
        // Selections append rather than replace, so picking N0 while Value is "C" gives "CN0".
        if (item is not null && !item.Id.Contains("_title")) {
            Value += item.Value;
            UpdateExample(Value);
        }
    }

    #endregion

    #region Private Methods

    private void UpdateExample(string newValue) {
        try {
            // Formats the sample with the current culture, so "N2" under en-US gives
            // 1,234,567,890.12. An empty format shows nothing, and any exception from a malformed
            // format shows "Invalid".
            ExampleValue = string.IsNullOrEmpty(newValue) ? "" : 1234567890.12345.ToString(newValue);
        } catch (Exception) {
            ExampleValue = "Invalid";
        }
    }

    public static List<ContextMenuItem> GetNumericItems() {
        return new() {
            new ContextMenuItem("numeric_title", "Numeric", "fa-regular fa-calendar"),
            new ContextMenuItem("Numeric", "N - Default numeric format", "") { Value = "N" },
            new ContextMenuItem("Numeric_0", "N0 - Numeric no decimals", "") { Value = "N0" },
            new ContextMenuItem("Numeric_2", "N2 - Numeric 2 decimals", "") { Value = "N2" },
            new ContextMenuItem("currency_title", "Currency", "fa-regular fa-calendar"),
            new ContextMenuItem("Currency", "C - Default currency format", "") { Value = "C" },
            new ContextMenuItem("Currency_0", "C0 - Currency no decimals", "") { Value = "C0" },
            new ContextMenuItem("Currency_2", "C2 - Currency 2 decimals", "") { Value = "C2" }
        };
    }

    #endregion

    private void OnValueChanged(string newValue) {
        Value = newValue;
        UpdateExample(newValue);
    }
}

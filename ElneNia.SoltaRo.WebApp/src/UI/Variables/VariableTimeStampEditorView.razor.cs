/*
 * Blazor code-behind for editing a timestamp format variable. Value holds the format string, and
 * ExampleValue holds a preview made by formatting today's date with it. Every path that changes
 * Value calls UpdateExample: loading parameters, typing, and picking from the context menu. This
 * keeps the two values in step. Clicking the parameter button fills and opens a context menu of
 * format tokens. Choosing a token appends it to Value, and GetVariableSpec turns the current Value
 * into a new timestamp spec.
 */
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Variables;

public partial class VariableTimeStampEditorView : VariableEditorBase, ISideBarHelp
{
    public string Value { get; set; } = string.Empty;
    public string DocumentationTitle => "Configure a Timestamp variable.";

    public string DocumentationUrl => "";

    public string Documentation =>
        @"Enter a timestamp format manually or select one from the predefined list. The resulting timestamp will then be displayed.";

    public List<ContextMenuItem> MenuItems { get; set; }
    public TelerikContextMenu<ContextMenuItem> TreeContextMenu { get; set; }
    public string ExampleValue { get; set; }

    protected override void OnParametersSet()
    {
        var timestamp = VariableCode as VariableCodeTimestamp;

        // Value is null when VariableCode is not a timestamp. UpdateExample treats null like
        // empty, so the preview is blank.
        Value = timestamp?.Format;
        UpdateExample(Value);

        base.OnParametersSet();
    }

    public override IVariableCode GetVariableSpec()
    {
        return new VariableCodeTimestamp()
        {
            Format = Value
        };
    }

    /// <summary>
    /// The menu items are set, and StateHasChanged plus Task.Yield give the renderer a chance to
    /// apply them before the menu opens at the mouse click's screen position.
    /// </summary>
    async Task ParamOnClickHandler(MouseEventArgs e)
    {
        var timestampOptions = GetTimeStampItems();
        MenuItems = timestampOptions;
        StateHasChanged();
        await Task.Yield();
        await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
    }

    void ContextMenuClickHandler(ContextMenuItem item)
    {
        // Group headers are told apart only by "_title" in their Id, and they carry no Value.
        // Other items append their token with no separator. For example, "yyyy" followed by "MM"
        // gives "yyyyMM".
        if (item != null && (!item.Id.Contains("_title")))
        {
            Value += item.Value;
            UpdateExample(Value);
        }
    }

    private void UpdateExample(string newValue)
    {
        try
        {
            // DateTime.Today has a time of midnight, so "HH:mm" previews as "00:00". A single
            // character is read as a standard format specifier, so an unrecognized one such as "x"
            // throws. The result depends on the current culture.
            ExampleValue = string.IsNullOrEmpty(newValue) ? "" : DateTime.Today.ToString(newValue);
        }
        catch (Exception)
        {
            // Any formatting exception becomes the preview text "Invalid". Value itself is left
            // unchanged.
            ExampleValue = "Invalid";
        }
    }

    /// <summary>
    /// Builds a new list on every call. Several entries share the same Id, such as "Day", so the Id
    /// does not identify a single item. The "d" value appears under both Standard and Day. On its
    /// own, "d" formats as the standard short date, but inside a longer string it means the day
    /// number.
    /// </summary>
    public static List<ContextMenuItem> GetTimeStampItems()
    {
        return new List<ContextMenuItem>()
        {
            new ContextMenuItem("standard_title", "Standard", "fa-regular fa-calendar"),
            new ContextMenuItem("Standard_g", "g - Short date and time", "") { Value = "g" },
            new ContextMenuItem("Standard_d", "d - Short date", "") { Value = "d" },
            new ContextMenuItem("Standard_f", "f - Long date and time", "") { Value = "f" },
            new ContextMenuItem("day_title", "Day", "fa-regular fa-calendar"),
            new ContextMenuItem("Day", "d - Single digit day", "") { Value = "d" },
            new ContextMenuItem("Day", "dd - Two digit day", "") { Value = "dd" },
            new ContextMenuItem("Day", "ddd - Abbreviated day name", "") { Value = "ddd" },
            new ContextMenuItem("Day", "dddd - Full day name", "") { Value = "dddd" },
            new ContextMenuItem("hour_title", "Hour", "fa-regular fa-calendar"),
            new ContextMenuItem("Hour", "h - Single digit hour (12 hour)", "") { Value = "h" },
            new ContextMenuItem("Hour", "hh - Two digit hour (12 hour)", "") { Value = "hh" },
            new ContextMenuItem("Hour", "H - Single digit hour (24 hour)", "") { Value = "H" },
            new ContextMenuItem("Hour", "HH - Two digit hour (24 hour)", "") { Value = "HH" },
            new ContextMenuItem("Minute_title", "Minute", "fa-regular fa-calendar"),
            new ContextMenuItem("Minute", "m - Single digit minute", "") { Value = "m" },
            new ContextMenuItem("Minute", "mm - Two digit minute", "") { Value = "mm" },
            new ContextMenuItem("Month_title", "Month", "fa-regular fa-calendar"),
            new ContextMenuItem("Month", "M - Single digit month", "") { Value = "M" },
            new ContextMenuItem("Month", "MM - Two digit month", "") { Value = "MM" },
            new ContextMenuItem("Month", "MMM - Abbreviated month name", "") { Value = "MMM" },
            new ContextMenuItem("Month", "MMMM - Full month name", "") { Value = "MMMM" },
            new ContextMenuItem("Second_title", "Second", "fa-regular fa-calendar"),
            new ContextMenuItem("Second", "s - Single digit second", "") { Value = "s" },
            new ContextMenuItem("Second", "ss - Two digit second", "") { Value = "ss" },
            new ContextMenuItem("Year_title", "Year", "fa-regular fa-calendar"),
            new ContextMenuItem("Year", "y - Single digit year", "") { Value = "y" },
            new ContextMenuItem("Year", "yy - Two digit year", "") { Value = "yy" },
            new ContextMenuItem("Year", "yyyy - Four digit year", "") { Value = "yyyy" },
            new ContextMenuItem("ampm_title", "AM/PM", "fa-regular fa-calendar"),
            new ContextMenuItem("AM/PM", "t - Abbreviated AM/PM", "") { Value = "t" },
            new ContextMenuItem("AM/PM", "tt - Full AM/PM", "") { Value = "tt" },
            new ContextMenuItem("Timezone_title", "Timezone", "fa-regular fa-calendar"),
            new ContextMenuItem("Timezone", "z - Single digit timezone offset", "") { Value = "z" },
            new ContextMenuItem("Timezone", "zz - Two digit timezone offset", "") { Value = "zz" },
            new ContextMenuItem("Timezone", "zzz - Full timezone offset", "") { Value = "zzz" }
        };
    }

    /// <summary>
    /// Text-input handler. It updates Value and refreshes the preview in the same step, so typed
    /// and menu-picked formats behave the same way.
    /// </summary>
    void OnValueChanged(string newValue)
    {
        Value = newValue;
        UpdateExample(newValue);
    }
}

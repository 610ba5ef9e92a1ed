/*
 * Blazor editor for a text list parameter, shown as a multi-line text area with one item per row.
 * On initialization it fills the text from the current ListValueModel and then keeps it in
 * ListItems through two-way binding. On request it splits the text back into a new ListValueModel.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.UI;

public class ParameterEditorListView : ParameterEditorBase
{
    public static string Name = "Text List";
    public IEnumerable<string> Data { get; set; }

    public ListValueModel ListValueModel { get; set; }
    public string ListItems { get; set; } = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed constants, as Blazor's render tree diffing expects. ValueChanged
    /// writes each edit back to ListItems, and ValueExpression points at the same property.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"parameter-value-label\">Items</div>\r\n");
        builder.OpenComponent<TelerikTextArea>(1);
        builder.AddComponentParameter(2, "Class", "parameter-value-field parameter-value-textarea");
        builder.AddComponentParameter(3, "Placeholder", "One item per row:");
        builder.AddComponentParameter(4, "Value", ListItems);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ListItems = value));
        builder.AddComponentParameter(6, "ValueExpression", (Expression<Func<string>>)(() => ListItems));
        builder.CloseComponent();
    }

    /// <summary>
    /// Items are joined with "\n", so ["A","B"] becomes "A\nB", matching the split in
    /// GetParameterValueModel. A value that is not a list model leaves the text empty. Any failure
    /// is reported through NotificationService instead of being thrown.
    /// </summary>
    protected override void OnInitialized()
    {
        try
        {
            if (ParameterValue is ListValueModel listValueModel)
            {
                ListItems = string.Join("\n", listValueModel.Items);
            }
        }
        catch (Exception ex)
        {
            NotificationService.ShowError(new Exception("Error loading subsets", ex));
        }
    }

    public override IParameterValueModel GetParameterValueModel()
    {
        // Splitting "A\nB" gives ["A","B"]. An empty text area gives one empty item, because Split
        // always returns at least one element. Only a null ListItems reaches the empty-list
        // exception.
        var listItems = ListItems?.Split("\n").ToList() ?? new List<string>();
        if (!listItems.Any())
            throw new Exception("List can not be empty");

        return new ListValueModel(listItems);
    }
}

/*
 * Edits the export target path. A single text-box row reads and writes the "Filename" property of
 * the supplied property bag, the same key ExportFileService later saves the workbook to.
 */
using System.Linq.Expressions;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.Native.Export;

public class ExportFileView : ComponentBase
{
    [Parameter]
    public PropertyStorageBag StorageBag { get; set; } = null!;
    [Parameter]
    public List<string> DataModelColumns { get; set; } = null!;
    [Parameter]
    public List<string> DataModelFields { get; set; } = null!;

    /// <summary>
    /// Passes straight through to the bag, so an unset filename reads as an empty string and every
    /// edit is stored at once.
    /// </summary>
    public string Filename
    {
        get => StorageBag.GetProperty("Filename", "");
        set => StorageBag.SetProperty("Filename", value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.Row>(0);
        builder.AddComponentParameter(1, "Title", "Path and Filename");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<TelerikTextBox>(3);
            row.AddComponentParameter(4, "Value", Filename);
            row.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Filename = value));
            // Telerik inputs expect a ValueExpression when Value and ValueChanged are passed
            // separately instead of through @bind-Value. Here it points the component at Filename.
            row.AddComponentParameter(6, "ValueExpression", (Expression<Func<string>>)(() => Filename));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

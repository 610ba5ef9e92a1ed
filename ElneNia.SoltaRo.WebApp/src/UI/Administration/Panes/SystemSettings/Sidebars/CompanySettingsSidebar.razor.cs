/*
 * Renders an editable "Settings" panel for the company dimension of the supplied CubeModel, with
 * text boxes for the dimension name and the elimination company attribute. Row wraps any fragment
 * in a titled property-list row. TextBox builds a Telerik text box whose getter, setter and
 * expression lambdas all go through CompanyDimensionMetadata. CubeModel must be set before the
 * first render, since every read of that property dereferences it.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;

public class CompanySettingsSidebar : ComponentBase
{
    [Parameter] public CubeModel CubeModel { get; set; }

    /// <summary>
    /// This value is not cached. Each access calls GetMetadata again, so both reads and edits reach
    /// whatever instance the cube returns at that moment.
    /// </summary>
    public CompanyDimensionMetadata CompanyDimensionMetadata => CubeModel.GetMetadata<CompanyDimensionMetadata>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.PropertyList>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.OpenComponent<PropertyListControls.Category>(2);
            listBuilder.AddComponentParameter(3, "Title", "Settings");
            listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
            {
                categoryBuilder.AddContent(5, Row("Dimension Name",
                    TextBox(() => CompanyDimensionMetadata.DimensionName,
                        value => CompanyDimensionMetadata.DimensionName = value,
                        () => CompanyDimensionMetadata.DimensionName)));
                categoryBuilder.AddContent(6, Row("Elim Company Attribute",
                    TextBox(() => CompanyDimensionMetadata.EliminationCompanyAttribute,
                        value => CompanyDimensionMetadata.EliminationCompanyAttribute = value,
                        () => CompanyDimensionMetadata.EliminationCompanyAttribute)));
            }));
            listBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// It is static because it uses no component state. Its sequence numbers can start at 0 because
    /// a fragment added through AddContent gets its own region.
    /// </summary>
    private static RenderFragment Row(string title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<PropertyListControls.Row>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// value() is called when the fragment runs, so each render shows the metadata's current text.
    /// The callback is created with this component as receiver, so the component re-renders after
    /// an edit. ValueExpression identifies the bound property for the text box.
    /// </summary>
    private RenderFragment TextBox(Func<string> value, Action<string> valueChanged, Expression<Func<string>> valueExpression) => builder =>
    {
        builder.OpenComponent<TelerikTextBox>(0);
        builder.AddComponentParameter(1, "Width", "100%");
        builder.AddComponentParameter(2, "Value", value());
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };
}

/*
 * Renders an in-place editor for a CubeModel's journal settings as a PropertyList with four
 * categories: cube switches, one drop-down and one check box per dimension, the account
 * dimension's attribute names, and the partner company dimension name. Every control reads its
 * value from the model when it renders and writes straight back to the model through its
 * ValueChanged callback, so the model is the only state. The TextBox and CheckBox helpers take a
 * getter, a setter and a binding expression for the same property. Category and Row only wrap
 * content in the PropertyList's title layout.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;

/// <summary>
/// Sidebar that edits in place what makes the bound CubeModel a journal cube: whether journals and
/// IC elims are enabled, the part each dimension plays in an entry and whether both sides of an IC
/// balance must match on it, and the account and partner company dimensions with the attributes
/// the journals and eliminations read.
/// </summary>
public class DimensionSettingsSidebar : ComponentBase
{
    /// <summary>
    /// The parts a dimension plays in the journals views: chosen once per session, per entry or per line.
    /// </summary>
    private static readonly List<DimensionJournalEntryType> EntryTypes =
        [DimensionJournalEntryType.Session, DimensionJournalEntryType.Header, DimensionJournalEntryType.Line];

    /// <summary>
    /// Edits go straight into this instance; nothing in this sidebar saves it or tracks changes.
    /// </summary>
    [Parameter] public CubeModel CubeModel { get; set; }

    /// <summary>
    /// GetMetadata is called again on every access, so each of a text box's getter, setter and
    /// expression looks up the metadata afresh.
    /// </summary>
    public AccountDimensionMetadata AccountDimensionMetadata => CubeModel.GetMetadata<AccountDimensionMetadata>();
    public OtherCompanyDimensionMetadata OtherCompanyDimensionMetadata => CubeModel.GetMetadata<OtherCompanyDimensionMetadata>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The top-level sequence numbers 0 to 5 are unique only within this builder; the nested
        // fragments start again from 0 because each is a separate render fragment.
        builder.OpenComponent<PropertyListControls.PropertyList>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.AddContent(2, Category("Cube", categoryBuilder =>
            {
                categoryBuilder.AddContent(0, Row("Journals Enabled", CheckBox(() => CubeModel.IsEnabled, value => CubeModel.IsEnabled = value, () => CubeModel.IsEnabled)));
                categoryBuilder.AddContent(1, Row("IC Elims Enabled", CheckBox(() => CubeModel.IsICElimsEnabled, value => CubeModel.IsICElimsEnabled = value, () => CubeModel.IsICElimsEnabled)));
            }));
            listBuilder.AddContent(3, Category("Dimensions", categoryBuilder =>
            {
                // The region gives each dimension its own sequence-number scope, so the same
                // numbers 0 and 1 can repeat for every dimension without the diff mixing up rows.
                foreach (var dimension in CubeModel.Dimensions)
                {
                    categoryBuilder.OpenRegion(0);
                    categoryBuilder.AddContent(0, Row(dimension.Name, dropDownBuilder =>
                    {
                        dropDownBuilder.OpenComponent<TelerikDropDownList<DimensionJournalEntryType, DimensionJournalEntryType>>(0);
                        dropDownBuilder.AddComponentParameter(1, "Data", EntryTypes);
                        dropDownBuilder.AddComponentParameter(2, "Width", "100%");
                        dropDownBuilder.AddComponentParameter(3, "Value", dimension.JEType);
                        // The foreach variable is captured fresh on each iteration, so each
                        // drop-down's callback writes the JEType of its own dimension.
                        dropDownBuilder.AddComponentParameter(4, "ValueChanged",
                            EventCallback.Factory.Create<DimensionJournalEntryType>(this, value => dimension.JEType = value));
                        dropDownBuilder.AddComponentParameter(5, "ValueExpression", (Expression<Func<DimensionJournalEntryType>>)(() => dimension.JEType));
                        dropDownBuilder.CloseComponent();
                    }));
                    // This is looked up once per dimension per render, and the check box's three
                    // lambdas all capture that one object.
                    var icElims = dimension.GetMetadata<DimensionICElimsMetadata>();
                    categoryBuilder.AddContent(1, Row($"{dimension.Name}: IC Must Match", CheckBox(() => icElims.MustMatch, value => icElims.MustMatch = value, () => icElims.MustMatch)));
                    categoryBuilder.CloseRegion();
                }
            }));
            listBuilder.AddContent(4, Category("Account Dimension", categoryBuilder =>
            {
                categoryBuilder.AddContent(0, Row("Dimension Name", TextBox(() => AccountDimensionMetadata.DimensionName, value => AccountDimensionMetadata.DimensionName = value, () => AccountDimensionMetadata.DimensionName)));
                categoryBuilder.AddContent(1, Row("Account Type Attribute", TextBox(() => AccountDimensionMetadata.AccountTypeAttribute, value => AccountDimensionMetadata.AccountTypeAttribute = value, () => AccountDimensionMetadata.AccountTypeAttribute)));
                categoryBuilder.AddContent(2, Row("IC Account Attribute", TextBox(() => AccountDimensionMetadata.IsICAccountAttribute, value => AccountDimensionMetadata.IsICAccountAttribute = value, () => AccountDimensionMetadata.IsICAccountAttribute)));
                categoryBuilder.AddContent(3, Row("Check Agree Attribute", TextBox(() => AccountDimensionMetadata.CheckAgreeAttribute, value => AccountDimensionMetadata.CheckAgreeAttribute = value, () => AccountDimensionMetadata.CheckAgreeAttribute)));
                categoryBuilder.AddContent(4, Row("Corresponding Account Attribute", TextBox(() => AccountDimensionMetadata.CorrespondingAccountAttribute, value => AccountDimensionMetadata.CorrespondingAccountAttribute = value, () => AccountDimensionMetadata.CorrespondingAccountAttribute)));
                categoryBuilder.AddContent(5, Row("Out Of Balance Account Attribute", TextBox(() => AccountDimensionMetadata.OutOfBalanceAccountAttribute, value => AccountDimensionMetadata.OutOfBalanceAccountAttribute = value, () => AccountDimensionMetadata.OutOfBalanceAccountAttribute)));
            }));
            listBuilder.AddContent(5, Category("Partner Company Dimension", categoryBuilder =>
                categoryBuilder.AddContent(0, Row("Dimension Name", TextBox(() => OtherCompanyDimensionMetadata.DimensionName, value => OtherCompanyDimensionMetadata.DimensionName = value, () => OtherCompanyDimensionMetadata.DimensionName)))));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it touches no instance state. The content fragment runs inside the Category
    /// component's ChildContent.
    /// </summary>
    private static RenderFragment Category(string title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<PropertyListControls.Category>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment Row(string title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<PropertyListControls.Row>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// value() is called only when the fragment is rendered, not when TextBox is called, so every
    /// render shows the model's current value. Passing this to the factory makes the sidebar
    /// re-render after each change.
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

    /// <summary>
    /// Follows the same pattern as TextBox: the value is read at render time, the setter runs
    /// through an EventCallback bound to this component, and the expression is passed on for
    /// binding.
    /// </summary>
    private RenderFragment CheckBox(Func<bool> value, Action<bool> valueChanged, Expression<Func<bool>> valueExpression) => builder =>
    {
        builder.OpenComponent<TelerikCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Value", value());
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
        builder.AddComponentParameter(3, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };
}

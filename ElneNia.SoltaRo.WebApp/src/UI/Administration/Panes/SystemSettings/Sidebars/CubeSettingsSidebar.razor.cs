/*
 * Renders the cube settings panel as a property list. It always shows a "Journal Entry" category
 * and shows an "IC Elims" category only while CubeModel.IsICElimsEnabled is true. Each editor
 * reads and writes CubeJEMetadata or CubeICElimsMetadata directly through getter, setter and
 * expression lambdas. ToleranceTypes, the data for the tolerance dropdown, is filled in
 * OnInitializedAsync, which the framework runs before the first render. Changing the tolerance
 * type writes it into the metadata, and the re-render that follows switches the first tolerance
 * label and shows or hides the percentage row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;

public class CubeSettingsSidebar : ComponentBase
{
    [Parameter] public CubeModel CubeModel { get; set; }

    /// <summary>
    /// Both metadata properties call GetMetadata on every access instead of caching, so the editors
    /// always work on whatever instance CubeModel returns at that moment.
    /// </summary>
    public CubeJEMetadata CubeJEMetadata => CubeModel.GetMetadata<CubeJEMetadata>();
    public CubeICElimsMetadata CubeICElimsMetadata => CubeModel.GetMetadata<CubeICElimsMetadata>();
    /// <summary>
    /// Holds one item per ICElimsToleranceType value. It is built in OnInitializedAsync and bound
    /// as the dropdown's Data.
    /// </summary>
    public List<ToleranceTypeItem> ToleranceTypes { get; set; }

    /// <summary>
    /// Label of the first tolerance box changes with the tolerance type, e.g. "Absolute Tolerance"
    /// when Type is AbsoluteThenPercentage.
    /// </summary>
    public string Tolerance1Label
    {
        get
        {
            // This property is read during each render of the IC Elims category, so the label
            // follows the Type the dropdown last wrote. For example, switching away from
            // AbsoluteThenPercentage turns it back to "Tolerance".
            var tolerance1Label = "Tolerance";
            if (CubeICElimsMetadata.Type is ICElimsToleranceType.AbsoluteThenPercentage)
                tolerance1Label = "Absolute Tolerance";
            return tolerance1Label;
        }
    }

    public ICElimsToleranceType SelectedToleranceType { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Enum.GetValues returns the values sorted by their underlying number, so the dropdown
        // lists them in that order. A value added to the enum appears here without further code.
        ToleranceTypes =
        [
            ..Enum.GetValues<ICElimsToleranceType>().Select(x => new ToleranceTypeItem { ToleranceEnum = x })
        ];
        SelectedToleranceType = CubeICElimsMetadata.Type;

        await base.OnInitializedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.PropertyList>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.OpenComponent<PropertyListControls.Category>(2);
            listBuilder.AddComponentParameter(3, "Title", "Journal Entry");
            listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
            {
                // Min 0 and Max 5 bound the precision the box accepts.
                categoryBuilder.AddContent(5, Row("Precision",
                    NumericTextBox(0, 5,
                        () => CubeJEMetadata.JEPrecision,
                        value => CubeJEMetadata.JEPrecision = value,
                        () => CubeJEMetadata.JEPrecision)));
                categoryBuilder.AddContent(6, Row("JE Code Attribute",
                    TextBox(() => CubeJEMetadata.JECodeAttribute,
                        value => CubeJEMetadata.JECodeAttribute = value,
                        () => CubeJEMetadata.JECodeAttribute)));
                categoryBuilder.AddContent(7, Row("JE Entry Suffix Definition",
                    TextBox(() => CubeJEMetadata.SuffixDefinition,
                        value => CubeJEMetadata.SuffixDefinition = value,
                        () => CubeJEMetadata.SuffixDefinition)));
            }));
            listBuilder.CloseComponent();

            // Sequence numbers 8 to 16 belong only to this branch. When the flag changes, the diff
            // adds or removes the whole category without disturbing the Journal Entry frames.
            if (CubeModel.IsICElimsEnabled)
            {
                listBuilder.OpenComponent<PropertyListControls.Category>(8);
                listBuilder.AddComponentParameter(9, "Title", "IC Elims");
                listBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(categoryBuilder =>
                {
                    categoryBuilder.AddContent(11, Row("Tolerance Type", dropDownBuilder =>
                    {
                        // ValueField makes the selected value the item's ToleranceEnum and
                        // TextField shows its ToleranceDisplayName. The list therefore binds to
                        // the enum itself while showing display names.
                        dropDownBuilder.OpenComponent<TelerikDropDownList<ToleranceTypeItem, ICElimsToleranceType>>(0);
                        dropDownBuilder.AddComponentParameter(1, "Data", ToleranceTypes);
                        dropDownBuilder.AddComponentParameter(2, "ValueField", "ToleranceEnum");
                        dropDownBuilder.AddComponentParameter(3, "TextField", "ToleranceDisplayName");
                        dropDownBuilder.AddComponentParameter(4, "Width", "100%");
                        dropDownBuilder.AddComponentParameter(5, "Value", CubeICElimsMetadata.Type);
                        // Writing Type here and re-rendering this component is what updates
                        // Tolerance1Label and the Percentage Tolerance row below.
                        dropDownBuilder.AddComponentParameter(6, "ValueChanged",
                            EventCallback.Factory.Create<ICElimsToleranceType>(this, value => CubeICElimsMetadata.Type = value));
                        dropDownBuilder.AddComponentParameter(7, "ValueExpression",
                            (Expression<Func<ICElimsToleranceType>>)(() => CubeICElimsMetadata.Type));
                        dropDownBuilder.CloseComponent();
                    }));
                    // Passing 0d makes T double, and passing null for max leaves Max unset, so the
                    // tolerance may be any non-negative value.
                    categoryBuilder.AddContent(12, Row(Tolerance1Label,
                        NumericTextBox(0d, null,
                            () => CubeICElimsMetadata.Tolerance1,
                            value => CubeICElimsMetadata.Tolerance1 = value,
                            () => CubeICElimsMetadata.Tolerance1)));
                    // Rendered only for the AbsoluteThenPercentage type, whose percentage test reads
                    // Tolerance2; sequence number 13 is fixed so rows after it keep their identity
                    // when it appears or disappears.
                    if (CubeICElimsMetadata.Type is ICElimsToleranceType.AbsoluteThenPercentage)
                    {
                        categoryBuilder.AddContent(13, Row("Percentage Tolerance",
                            NumericTextBox(0d, null,
                                () => CubeICElimsMetadata.Tolerance2,
                                value => CubeICElimsMetadata.Tolerance2 = value,
                                () => CubeICElimsMetadata.Tolerance2)));
                    }
                    categoryBuilder.AddContent(14, Row("Post IC Entries to Group",
                        TextBox(() => CubeICElimsMetadata.PostToGroup,
                            value => CubeICElimsMetadata.PostToGroup = value,
                            () => CubeICElimsMetadata.PostToGroup)));
                    categoryBuilder.AddContent(15, Row("IC Code Attribute",
                        TextBox(() => CubeICElimsMetadata.ICCodeAttribute,
                            value => CubeICElimsMetadata.ICCodeAttribute = value,
                            () => CubeICElimsMetadata.ICCodeAttribute)));
                    categoryBuilder.AddContent(16, Row("IC Entry Suffix Definition",
                        TextBox(() => CubeICElimsMetadata.SuffixDefinition,
                            value => CubeICElimsMetadata.SuffixDefinition = value,
                            () => CubeICElimsMetadata.SuffixDefinition)));
                }));
                listBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each row's fragment is added with AddContent, which opens a region, so its sequence numbers
    /// restart at 0 without clashing with the caller's.
    /// </summary>
    private static RenderFragment Row(string title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<PropertyListControls.Row>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// value() is called when the fragment runs, not when it is created, so each render shows the
    /// current metadata. The callback's receiver is this component, so it re-renders after every
    /// edit.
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
    /// max is typed object so that null can mean no upper bound. When it is null, the Max parameter
    /// is skipped and sequence 3 is simply absent, which the diff allows because each number stays
    /// fixed.
    /// </summary>
    private RenderFragment NumericTextBox<T>(T min, object max, Func<T> value, Action<T> valueChanged, Expression<Func<T>> valueExpression) => builder =>
    {
        builder.OpenComponent<TelerikNumericTextBox<T>>(0);
        builder.AddComponentParameter(1, "Width", "100%");
        builder.AddComponentParameter(2, "Min", min);
        if (max != null)
            builder.AddComponentParameter(3, "Max", max);
        builder.AddComponentParameter(4, "Value", value());
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<T>(this, valueChanged));
        builder.AddComponentParameter(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };

    /// <summary>
    /// Wraps one enum value so the dropdown has named properties for ValueField and TextField to
    /// point at. Those names are matched as strings, so renaming either property breaks the
    /// binding.
    /// </summary>
    public class ToleranceTypeItem
    {
        public string ToleranceValue => ToleranceEnum.ToString();
        /// <summary>
        /// GetDisplayName comes from ElneNia.Utils.Static, and its result is the text the dropdown
        /// shows for each item.
        /// </summary>
        public string ToleranceDisplayName => ToleranceEnum.GetDisplayName();

        public ICElimsToleranceType ToleranceEnum { get; set; }
    }
}

/*
 * Renders the advanced-settings panel for an SQL connection. Its one field is a numeric box under
 * a "General" category that edits the connection's CommandTimeout in place. The render tree is
 * built in code from nested RenderFragments, one per property-list level.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections.UI
{
    public class SqlNativeConnectionAdvancedView : ComponentBase
    {
        /// <summary>
        /// This is the connection being edited. Changes are written straight into this object, and
        /// nothing here saves it.
        /// </summary>
        [Parameter]
        public SqlNativeStoredConnection Datasource { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyListControls.PropertyList>(0);
            // Sequence numbers are distinct constants across the nested fragments, which lets
            // Blazor's diffing match frames between renders.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<PropertyListControls.Category>(2);
                listBuilder.AddComponentParameter(3, "Title", "General");
                listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<PropertyListControls.Row>(5);
                    categoryBuilder.AddComponentParameter(6, "Title", "Command Timeout");
                    categoryBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikNumericTextBox<int>>(8);
                        rowBuilder.AddComponentParameter(9, "Width", "100px");
                        rowBuilder.AddComponentParameter(10, "Value", Datasource.CommandTimeout);
                        // Each change is written directly into Datasource.CommandTimeout, which
                        // then applies to every later command that connection creates.
                        rowBuilder.AddComponentParameter(11, "ValueChanged",
                            EventCallback.Factory.Create<int>(this, value => Datasource.CommandTimeout = value));
                        // ValueExpression identifies the bound property to the input component,
                        // alongside Value and ValueChanged.
                        rowBuilder.AddComponentParameter(12, "ValueExpression",
                            (Expression<Func<int>>)(() => Datasource.CommandTimeout));
                        rowBuilder.CloseComponent();
                    }));
                    categoryBuilder.CloseComponent();
                }));
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}

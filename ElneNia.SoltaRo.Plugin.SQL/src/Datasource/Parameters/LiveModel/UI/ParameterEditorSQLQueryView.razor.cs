/*
 * Editor for a SQL Query parameter, built directly with RenderTreeBuilder: a dropdown of stored
 * SQL connection names, a text area for the query and a Test Query button. OnInitialized fills the
 * dropdown and, when editing an existing SQLValueModel, prefills both fields. Each ValueChanged
 * callback writes back to SelectedSystem or SQLQuery. GetParameterValueModel checks the two fields
 * and turns them into a new SQLValueModel. TestQuery runs the query off the rendering thread and
 * reports the first-column values.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel.UI
{
    public class ParameterEditorSQLQueryView : ParameterEditorBase
    {
        public static string Name = "SQL Query";
        public IEnumerable<string> Systems { get; set; }
        public string SelectedSystem { get; set; }
        public string SQLQuery { get; set; }
        public bool LoadingVisible { get; set; }
        /// <summary>
        /// Recomputed on every render. The ValueChanged callbacks use this component as their
        /// receiver, so Blazor re-renders it after each edit and the button's Enabled state follows
        /// the fields.
        /// </summary>
        public bool TestEnabled => !string.IsNullOrEmpty(SelectedSystem) && !string.IsNullOrEmpty(SQLQuery);
        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        /// Keep each one constant and unique when adding or moving components.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"parameter-value-label\">System</div>\r\n\r\n");
            builder.OpenComponent<TelerikDropDownList<string, string>>(1);
            builder.AddComponentParameter(2, "Data", Systems);
            builder.AddComponentParameter(3, "DefaultText", "Select System");
            builder.AddComponentParameter(4, "Width", "100%");
            builder.AddComponentParameter(5, "Class", "parameter-value-field");
            builder.AddComponentParameter(6, "Value", SelectedSystem);
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SelectedSystem = value; }));
            // ValueExpression points at the same property as Value and ValueChanged, so the three
            // form one two-way binding.
            builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => SelectedSystem));
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\r\n");
            builder.OpenComponent<TelerikLoaderContainer>(10);
            // Shown only while TestQuery has LoadingVisible set.
            builder.AddComponentParameter(11, "Visible", LoadingVisible);
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\r\n\r\n");
            builder.AddMarkupContent(13, "<div class=\"parameter-value-label\">SQL Query</div>\r\n");
            builder.OpenComponent<TelerikTextArea>(14);
            builder.AddComponentParameter(15, "Placeholder", "SQL Query");
            builder.AddComponentParameter(16, "Class", "parameter-value-field parameter-value-textarea");
            builder.AddComponentParameter(17, "Value", SQLQuery);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SQLQuery = value; }));
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => SQLQuery));
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\r\n");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "tree-buttons");
            builder.OpenComponent<TelerikButton>(23);
            builder.AddComponentParameter(24, "Enabled", TestEnabled);
            // The button stays disabled until both a system and a query are present.
            builder.AddComponentParameter(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(TestQuery)));
            builder.AddComponentParameter(26, "FillMode", "link");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(28, "Test Query")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        protected override void OnInitialized()
        {
            try
            {
                // Systems stays null when no SQL connection is stored.
                if (StoredConnectionService.HasConnections<ISQLStoredConnectionRw>())
                {
                    Systems = StoredConnectionService.GetConnections<ISQLStoredConnectionRw>(true).Select(x => x.FriendlyName);
                }
                // Only a SQLValueModel prefills the fields. Any other existing value leaves them
                // empty.
                if (ParameterValue is SQLValueModel url)
                {
                    SelectedSystem = url.Connection;
                    SQLQuery = url.SQLQuery;
                }
            }
            catch (Exception ex)
            {
                // Errors while loading connections are shown to the user rather than escaping from
                // initialization.
                NotificationService.ShowError(ex);
            }
        }
        public override IParameterValueModel GetParameterValueModel()
        {
            // Both checks throw a plain Exception that names the missing field.
            if (string.IsNullOrEmpty(SelectedSystem))
                throw new Exception("Missing required SQL Connection");
            if (string.IsNullOrEmpty(SQLQuery))
                throw new Exception("Missing required SQL Query");
            return new SQLValueModel(SelectedSystem, SQLQuery);
        }
        public async Task TestQuery()
        {
            try
            {
                // Repeats TestEnabled's check, so a call while either field is empty does nothing.
                if (!string.IsNullOrEmpty(SelectedSystem) && !string.IsNullOrEmpty(SQLQuery))
                {
                    // Set before the first await, so the loader is visible while the query runs;
                    // Blazor renders when the async handler yields.
                    LoadingVisible = true;
                    // Task.Run moves the blocking query, including SQLProviderRw's retry sleeps,
                    // off the rendering thread.
                    List<string> elements = await Task.Run(() => {
                        var results = pluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>().GetSQLProvider(SelectedSystem).ExecuteSQLQuery(SQLQuery);
                        List<string> values = new List<string>();
                        if (results.Columns.Count > 0)
                        {
                            foreach (System.Data.DataRow row in results.Rows)
                                values.Add(row[0]?.ToString());
                        }
                        return values;
                    });
                    // The alert is awaited, so the loader stays visible until ShowAlert's task
                    // completes.
                    await NotificationService.ShowAlert("Parameter Elements",$"Query returned {elements.Count} elements: {elements.ToDelimitedList(", ")}");
                }
            }
            catch(Exception ex)
            {
                // Wraps the failure under the message "Error testing query" and keeps the original
                // as the inner exception.
                NotificationService.ShowError(new Exception("Error testing query", ex));
            }
            finally
            {
                // Runs on success, on failure and when the guard skipped the query, so the loader
                // is always switched off.
                LoadingVisible = false;
            }

        }
    }
}

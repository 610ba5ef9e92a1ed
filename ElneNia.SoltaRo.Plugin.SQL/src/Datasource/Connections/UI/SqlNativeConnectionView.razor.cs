/*
 * Provides the administration page for one stored SQL connection. On initialization it loads the
 * connection by ConnectionId from the repository and hands the same instance to the base pane. The
 * page then renders a loader, a toolbar and a property list whose text areas edit the connection
 * string and the validation query in place. Toolbar buttons call the base pane's save, test and
 * help actions, or open the advanced view in a sidebar. The sidebar receives the same connection
 * object, so edits made there and here apply to one instance until saved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections.UI
{
    public class SqlNativeConnectionView : BaseDatasourceAdministrationPane
    {
        /// <summary>
        /// After initialization this is the same object as _baseDatasourceConnection, typed as the
        /// SQL connection so its own properties can be bound.
        /// </summary>
        protected SqlNativeStoredConnection _datasource;

        [Parameter]
        public string ConnectionId { get; set; }

        protected override Task OnInitializedAsync()
        {
            // This runs synchronously before the first render, and BuildRenderTree dereferences
            // _datasource, so it has to be set by then.
            _datasource = DatasourceRepositoryService.GetConnectionById<SqlNativeStoredConnection>(ConnectionId);
            // Gives the base pane the same instance that the fields below edit.
            _baseDatasourceConnection = _datasource;
            return base.OnInitializedAsync();
        }

        protected async Task OnShowAdvanced()
        {
            // Passes the instance itself under the parameter name "Datasource", which matches the
            // advanced view's [Parameter] property, so a timeout edit lands on the shared object.
            await ShowSidebar(typeof(SqlNativeConnectionAdvancedView), "Datasource", _datasource);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The loader overlay is shown while the base pane's LoadingVisible is true.
            builder.OpenComponent<TelerikLoaderContainer>(0);
            builder.AddComponentParameter(1, "Visible", LoadingVisible);
            builder.CloseComponent();

            builder.OpenComponent<TelerikToolBar>(2);
            // The toolbar's contents are built in BuildToolBar as a separate fragment.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildToolBar);
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "administration-scrollable-body");
            builder.OpenComponent<PropertyListControls.PropertyList>(6);
            builder.AddComponentParameter(7, "Width", "800px");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<PropertyListControls.Category>(9);
                listBuilder.AddComponentParameter(10, "Title", "SoltaRo SQL Server Connection Settings");
                listBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<PropertyListControls.Row>(12);
                    categoryBuilder.AddComponentParameter(13, "Title", "Connection String");
                    categoryBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTextArea>(15);
                        // The value is read through ConnectionString, which decrypts on each
                        // render. The change callback sets it again, so every edit is re-encrypted
                        // into EncryptedConnectionString.
                        rowBuilder.AddComponentParameter(16, "Value", _datasource.ConnectionString);
                        rowBuilder.AddComponentParameter(17, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => _datasource.ConnectionString = value));
                        rowBuilder.AddComponentParameter(18, "ValueExpression",
                            (Expression<Func<string>>)(() => _datasource.ConnectionString));
                        rowBuilder.CloseComponent();
                    }));
                    categoryBuilder.CloseComponent();

                    categoryBuilder.OpenComponent<PropertyListControls.Row>(19);
                    categoryBuilder.AddComponentParameter(20, "Title", "Validation Query");
                    categoryBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(rowBuilder =>
                    {
                        rowBuilder.OpenComponent<TelerikTextArea>(22);
                        // This edits TestQuery in place. Leaving it empty makes TestConnection
                        // throw before any query runs.
                        rowBuilder.AddComponentParameter(23, "Value", _datasource.TestQuery);
                        rowBuilder.AddComponentParameter(24, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => _datasource.TestQuery = value));
                        rowBuilder.AddComponentParameter(25, "ValueExpression",
                            (Expression<Func<string>>)(() => _datasource.TestQuery));
                        rowBuilder.CloseComponent();
                    }));
                    categoryBuilder.CloseComponent();
                }));
                listBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the toolbar in this order: title icon, save, test, advanced, separator, help.
        /// Sequence numbers restart at 0 because this is its own fragment.
        /// </summary>
        private void BuildToolBar(RenderTreeBuilder toolBarBuilder)
        {
            toolBarBuilder.OpenComponent<ToolBarTemplateItem>(0);
            toolBarBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(itemBuilder =>
                itemBuilder.AddMarkupContent(2, "<div class=\"toolbar-title\"><i class=\"fa far fa-database\"></i></div>")));
            toolBarBuilder.CloseComponent();

            toolBarBuilder.OpenComponent<ToolBarButton>(3);
            // The save button's enabled state comes from the base pane's IsSaveEnabled.
            toolBarBuilder.AddComponentParameter(4, "Enabled", IsSaveEnabled);
            toolBarBuilder.AddComponentParameter(5, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnSaveChanges)));
            toolBarBuilder.AddComponentParameter(6, "Title", "Save Changes");
            toolBarBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(itemBuilder =>
                itemBuilder.AddMarkupContent(8, "<i class=\"fa far fa-floppy-disk\"></i>")));
            toolBarBuilder.CloseComponent();

            toolBarBuilder.OpenComponent<ToolBarButton>(9);
            toolBarBuilder.AddComponentParameter(10, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await OnTest(Logger, HarLoggingFactory))));
            toolBarBuilder.AddComponentParameter(11, "Title", "Test Connection");
            toolBarBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(itemBuilder =>
                itemBuilder.AddMarkupContent(13, "<i class=\"fa far fa-check\"></i> Test Connection")));
            toolBarBuilder.CloseComponent();

            toolBarBuilder.OpenComponent<ToolBarButton>(14);
            toolBarBuilder.AddComponentParameter(15, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnShowAdvanced)));
            toolBarBuilder.AddComponentParameter(16, "Title", "Advanced Options");
            toolBarBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(itemBuilder =>
                itemBuilder.AddMarkupContent(18, "<i class=\"fa far fa-sliders\"></i> Advanced Settings")));
            toolBarBuilder.CloseComponent();

            toolBarBuilder.OpenComponent<ToolBarSeparator>(19);
            toolBarBuilder.CloseComponent();

            toolBarBuilder.OpenComponent<ToolBarButton>(20);
            toolBarBuilder.AddComponentParameter(21, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await OnLaunchHelp("https://docs.vendor.example/soltaro/docs/datasources-sql"))));
            toolBarBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(itemBuilder =>
                itemBuilder.AddMarkupContent(23, "<i class=\"fa far fa-question\"></i>")));
            toolBarBuilder.CloseComponent();
        }
    }
}

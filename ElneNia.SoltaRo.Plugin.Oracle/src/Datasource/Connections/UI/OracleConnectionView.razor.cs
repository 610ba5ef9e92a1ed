/*
 * Administration pane for editing a stored Oracle connection, with its render tree built in code.
 * On initialization it loads the connection by ConnectionId and hands the same object to the base
 * pane, so the base's save, test and loading state all work on it. The tree has a loader, a
 * toolbar with save, test and help buttons, and a property list with a settings category and a
 * credentials category. Each input writes straight back to the loaded connection through its
 * ValueChanged callback, so edits stay on that object until they are saved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.Common.Plugin.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections.UI
{
    public class OracleConnectionView : BaseDatasourceAdministrationPane
    {
        private const string HelpUrl = "https://help.vendor.example/docs/datasources-oracle-epm-cloud";

        /// <summary>
        /// Typed reference to the loaded connection; the input callbacks change this object
        /// directly, and it is the same instance the base pane holds.
        /// </summary>
        protected OracleStoredConnection _datasource;

        [Parameter]
        public string ConnectionId { get; set; }

        protected override async Task OnInitializedAsync()
        {
            _datasource = DatasourceRepositoryService.GetConnectionById<OracleStoredConnection>(ConnectionId);
            // This is set before the base initialization runs, so the base already sees the
            // connection when its own OnInitializedAsync executes.
            _baseDatasourceConnection = _datasource;
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Sequence numbers are unique across the whole component, including the helper methods:
        /// the toolbar fragment uses 5 to 27, which is why this method jumps from 4 to 28. Blazor
        /// diffs by these numbers, so each must stay fixed for its call site, and new frames need
        /// numbers not yet in use.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikLoaderContainer>(0);
            // LoadingVisible belongs to the base pane, so the loader shows while the base reports
            // work in progress.
            builder.AddComponentParameter(1, "Visible", LoadingVisible);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\r\n");
            builder.OpenComponent<TelerikToolBar>(3);
            // Casting the method group to RenderFragment means RenderToolBar runs when the toolbar
            // renders its child content, not at this point.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderToolBar);
            builder.CloseComponent();
            builder.AddMarkupContent(28, "\r\n");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "administration-scrollable-body");
            builder.OpenComponent<PropertyListControls.PropertyList>(31);
            builder.AddComponentParameter(32, "Width", "800px");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)RenderPropertyList);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void RenderToolBar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ToolBarTemplateItem>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(7, "<div class=\"toolbar-title\"><img src=\"images/administration/Oracle.png\"></div>")));
            builder.CloseComponent();
            builder.AddMarkupContent(8, "\r\n\r\n    ");

            builder.OpenComponent<ToolBarButton>(9);
            // Save is enabled by the base's IsSaveEnabled and handled by the base's OnSaveChanges.
            builder.AddComponentParameter(10, "Enabled", IsSaveEnabled);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveChanges));
            builder.AddComponentParameter(12, "Title", "Save Changes");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>")));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\r\n    ");

            builder.OpenComponent<ToolBarButton>(16);
            // The lambda wraps OnTest so that the component's Logger and HarLoggingFactory are
            // passed along; the mouse event arguments are discarded.
            builder.AddComponentParameter(17, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnTest(Logger, HarLoggingFactory))));
            builder.AddComponentParameter(18, "Title", "Test Connection");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection")));
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\r\n\r\n    ");

            builder.OpenComponent<ToolBarSeparator>(22);
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n    ");

            builder.OpenComponent<ToolBarButton>(24);
            // Opens the fixed help page through the base's OnLaunchHelp.
            builder.AddComponentParameter(25, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OnLaunchHelp(HelpUrl))));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(27, "<i class=\"fa far fa-question\"></i>")));
            builder.CloseComponent();
        }

        private void RenderPropertyList(RenderTreeBuilder builder)
        {
            // The gap from 36 to 60 leaves 37 to 59 for RenderDatasourceSettings, which runs as
            // this category's child content.
            builder.OpenComponent<PropertyListControls.Category>(34);
            builder.AddComponentParameter(35, "Title", "Datasource Settings");
            builder.AddAttribute(36, "ChildContent", (RenderFragment)RenderDatasourceSettings);
            builder.CloseComponent();
            builder.AddMarkupContent(60, "\r\n        ");
            builder.OpenComponent<PropertyListControls.Category>(61);
            builder.AddComponentParameter(62, "Title", "Distribution Credentials");
            builder.AddAttribute(63, "ChildContent", (RenderFragment)RenderCredentials);
            builder.CloseComponent();
        }

        private void RenderDatasourceSettings(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PropertyListControls.Row>(37);
            // Unlike the text rows, this row has no Title, so its label comes from the checkbox's
            // own child content.
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<CheckboxWithLabel>(39);
                row.AddComponentParameter(40, "Value", _datasource.Enabled);
                // The callback writes the new value onto the connection object as soon as it
                // changes; nothing is persisted until save.
                row.AddComponentParameter(41, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, (bool value) => _datasource.Enabled = value));
                row.AddAttribute(42, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(43, "Enable datasource connection")));
                row.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(44, "\r\n            ");

            builder.OpenComponent<PropertyListControls.Row>(45);
            builder.AddComponentParameter(46, "Title", "Datasource Name");
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextBox>(48);
                row.AddComponentParameter(49, "Value", _datasource.FriendlyName);
                row.AddComponentParameter(50, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _datasource.FriendlyName = value));
                // ValueExpression points the text box at the same property, so the input can tell
                // which field it is bound to.
                row.AddComponentParameter(51, "ValueExpression",
                    (Expression<Func<string>>)(() => _datasource.FriendlyName));
                row.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(52, "\r\n            ");

            builder.OpenComponent<PropertyListControls.Row>(53);
            builder.AddComponentParameter(54, "Title", "Host");
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextBox>(56);
                row.AddComponentParameter(57, "Value", _datasource.Host);
                row.AddComponentParameter(58, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _datasource.Host = value));
                row.AddComponentParameter(59, "ValueExpression",
                    (Expression<Func<string>>)(() => _datasource.Host));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCredentials(RenderTreeBuilder builder)
        {
            // Numbers 64 to 78 continue after the 61 to 63 that the credentials category uses in
            // RenderPropertyList.
            builder.OpenComponent<PropertyListControls.Row>(64);
            builder.AddComponentParameter(65, "Title", "Username");
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextBox>(67);
                row.AddComponentParameter(68, "Value", _datasource.Username);
                row.AddComponentParameter(69, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _datasource.Username = value));
                row.AddComponentParameter(70, "ValueExpression",
                    (Expression<Func<string>>)(() => _datasource.Username));
                row.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(71, "\r\n            ");

            builder.OpenComponent<PropertyListControls.Row>(72);
            builder.AddComponentParameter(73, "Title", "Password");
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(row =>
            {
                // The password stays masked because unmasking is turned off, and unlike the text
                // boxes this field gets no ValueExpression.
                row.OpenComponent<MaskedTextField>(75);
                row.AddComponentParameter(76, "AllowUnmasking", false);
                row.AddComponentParameter(77, "Value", _datasource.Password);
                row.AddComponentParameter(78, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => _datasource.Password = value));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}

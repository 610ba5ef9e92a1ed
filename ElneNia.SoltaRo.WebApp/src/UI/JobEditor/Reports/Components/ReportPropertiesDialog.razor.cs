/*
 * Shows a report file's provider, type, folder and filename as read-only text. When
 * AllowDynamicPath is set, it also shows an editable dynamic path stored in the file's
 * FileProperties under "DynamicPath". The suffix button in that field builds a context menu from
 * ParameterNames, re-renders it and opens it at the pointer. Choosing a parameter appends a
 * "%param:name%" token to the path. The context menu is captured by reference during rendering,
 * and ParamOnClickHandler needs that capture to open the menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using System.Linq.Expressions;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class ReportPropertiesDialog : ComponentBase, ISideBarHelp
    {
        /// <summary>
        /// No sidebar help is provided: all three ISideBarHelp members return null.
        /// </summary>
        public string DocumentationTitle => null;
        public string DocumentationUrl => null;
        public string Documentation => null;

        /// <summary>
        /// Assigned by the component reference capture in BuildRenderTree, so it is null until the
        /// first render.
        /// </summary>
        public TelerikContextMenu<ContextMenuItem> TreeContextMenu { get; set; }
        /// <summary>
        /// Null until the first click on the insert button, then rebuilt on every click.
        /// </summary>
        public List<ContextMenuItem> MenuItems { get; set; }

        [Parameter]
        public TreeReportViewModel ReportViewModel { get; set; }

        [Parameter] public IEnumerable<string> ParameterNames { get; set; }
        [Parameter] public bool AllowDynamicPath { get; set; }

        /// <summary>
        /// Reads and writes the FileProperties dictionary directly. GetValueOrDefault returns null
        /// when the key is absent, and the setter adds the key or overwrites it.
        /// </summary>
        public string DynamicPath
        {
            get => ReportViewModel.ReportModel.File.FileProperties.GetValueOrDefault("DynamicPath");
            set => ReportViewModel.ReportModel.File.FileProperties["DynamicPath"] = value;
        }

        private async Task ParamOnClickHandler(MouseEventArgs e)
        {
            var list = new List<ContextMenuItem>();

            // This entry has the text "Parameters", which ContextMenuClickHandler ignores, so
            // clicking it inserts nothing.
            list.Add(new ContextMenuItem("parameters", "Parameters", ""));
            list.Add(new ContextMenuItem(true));

            // Adds one item per parameter name, using the name as both id and text.
            foreach (var paramName in ParameterNames)
            {
                list.Add(new ContextMenuItem(paramName, paramName, ""));
            }

            MenuItems = list;
            // StateHasChanged followed by Task.Yield lets the menu re-render with the new Data
            // before ShowAsync runs. Otherwise the menu could open showing the previous item list.
            StateHasChanged();
            await Task.Yield();

            // ClientX and ClientY open the menu at the mouse pointer.
            await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }

        private void ContextMenuClickHandler(ContextMenuItem item)
        {
            // Ignores null items and the "Parameters" entry, so a parameter with that exact name
            // cannot be inserted. For example, path "out\" plus item "Year" becomes
            // "out\%param:Year%". If the path is null, concatenation gives just the token.
            if (item is not null && item.Text != "Parameters")
            {
                DynamicPath += $"%param:{item.Text}%";
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "editor-field");
            builder.AddMarkupContent(4, "<div class=\"editor-subheader\">Provider</div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "editor-control");
            // The tooltip shows the provider instance id, while the visible text shows the
            // provider type and root display name.
            builder.AddAttribute(7, "title", ReportViewModel.ReportModel.File.ProviderInstanceId);
            builder.AddContent(8, ReportViewModel.ReportModel.File.ProviderType);
            builder.AddContent(9, ": ");
            builder.AddContent(10, ReportViewModel.ReportModel.File.ProviderRootDisplayName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "editor-field");
            builder.AddMarkupContent(14, "<div class=\"editor-subheader\">Type</div>");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "editor-control");
            builder.AddContent(17, ReportViewModel.ReportModel.File.Type);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "editor-field");
            builder.AddMarkupContent(21, "<div class=\"editor-subheader\">FolderPath</div>");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "editor-control");
            builder.AddContent(24, ReportViewModel.ReportModel.File.FolderPath);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "editor-field");
            builder.AddMarkupContent(28, "<div class=\"editor-subheader\">Filename</div>");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "editor-control");
            builder.AddContent(31, ReportViewModel.ReportModel.File.Filename);
            builder.CloseElement();
            builder.CloseElement();

            if (AllowDynamicPath)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "editor-field");
                builder.AddMarkupContent(34, "<div class=\"editor-subheader\">Dynamic Path</div>");
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "editor-control");

                builder.OpenComponent<TelerikTextBox>(37);
                // Every edit goes through the DynamicPath setter, so it is written straight into
                // FileProperties.
                builder.AddComponentParameter(38, "Value", DynamicPath);
                builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, value => DynamicPath = value));
                builder.AddComponentParameter(40, "ValueExpression", (Expression<Func<string>>)(() => DynamicPath));
                builder.AddAttribute(41, "TextBoxSuffixTemplate", (RenderFragment)(suffix =>
                {
                    suffix.OpenComponent<TelerikButton>(42);
                    suffix.AddComponentParameter(43, "FillMode", "flat");
                    suffix.AddComponentParameter(44, "Title", "Insert Parameter");
                    suffix.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ParamOnClickHandler));
                    suffix.AddAttribute(46, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddMarkupContent(47, "<i class=\"fa far fa-code\"></i>");
                    }));
                    suffix.CloseComponent();
                }));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Rendered outside the container on every render, even when the dynamic path field is
            // hidden, so the reference capture is set whenever the insert button exists.
            builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(49);
            builder.AddComponentParameter(50, "Class", "editor-context-menu");
            builder.AddComponentParameter(51, "Data", MenuItems);
            builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<ContextMenuItem>(this, item => ContextMenuClickHandler(item)));
            builder.AddComponentReferenceCapture(53, menu => TreeContextMenu = (TelerikContextMenu<ContextMenuItem>)menu);
            builder.CloseComponent();
        }
    }
}

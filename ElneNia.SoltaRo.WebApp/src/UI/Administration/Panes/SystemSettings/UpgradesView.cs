/*
 * Renders an administration pane that lists application versions and lets the user refresh the
 * list, show or hide preview builds, download, run, delete or upload a version, update to the
 * newest build and restart the service. The tree list binds to VersionDataFiltered, which derives
 * from VersionData. RefreshVersions fills VersionData from the upgrade service each time
 * parameters are set and again after every download, upload or delete. Both ways of switching
 * versions save ActiveVersion, back up the repository and then restart both hosts; the manual
 * switch restarts only after a second confirmation. LoadingVisible is shared state that drives the
 * loader overlay around the longer service calls.
 */
#pragma warning disable 1591

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
#nullable restore
#line 1 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using Microsoft.AspNetCore.Components.Forms;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Web.Common.UI.Administration;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Web.Common.UI.Notification;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Web.Common.Utils;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Web.Common.UI;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

#line default
#line hidden
#nullable disable
    using Telerik.Blazor.Components;
    using Telerik.Blazor;
    using Microsoft.AspNetCore.Components.Web;
    using System.ComponentModel.DataAnnotations;
    using Microsoft.JSInterop;
    using MudBlazor;
    using Blazored.LocalStorage;
    using Microsoft.AspNetCore.Connections;
    using Microsoft.Extensions.Hosting;
    using Microsoft.AspNetCore.Authorization;
    using ElneNia.SoltaRo.Web.Common;
    public partial class UpgradesView : ElneNia.SoltaRo.Web.Common.UI.Administration.BaseAdministrationPane
    {
        #pragma warning disable 1998
        /// <summary>
        /// Describes the whole pane as a render tree: the loader, the hidden file input, the
        /// toolbar, and the tree list with its column templates. The integer passed with each frame
        /// is a fixed sequence number the renderer uses to match frames between renders. Each one
        /// must stay unique and keep its order. Renumbering or reusing one makes the diff treat
        /// unchanged content as replaced.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Everything else is passed as the Error component's ChildContent, so the pane's whole
            // markup renders inside that component.
            __builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(2, "div");
                __builder2.AddAttribute(3, "Id", 
#nullable restore
#line 15 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                         "upgradeview-div-main"

#line default
#line hidden
#nullable disable
                );
                __builder2.AddAttribute(4, "class", "versions-container");
                // Visible is read on every render. A change to LoadingVisible therefore shows only
                // when the pane next renders, for example when an event handler's task first
                // yields or completes.
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikLoaderContainer>(5);
                __builder2.AddComponentParameter(6, "Visible", 
#nullable restore
#line 16 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                             LoadingVisible

#line default
#line hidden
#nullable disable
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(7, "\r\n\r\n        ");
                // The file input is hidden and has no visible control of its own. The "Update with
                // a patch file" menu label points at its id "uploadPatch", so clicking that label
                // opens this input's picker, and choosing a file raises OnChange, which runs
                // UploadVersion.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(8);
                __builder2.AddComponentParameter(9, "id", "uploadPatch");
                __builder2.AddComponentParameter(10, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, UploadVersion));
                __builder2.AddComponentParameter(11, "hidden", true);
                // After each render the renderer stores the InputFile instance in uploadPatchRef.
                // The field stays null until the first render completes.
                __builder2.AddComponentReferenceCapture(12, (__value) => {
#nullable restore
#line 19 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                 uploadPatchRef = (Microsoft.AspNetCore.Components.Forms.InputFile)__value;

#line default
#line hidden
#nullable disable
                }
                );
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(13, "\r\n\r\n        ");
                // The toolbar holds, in order: an icon title, Refresh, the preview toggle,
                // Restart, the update drop-down, and help after a separator. Each button is bound
                // to its handler on this component, so the pane re-renders when a handler
                // finishes.
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikToolBar>(14);
                __builder2.AddComponentParameter(15, "Class", "versions-toolbar");
                __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarTemplateItem>(17);
                    __builder3.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(19, "<div class=\"toolbar-title\"><i class=\"fa far fa-code-branch\"></i></div>");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(20, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarSeparator>(21);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(22, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(23);
                    // Refresh calls RefreshVersions directly, with no confirmation. Any error is
                    // reported inside that method.
                    __builder3.AddComponentParameter(24, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshVersions));
                    __builder3.AddComponentParameter(25, "Title", "Refresh");
                    __builder3.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(27, "<i class=\"fa far fa-sync\"></i>");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(28, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarToggleButton>(29);
                    __builder3.AddComponentParameter(30, "Title", "Show/Hide Preview Versions");
                    // The icon follows the toggle state. With previews shown it uses the
                    // "filter-slash" icon, and with previews hidden the plain "filter" icon.
                    __builder3.AddComponentParameter(31, "Icon", 
#nullable restore
#line 25 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                  ShowPreviewBuilds ? "fa far fa-filter-slash" : "fa far fa-filter"

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(32, "Selected", 
#nullable restore
#line 25 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                                       ShowPreviewBuilds

#line default
#line hidden
#nullable disable
                    );
                    // This is a two-way binding. Toggling writes ShowPreviewBuilds through its
                    // setter, which calls StateHasChanged, so the list re-filters and the icon
                    // switches in the same render.
                    __builder3.AddComponentParameter(33, "SelectedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ShowPreviewBuilds = __value, ShowPreviewBuilds)));
                    __builder3.AddAttribute(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(35, "Preview Versions");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(36, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(37);
                    // Restart runs RestartSoltaRo, which asks for confirmation before restarting
                    // both hosts and changes no settings.
                    __builder3.AddComponentParameter(38, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RestartSoltaRo));
                    __builder3.AddComponentParameter(39, "Title", "Restart the SoltaRo Service");
                    __builder3.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(41, "Restart");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(42, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarTemplateItem>(43);
                    __builder3.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        // The drop-down offers three update paths: the newest official build, the
                        // newest preview build, and a local patch file.
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikDropDownButton>(45);
                        __builder4.AddAttribute(46, "DropDownButtonContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(47, "Update SoltaRo...");
                        }
                        ));
                        __builder4.AddAttribute(48, "DropDownButtonItems", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<Telerik.Blazor.Components.DropDownButtonItem>(49);
                            // The parameterless overload is bound here. It wraps the shared update
                            // overload with a confirmation, the loader and error reporting.
                            __builder5.AddComponentParameter(50, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 29 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                 () => DoUpdateLatestOfficial()

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(52, "<div class=\"k-button-text\"><i class=\"telerik-blazor k-button-icon fa far fa-code-pull-request\"></i>\r\n                                <label>Update to latest official version</label></div>");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(53, "\r\n                        ");
                            __builder5.OpenComponent<Telerik.Blazor.Components.DropDownButtonItem>(54);
                            // This goes through the preview handler, which reaches the same shared
                            // overload with false as its argument.
                            __builder5.AddComponentParameter(55, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 34 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                               () => DoUpdateLatestPreview()

#line default
#line hidden
#nullable disable
                            ));
                            __builder5.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(57, "<div class=\"k-button-text\"><i class=\"telerik-blazor k-button-icon fa far fa-code-pull-request\"></i>\r\n                                <label>Update to latest preview version</label></div>");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(58, "\r\n                        ");
                            // This item has no OnClick. It works only through its label's for
                            // attribute, which forwards the click to the hidden file input.
                            __builder5.OpenComponent<Telerik.Blazor.Components.DropDownButtonItem>(59);
                            __builder5.AddAttribute(60, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(61, "<div class=\"k-button-text\"><i class=\"telerik-blazor k-button-icon fa far fa-upload\"></i>\r\n                                <label for=\"uploadPatch\">Update with a patch file</label></div>");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(62, "\r\n\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarSeparator>(63);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(64, "\r\n            ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(65);
                    // The help button awaits the pane's help launcher with this page's help
                    // address and does not touch the version list.
                    __builder3.AddComponentParameter(66, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
#nullable restore
#line 45 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                  await OnLaunchHelp("https://docs.vendor.example/soltaro/docs/upgrading-reportworq");

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.AddAttribute(67, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(68, "<i class=\"fa far fa-question\"></i>");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(69, "\r\n        ");
                // Builds the tree list of VersionModel rows with sorting and paging off, "Id" as
                // the key field and OnRowRender for per-row classes. VersionDataFiltered is
                // evaluated on each render and returns a new list every time, so the grid receives
                // the current filter result. The toolbar template is empty, and the column
                // fragment below defines the five columns.
                global::__Blazor.ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.UpgradesView.TypeInference.CreateTelerikTreeList_0<ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade.VersionModel>(__builder2, 70, 71, 
#nullable restore
#line 50 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                          false

#line default
#line hidden
#nullable disable
                , 72, 
#nullable restore
#line 50 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                  false

#line default
#line hidden
#nullable disable
                , 73, "Id", 74, 
#nullable restore
#line 50 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                             VersionDataFiltered

#line default
#line hidden
#nullable disable
                , 75, 
#nullable restore
#line 50 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                                                                   new Action<TreeListRowRenderEventArgs>(OnRowRender)

#line default
#line hidden
#nullable disable
                , 76, "property-grid-with-header versions-tree-list", 77, (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                }
                ), 78, (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // The Active column is hidden and read-only. Its template is still defined, so
                    // the column can be shown again by changing Visible alone.
                    __builder3.OpenComponent<Telerik.Blazor.Components.TreeListColumn>(79);
                    __builder3.AddComponentParameter(80, "Visible", 
#nullable restore
#line 52 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                      false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(81, "Editable", 
#nullable restore
#line 52 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                             false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(82, "Title", "Active");
                    __builder3.AddComponentParameter(83, "Field", "Active");
                    __builder3.AddComponentParameter(84, "Width", "80px");
                    __builder3.AddComponentParameter(85, "TextAlign", 
#nullable restore
#line 53 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                            (ColumnTextAlign?)ColumnTextAlign.Left

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(86, "Resizable", 
#nullable restore
#line 53 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                 true

#line default
#line hidden
#nullable disable
                    );
                    // Each template receives its row as object. The "as" cast with "?? false"
                    // makes a row that is not a VersionModel, or is null, show an unchecked box.
                    // The box is disabled because its Enabled argument is false, so it only
                    // displays the flag.
                    __builder3.AddAttribute(87, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
                        global::__Blazor.ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.UpgradesView.TypeInference.CreateTelerikCheckBox_1<System.Boolean>(__builder4, 88, 89, "enabled-checkbox", 90, 
#nullable restore
#line 57 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                   false

#line default
#line hidden
#nullable disable
                        , 91, 
#nullable restore
#line 57 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                                (context as VersionModel)?.Active ?? false

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(92, "\r\n\r\n                ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.TreeListColumn>(93);
                    __builder3.AddComponentParameter(94, "Editable", 
#nullable restore
#line 60 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                      false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(95, "Title", "Posted");
                    __builder3.AddComponentParameter(96, "Field", "Posted");
                    __builder3.AddComponentParameter(97, "FieldType", 
#nullable restore
#line 60 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                       typeof(DateTime)

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(98, "Width", "100px");
                    __builder3.AddComponentParameter(99, "TextAlign", 
#nullable restore
#line 61 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                            (ColumnTextAlign?)ColumnTextAlign.Left

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(100, "Resizable", 
#nullable restore
#line 61 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                 true

#line default
#line hidden
#nullable disable
                    );
                    // The "d" format prints Posted as a short date in the current culture. For a
                    // row that is not a VersionModel the expression yields null, and the cell is
                    // left empty.
                    __builder3.AddAttribute(101, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
                        __builder4.OpenElement(102, "div");
                        __builder4.AddAttribute(103, "class", "option");
                        __builder4.AddContent(104, 
#nullable restore
#line 64 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                       (context as VersionModel)?.Posted.ToString("d")

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(105, "\r\n\r\n                ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.TreeListColumn>(106);
                    __builder3.AddComponentParameter(107, "Editable", 
#nullable restore
#line 67 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                      false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(108, "Title", "Version");
                    __builder3.AddComponentParameter(109, "Field", "Version");
                    __builder3.AddComponentParameter(110, "FieldType", 
#nullable restore
#line 67 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                        typeof(string)

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(111, "Width", "200px");
                    __builder3.AddComponentParameter(112, "TextAlign", 
#nullable restore
#line 68 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                            (ColumnTextAlign?)ColumnTextAlign.Left

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(113, "Resizable", 
#nullable restore
#line 68 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                 true

#line default
#line hidden
#nullable disable
                    );
                    // The Version cell joins the build type and the version text with " - ". For
                    // example, a Type of "Official" and a Version of "2.1.0" display as "Official
                    // - 2.1.0".
                    __builder3.AddAttribute(114, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
                        __builder4.OpenElement(115, "div");
                        __builder4.AddAttribute(116, "class", "option");
                        __builder4.AddContent(117, 
#nullable restore
#line 71 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                             (context as VersionModel)?.Type

#line default
#line hidden
#nullable disable
                        );
                        __builder4.AddContent(118, " - ");
                        __builder4.AddContent(119, 
#nullable restore
#line 71 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                             (context as VersionModel)?.Version

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(120, "\r\n\r\n                ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.TreeListColumn>(121);
                    __builder3.AddComponentParameter(122, "Editable", 
#nullable restore
#line 74 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                      false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(123, "Title", "Status");
                    __builder3.AddComponentParameter(124, "Width", "300px");
                    __builder3.AddComponentParameter(125, "TextAlign", 
#nullable restore
#line 75 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                            (ColumnTextAlign?)ColumnTextAlign.Left

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(126, "Resizable", 
#nullable restore
#line 75 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                 true

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddAttribute(127, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
#nullable restore
#line 78 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                          // This template and the action template below dereference the cast
                          // result without a null check, so they require every row to be a
                          // VersionModel.
                          var item = context as VersionModel;

#line default
#line hidden
#nullable disable
#nullable restore
#line 79 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                           // The progress bar takes priority over the text states while a download
                           // is running. An entry that is neither downloading nor downloaded shows
                           // an empty Status cell.
                           if (item.ShowProgress)
                          {

#line default
#line hidden
#nullable disable
                        // The bar is drawn from ProgressValue on each render. DownloadVersion is
                        // given StateHasChanged, so every progress report redraws this cell.
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikProgressBar>(128);
                        __builder4.AddComponentParameter(129, "Class", "download-progress");
                        __builder4.AddComponentParameter(130, "Value", 
#nullable restore
#line 81 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                   item.ProgressValue

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseComponent();
#nullable restore
#line 82 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                       
                          }
                          else if (item.Downloaded && item.Active)
                          {

#line default
#line hidden
#nullable disable
                        // Downloaded together with Active marks the version the service currently
                        // runs.
                        __builder4.AddMarkupContent(131, "<div class=\"option\">Running</div>");
#nullable restore
#line 85 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                       
                          }
                          else if (item.Downloaded && !item.Active)
                          {

#line default
#line hidden
#nullable disable
                        // This is a version present on disk that is not currently active. It can
                        // be run or deleted.
                        __builder4.AddMarkupContent(132, "<div class=\"option\">Downloaded</div>");
#nullable restore
#line 88 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                          }

#line default
#line hidden
#nullable disable
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(133, "\r\n\r\n                ");
                    __builder3.OpenComponent<Telerik.Blazor.Components.TreeListColumn>(134);
                    __builder3.AddComponentParameter(135, "Editable", 
#nullable restore
#line 91 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                      false

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddComponentParameter(136, "Title", "");
                    __builder3.AddComponentParameter(137, "Resizable", 
#nullable restore
#line 91 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                      true

#line default
#line hidden
#nullable disable
                    );
                    __builder3.AddAttribute(138, "Template", (Microsoft.AspNetCore.Components.RenderFragment<System.Object>)((context) => (__builder4) => {
#nullable restore
#line 94 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                          // The lambdas below capture this row's model. Each button therefore acts
                          // on the row it was drawn in, not on whichever row rendered last.
                          var version = context as VersionModel;

#line default
#line hidden
#nullable disable
                        // Run passes only the version string. OnSetActiveVersion saves that string
                        // as the active version after confirming.
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikButton>(139);
                        // Run is only possible for a downloaded version that is not already
                        // active.
                        __builder4.AddComponentParameter(140, "Enabled", 
#nullable restore
#line 96 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                             version.Downloaded && !version.Active

#line default
#line hidden
#nullable disable
                        );
                        __builder4.AddComponentParameter(141, "Title", "Run Version");
                        __builder4.AddComponentParameter(142, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 97 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                () => OnSetActiveVersion(version.Version)

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddComponentParameter(143, "Icon", "far fa-play");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(144, "\r\n                        ");
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikButton>(145);
                        // Download and Delete are mutually exclusive: one shows when the version
                        // is absent, the other when it is present.
                        __builder4.AddComponentParameter(146, "Visible", 
#nullable restore
#line 99 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                              !version.Downloaded

#line default
#line hidden
#nullable disable
                        );
                        __builder4.AddComponentParameter(147, "Title", "Download Version");
                        // Download passes the whole model, not the string, because DownloadVersion
                        // updates that model's progress while the row shows it.
                        __builder4.AddComponentParameter(148, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 100 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                 () => OnDownloadVersion(version)

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddComponentParameter(149, "Icon", "far fa-download");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(150, "\r\n                        ");
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikButton>(151);
                        __builder4.AddComponentParameter(152, "Visible", 
#nullable restore
#line 102 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                              version.Downloaded

#line default
#line hidden
#nullable disable
                        );
                        // The active version stays visible with a disabled Delete button, which
                        // prevents removing the files the service is running from.
                        __builder4.AddComponentParameter(153, "Enabled", 
#nullable restore
#line 102 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                            !version.Active

#line default
#line hidden
#nullable disable
                        );
                        __builder4.AddComponentParameter(154, "Title", "Delete Downloaded Version");
                        __builder4.AddComponentParameter(155, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 103 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                 () => OnDeleteVersion(version.Version)

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddComponentParameter(156, "Icon", "far fa-trash-alt");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(157, "\r\n                        ");
                        __builder4.OpenComponent<Telerik.Blazor.Components.TelerikButton>(158);
                        __builder4.AddComponentParameter(159, "Visible", 
#nullable restore
#line 105 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                              version.IsOfficialBuild

#line default
#line hidden
#nullable disable
                        );
                        // Release Notes appears only for official builds. It is drawn as a
                        // link-style button and opens the downloads page in a new tab through the
                        // JavaScript runtime.
                        __builder4.AddComponentParameter(160, "FillMode", "link");
                        __builder4.AddComponentParameter(161, "Title", "Release Notes");
                        __builder4.AddComponentParameter(162, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => {
#nullable restore
#line 106 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
                                                                                                                          await JsRuntime.LaunchNewTab("https://docs.vendor.example/soltaro/docs/downloads");

#line default
#line hidden
#nullable disable
                        }
                        ));
                        __builder4.AddAttribute(163, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(164, "Release Notes...");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                // Every Open call above is matched by a Close in reverse order. Leaving one out
                // would nest the later frames inside the wrong element.
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
#nullable restore
#line 117 "D:\a\SoltaRo\SoltaRo\ElneNia.SoltaRo.WebApp\UI\Administration\Panes\SystemSettings\UpgradesView.razor"
       
    /// <summary>
    /// This is the backing field for ShowPreviewBuilds. Writing it directly would skip the
    /// StateHasChanged call in the setter.
    /// </summary>
    bool _showPreviewBuilds;
    /// <summary>
    /// LoadingVisible is a plain property with no change notification. The loader updates only when
    /// a render happens for another reason, such as a handler yielding or completing.
    /// </summary>
    public bool LoadingVisible { get; set; }
    /// <summary>
    /// The setter calls StateHasChanged so the filtered list and the toggle icon update at once.
    /// The initial assignment in OnInitializedAsync also goes through it.
    /// </summary>
    public bool ShowPreviewBuilds
    {
        get
        {
            return _showPreviewBuilds;
        }
        set
        {
            _showPreviewBuilds = value;
            // This runs on every assignment, including one that repeats the current value.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Without preview builds, the list shows official entries plus anything already downloaded.
    /// This keeps a downloaded or running preview visible and deletable. A null VersionData yields
    /// null rather than an empty list.
    /// </summary>
    public IEnumerable<VersionModel> VersionDataFiltered
    {
        get
        {
            if (!ShowPreviewBuilds)
            {
                // Hiding previews keeps an entry if either flag is true. For example, from an
                // official build A, a downloaded preview B and a preview C that is not downloaded,
                // A and B stay and C is dropped.
                return VersionData?.Where(x => x.IsOfficialBuild || x.Downloaded).ToList();
            }
            // With previews shown every entry is returned, copied into a new list, so the order
            // set by RefreshVersions, newest Posted first, is kept.
            return VersionData?.ToList();
        }
    }

    /// <summary>
    /// VersionData is null until the first RefreshVersions succeeds. Until then the filtered
    /// property returns null and the shared update overload throws when it reads it.
    /// </summary>
    public IEnumerable<VersionModel> VersionData { get; set; }

    /// <summary>
    /// This holds the hidden input component, captured after render.
    /// </summary>
    InputFile uploadPatchRef;

    /// <summary>
    /// Initialization only sets the default toggle. Loading the versions happens in
    /// OnParametersSetAsync, which runs after initialization.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Preview versions are shown by default when the pane opens.
        ShowPreviewBuilds = true;
        // The base initialization runs after the toggle is set, so any base logic sees previews
        // switched on.
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// This pane has no settings of its own to serialize, so saving from the host has nothing to
    /// persist here.
    /// </summary>
    protected override string SerializeCurrentSettings()
    {
        // An empty string tells the host there are no settings to compare or store for this pane.
        return string.Empty;
    }

    /// <summary>
    /// Version changes take effect through the action handlers as soon as they are confirmed, so
    /// the host's save has no work to do here.
    /// </summary>
    protected async override Task PerformSave()
    {

    }

    /// <summary>
    /// Nothing on this pane is validated, so this check never throws.
    /// </summary>
    protected override void CheckThrowValid()
    {

    }

    /// <summary>
    /// Menu handler for the official update. It confirms, then shows the loader for the whole
    /// download, switch and restart. Declining returns before anything changes. Any failure is
    /// shown to the user, and the loader is cleared in finally.
    /// </summary>
    public async Task DoUpdateLatestOfficial()
    {
        // The constant selects official builds in the shared overload. The preview handler differs
        // only in this value.
        const bool official = true;
        try
        {
            // GetConfirmDialog returns the open dialog. That lets this handler read the answer and
            // then close the dialog itself after a pause.
            var dialog = _notificationService.GetConfirmDialog("Update SoltaRo", "Are you sure you would like to update and restart the SoltaRo?");
            var confirm = await dialog.GetReturnValueAsync<bool>();
            await Task.Delay(1000);
            dialog.Close();

            // Declining returns before LoadingVisible is set. The finally block below still runs
            // and only writes false again.
            if (!confirm)
            {
                return;
            }

            // The loader is switched on only after the user confirms, so it covers the download,
            // refresh, save, backup and restart.
            LoadingVisible = true;
            // Errors from the shared overload land in the catch below. These include "No version
            // found.", an ArgumentNullException when VersionData is still null, and any download
            // or save failure.
            await DoUpdateLatestOfficial(official);
        }
        catch (Exception ex)
        {
            // The exception is shown to the user instead of propagating, so a failed update leaves
            // the pane usable.
            _notificationService.ShowError(ex);
        }
        finally
        {
            // RefreshVersions sets and clears the same flag partway through the update. This
            // finally gives the final value once the whole handler ends, whether it succeeded or
            // failed.
            LoadingVisible = false;
        }
    }

    /// <summary>
    /// Menu handler for the preview update. It differs from the official handler only in passing
    /// false, which makes the shared method pick the newest preview build.
    /// </summary>
    public async Task DoUpdateLatestPreview()
    {
        // False makes the shared overload choose among IsPreviewBuild entries instead of official
        // ones.
        const bool official = false;
        try
        {
            var dialog = _notificationService.GetConfirmDialog("Update SoltaRo", "Are you sure you would like to update and restart the SoltaRo?");
            var confirm = await dialog.GetReturnValueAsync<bool>();
            await Task.Delay(1000);
            dialog.Close();

            if (!confirm)
            {
                return;
            }

            // The loader runs from confirmation until the shared overload returns or throws.
            LoadingVisible = true;
            await DoUpdateLatestOfficial(official);
        }
        catch (Exception ex)
        {
            // A preview update that finds no preview build shows the same "No version found."
            // error as the official path.
            _notificationService.ShowError(ex);
        }
        finally
        {
            // This clears the loader even when the confirmation or the update threw.
            LoadingVisible = false;
        }
    }

    /// <summary>
    /// Picks the newest entry of the requested kind: with official true it takes the most recent
    /// IsOfficialBuild entry, otherwise the most recent IsPreviewBuild entry. Both the preview and
    /// the official menu items reach this method. The order of steps matters. The version is
    /// downloaded and the list refreshed first. Then the ActiveVersion setting is saved, the
    /// repository is backed up, and both hosts restart last, so a failed download or save throws
    /// before anything is switched or restarted.
    /// </summary>
    public async Task DoUpdateLatestOfficial(bool official)
    {
        //Get latest version
        var version = VersionData.OrderByDescending(x => x.Posted).FirstOrDefault(x => official ? x.IsOfficialBuild : x.IsPreviewBuild);
        // VersionData is ordered by Posted descending, so FirstOrDefault returns the latest match.
        // If nothing matches, it throws, and the caller shows the message through its catch.
        if (version == null) throw new Exception("No version found.");

        //Download
        await version.DownloadVersion(JsRuntime, _upgradeService, StateHasChanged);
        // Reloads the list so the Downloaded and Active flags reflect the completed download
        // before the active version is changed.
        await RefreshVersions();

        //Set
        _bootstrapperSettingsService.Settings.ActiveVersion = version.Version;
        // The active version must be persisted before the restart, because the restarted process
        // reads the saved setting. Without Save the restart would come back on the old version.
        _bootstrapperSettingsService.Settings.Save();

        //Backup
        repositoryBackupService.BackupRepository();

        //Restart
        OnPremWebAppStartup.Restart(_navigationManager, false, _auditService);
        // The web app restarts before the job host. Neither call is awaited, so anything placed
        // after them may not run.
        OnPremJobRigStartup.Restart();
    }
    /// <summary>
    /// Versions are reloaded every time parameters are set, not only on first load, so the list
    /// follows any change from the host pane.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Versions load before the base handler runs. Because this runs on every parameter set,
        // each parameter change from the host reloads the list from the service.
        await RefreshVersions();
        // The base call comes after the refresh, so anything it triggers sees the new VersionData.
        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// The audit service is used for this pane's audit entries and is also passed to the web app
    /// restart.
    /// </summary>
    [Inject] private IAuditService _auditService { get; set; }
    /// <summary>
    /// The navigation manager is used only as an argument to the web app restart.
    /// </summary>
    [Inject] private NavigationManager _navigationManager { get; set; }
    /// <summary>
    /// The backup service is called before every restart that follows a version switch, so a backup
    /// exists before the new version starts.
    /// </summary>
    [Inject] private IRepositoryBackupService repositoryBackupService { get; set; }
    /// <summary>
    /// The JavaScript runtime is passed into the upgrade service calls and into DownloadVersion,
    /// and it opens the release notes tab.
    /// </summary>
    [Inject] private IJSRuntime JsRuntime { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    /// <summary>
    /// These settings hold ActiveVersion. Both switching paths write it and then call Save
    /// explicitly.
    /// </summary>
    [Inject] private IBootstrapperSettingsService _bootstrapperSettingsService { get; set; }
    /// <summary>
    /// The upgrade service lists, downloads, uploads and deletes versions. Every action on this
    /// pane that changes the version list goes through it.
    /// </summary>
    [Inject] private IUpgradeService _upgradeService { get; set; }

    /// <summary>
    /// Reloads every known version, newest first by Posted. LoadingVisible covers the call and is
    /// cleared in finally even when the service throws. On failure VersionData keeps its previous
    /// value and the error is shown instead of propagating.
    /// </summary>
    private async Task RefreshVersions()
    {
        // Every caller relies on this method never throwing. Errors are shown inside it, so
        // callers go on to later steps even when the refresh failed.
        try
        {
            // The flag is set before the await, so a render that happens while the service call is
            // pending shows the loader.
            LoadingVisible = true;
            // The list is ordered here, so every consumer, including the latest-version lookup,
            // sees entries newest first.
            VersionData = (await _upgradeService.GetAllVersions(JsRuntime)).OrderByDescending(x => x.Posted).ToList();
        }
        catch (Exception ex)
        {
            // A failed load leaves the old VersionData in place, so the grid keeps showing the
            // last good list.
            _notificationService.ShowError(ex);
        }
        finally
        {
            // This clears the loader on both outcomes.
            LoadingVisible = false;
        }
    }
    /// <summary>
    /// Downloads one version, with progress reported through StateHasChanged so the progress bar in
    /// the Status column redraws. The list is refreshed afterwards to pick up the Downloaded flag.
    /// </summary>
    private async Task OnDownloadVersion(VersionModel versionModel)
    {
        // There is no confirmation and no loader here. The row's progress bar shows the download
        // instead.
        try
        {
            //Download
            await versionModel.DownloadVersion(JsRuntime, _upgradeService, StateHasChanged);
            // The reload runs only after the download completes. A failed download skips it and
            // goes straight to the error.
            await RefreshVersions();
        }
        catch (Exception ex)
        {
            // Errors are reported, and the list keeps its state from before the attempt.
            _notificationService.ShowError(ex);
        }
    }
    /// <summary>
    /// Copies the picked patch file into memory in 10 KB chunks and hands it to the upgrade service
    /// under the file's own name. OpenReadStream rejects files larger than 200,000,000 bytes by
    /// throwing, and the catch below reports that like any other failure.
    /// </summary>
    private async Task UploadVersion(InputFileChangeEventArgs obj)
    {
        try
        {
            // The whole file is held in memory, so memory use grows with the file size, up to the
            // 200,000,000-byte cap set below.
            var ms = new MemoryStream();
            // The 200,000,000 byte cap is the largest patch this pane accepts. A 150 MB patch
            // reads in roughly 15,000 chunks of 10,240 bytes.
            await using (var readStream = obj.File.OpenReadStream(200000000, default))
            {
                int bytesRead;
                var totalRead = 0;
                // The buffer is 10,240 bytes, so each read copies at most that many bytes.
                var buffer = new byte[1024 * 10];
                // ReadAsync may return fewer bytes than the buffer holds, and it returns 0 only at
                // the end of the stream. For example, a 25,000-byte file reads 10,240, 10,240 and
                // 4,520 bytes, and then 0 ends the loop.
                while ((bytesRead = await readStream.ReadAsync(buffer, default)) != 0)
                {
                    // This running total counts every byte copied so far.
                    totalRead = totalRead + bytesRead;
                    // Only bytesRead bytes are written. A short final chunk therefore does not
                    // carry over leftover bytes from the previous read.
                    await ms.WriteAsync(buffer, 0, bytesRead);
                }
                // The stream is passed as it stands after writing, with the whole file copied into
                // it. The list is then reloaded so the uploaded version appears.
                _upgradeService.UploadVersion(ms, obj.File.Name);
                // The reload runs while the read stream is still open, inside its using block. The
                // list then includes the uploaded version.
                await RefreshVersions();
                // The success message names the uploaded file. It appears only after the hand-off
                // and the reload both return, and the reload reports its own errors.
                await _notificationService.ShowAlert("Upload Version", $"'{obj.File.Name}' uploaded successfully.");
            }
        }

        catch (Exception ex)
        {
            // Failures show as errors, including a file over the size cap and any error from the
            // service hand-off.
            _notificationService.ShowError(ex);
        }
    }
    /// <summary>
    /// Deletes a downloaded version after confirmation. The Delete button is disabled for the
    /// active version, so the running version cannot be removed from this pane.
    /// </summary>
    private async Task OnDeleteVersion(string version)
    {
        try
        {
            // ShowConfirm returns the answer directly. Unlike the GetConfirmDialog pattern, there
            // is no manual delay or close here.
            var confirm = await _notificationService.ShowConfirm("Delete Version", $"Are you sure you would like to delete the version '{version}'?");
            if (!confirm) return;
            // The active version never reaches this call from the pane, because its Delete button
            // is disabled.
            await _upgradeService.DeleteVersion(version);
            // The list reloads so the deleted version goes back to showing its Download button.
            await RefreshVersions();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }
    /// <summary>
    /// Switches the running version. It asks for confirmation, saves ActiveVersion, takes a
    /// PreUpgrade backup, and writes an audit entry within the version's object context. It then
    /// offers a restart. The new version only takes effect after a restart. If the second prompt is
    /// declined, the setting stays saved and the switch applies at the next restart.
    /// </summary>
    private async Task OnSetActiveVersion(string version)
    {
        try
        {
            // Nothing changes until the user confirms. Declining returns before the setting is
            // touched.
            var confirm = await _notificationService.ShowConfirm("Set Active Version", $"Are you sure you would like to switch to version '{version}'?");
            if (!confirm) return;
            // The new value is written first and persisted by the next call. A failure in Save
            // goes to the catch before any backup or restart happens.
            _bootstrapperSettingsService.Settings.ActiveVersion = version;
            _bootstrapperSettingsService.Settings.Save();

            //Trigger a backup
            repositoryBackupService.BackupRepository();

            // The audit context wraps both the log message and the restart, so the restart's own
            // audit entries are attributed to this version switch.
            using (_auditService.SetObjectContext(ObjectCategoryEnum.System, "SetActiveVersion", version))
            {
                // This is logged inside the audit context, so the entry is tied to the system
                // object and this version.
                _auditService.LogMessage($"SoltaRo version {version} set successfully.");

                // The second prompt asks only about the restart. The switch is already saved by
                // this point.
                var msgDialog = _notificationService.GetConfirmDialog("Set Active Version", "Restart required for changes to take effect. Would you like to restart now?");
                var restartConfirmed = await msgDialog.GetReturnValueAsync<bool>();
                // The short delay before closing lets the dialog finish returning its answer
                // before it is dismissed. The same pattern appears in every GetConfirmDialog use
                // here.
                await Task.Delay(1000);
                msgDialog.Close();

                // Declining only skips the restart. The version setting and backup done above are
                // not undone.
                if (!restartConfirmed) return;
                // The web app restarts first and then the job host. Neither call is awaited.
                OnPremWebAppStartup.Restart(_navigationManager, false, _auditService);
                OnPremJobRigStartup.Restart();
            }
        }
        catch (Exception ex)
        {
            // Errors from saving, backing up, auditing or the dialogs are all shown here. Steps
            // that finished before the error are not undone.
            _notificationService.ShowError(ex);
        }
    }
    /// <summary>
    /// Restarts both hosts without changing any settings, and only after the user confirms.
    /// </summary>
    private async Task RestartSoltaRo()
    {
        try
        {
            // Uses the same confirm, pause and close pattern as the update handlers.
            var dialog = _notificationService.GetConfirmDialog("Restart SoltaRo", "Are you sure you would like to restart the SoltaRo service?");
            var confirm = await dialog.GetReturnValueAsync<bool>();
            await Task.Delay(1000);
            dialog.Close();

            // Declining leaves both hosts running untouched.
            if (!confirm)
            {
                return;
            }

            // No settings or backup step come first, so the hosts restart on whatever version is
            // already saved.
            OnPremWebAppStartup.Restart(_navigationManager, false, _auditService);
            OnPremJobRigStartup.Restart();
        }
        catch (Exception ex)
        {
            // Any restart error is shown to the user instead of being thrown back to the toolbar.
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Adds CSS classes per row from the item's Type, Downloaded and Active values. For example, a
    /// downloaded running entry with Type "Official" gets "version-row version-type-official
    /// version-downloaded version-running". Any exception, such as a null Type, is swallowed so a
    /// bad row still renders with its default classes.
    /// </summary>
    private void OnRowRender(TreeListRowRenderEventArgs row)
    {
        try
        {
            // Rows whose item is not a VersionModel keep their default class.
            if (!(row.Item is VersionModel item)) return;

            // ToLower uses the current culture. A Type of "Preview" becomes the class
            // "version-type-preview".
            var typeClass = $"version-type-{item.Type.ToLower()}";
            // An empty string leaves only a space in the final class string. Both flags change the
            // classes on their own.
            var downloadedClass = item.Downloaded ? "version-downloaded" : "";
            var activeClass = item.Active ? "version-running" : "";
            // The existing class is kept and extended, so classes assigned by the tree list are
            // preserved. Empty parts leave only extra spaces.
            row.Class = $"{row.Class} version-row {typeClass} {downloadedClass} {activeClass}";
        }
        catch (Exception)
        {
        }
    }
#line default
#line hidden
#nullable disable
    }
}
namespace __Blazor.ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.UpgradesView
{
    #line hidden
    /// <summary>
    /// These helpers let the tree list and the checkbox take their generic item type from the call
    /// site. Each value is paired with its own fixed sequence number so the renderer can match
    /// frames between renders.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Opens a TelerikTreeList of TItem and binds the positional arguments to named parameters
        /// in a fixed order. That order must match the caller's sequence numbers and values.
        /// </summary>
        public static void CreateTelerikTreeList_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Boolean __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.Object __arg2, int __seq3, global::System.Object __arg3, int __seq4, global::System.Action<Telerik.Blazor.Components.TreeListRowRenderEventArgs> __arg4, int __seq5, global::System.String __arg5, int __seq6, global::Microsoft.AspNetCore.Components.RenderFragment __arg6, int __seq7, global::Microsoft.AspNetCore.Components.RenderFragment __arg7)
        {
        // TItem comes from the call site, which passes VersionModel, so the grid is typed to the
        // version rows.
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikTreeList<TItem>>(seq);
        __builder.AddComponentParameter(__seq0, "Sortable", __arg0);
        __builder.AddComponentParameter(__seq1, "Pageable", __arg1);
        __builder.AddComponentParameter(__seq2, "ItemsKeyField", __arg2);
        __builder.AddComponentParameter(__seq3, "Data", __arg3);
        __builder.AddComponentParameter(__seq4, "OnRowRender", __arg4);
        __builder.AddComponentParameter(__seq5, "Class", __arg5);
        __builder.AddComponentParameter(__seq6, "TreeListToolBarTemplate", __arg6);
        __builder.AddComponentParameter(__seq7, "TreeListColumns", __arg7);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Builds a TelerikCheckBox for the TValue the caller supplies, here Boolean. The CSS class
        /// is added as a plain attribute, while Enabled and Value are component parameters.
        /// </summary>
        public static void CreateTelerikCheckBox_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, TValue __arg2)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikCheckBox<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Class", __arg0);
        __builder.AddComponentParameter(__seq1, "Enabled", __arg1);
        // TypeCheck requires the value to be TValue at compile time, so passing a value of another
        // type fails the build rather than failing at runtime.
        __builder.AddComponentParameter(__seq2, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TValue>(__arg2));
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591

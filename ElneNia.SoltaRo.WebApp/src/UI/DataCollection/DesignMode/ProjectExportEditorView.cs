/*
 * Renders and handles an editor for one automation task whose action is an export of
 * collection-project data. The editor covers the task name, the data model, an unapproved-data
 * filter, the task's triggers, and a plugin-supplied configuration panel for the chosen export
 * type. OnParametersSet must run before rendering, because it casts the task's action to
 * ExportAction, loads the project's data model info, and builds the dropdown lists and the
 * export-type-to-editor map that the render tree reads. The toolbar handlers run the export at
 * once through a manual trigger context, or hand deletion to the parent through a callback. The
 * trigger handlers add, edit and remove entries directly in AutomationTask.Triggers and then
 * re-render.
 */
#pragma warning disable 1591

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.Logging;
    using MudBlazor;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
    using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
    using ElneNia.SoltaRo.Web.Common.UI.Notification;
    using ElneNia.SoltaRo.WebApp.Services.Editing;

    public partial class ProjectExportEditorView : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole UI from the component's current state on every render. The integer
        /// given with each frame is a Blazor sequence number, which the diffing uses to match
        /// frames between renders, so each number stays tied to its place in the tree, not to a
        /// data item. Every value shown comes straight from AutomationTask, ExportAction,
        /// DataModelInfo and the lists prepared in OnParametersSet.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(2, "div");
                __builder2.AddAttribute(3, "class", "exports-container");
                __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikToolBar>(4);
                __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(6);
                    // The callback targets this component. Blazor therefore re-renders it when
                    // OnRunExport yields and again when it completes, which is how the
                    // LoadingVisible changes made in that handler reach the screen.
                    __builder3.AddComponentParameter(7, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                               OnRunExport
                    )));
                    __builder3.AddComponentParameter(8, "Title", "Run Export");
                    __builder3.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(10, "<i class=\"fa far fa-play\"></i> Run Export");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(11, "\r\n            ");
                    __builder3.OpenComponent<global::Telerik.Blazor.Components.ToolBarButton>(12);
                    __builder3.AddComponentParameter(13, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                    OnDeleteExport
                    )));
                    __builder3.AddComponentParameter(14, "Title", "Delete Export");
                    __builder3.AddAttribute(15, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(16, "<i class=\"fa far fa-trash\"></i> Delete Export");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\r\n        ");
                __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikLoaderContainer>(18);
                // The loader overlay is driven only by LoadingVisible, and only OnRunExport
                // changes that value, so the overlay appears just while a manual export runs.
                __builder2.AddComponentParameter(19, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
                                LoadingVisible
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(20, "\r\n\r\n        ");
                __builder2.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList>(21);
                __builder2.AddComponentParameter(22, "Width", "800px");
                __builder2.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(24);
                    __builder3.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(26);
                        __builder4.AddComponentParameter(27, "Title", "Name");
                        __builder4.AddAttribute(28, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(29);
                            // This is a two-way binding on AutomationTask.Name. Value pushes the
                            // current name into the textbox, ValueChanged writes each edit back
                            // into the task object itself, and ValueExpression identifies the
                            // bound field for the input component.
                            __builder5.AddComponentParameter(30, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
                                                                      AutomationTask.Name
                            ));
                            __builder5.AddComponentParameter(31, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => AutomationTask.Name = __value, AutomationTask.Name))));
                            __builder5.AddComponentParameter(32, "ValueExpression", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => AutomationTask.Name));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                         // When DataModelInfo reports it is not valid, the row shows a fixed error
                         // text in place of the dropdown. ExportAction.DataModelName can then no
                         // longer be changed from this view.
                         if (!DataModelInfo.IsValid)
                        {
                            __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(33);
                            __builder4.AddComponentParameter(34, "Title", "Data Model");
                            __builder4.AddAttribute(35, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.AddMarkupContent(36, "\r\n                        Error loading Data Model information.\r\n                    ");
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        else
                        {
                            __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(37);
                            __builder4.AddComponentParameter(38, "Title", "Data Model");
                            __builder4.AddAttribute(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                // DataModelNames holds entries whose Id and Name are both the
                                // model name. Picking an entry therefore stores the plain name in
                                // ExportAction.DataModelName; for example, choosing "Orders"
                                // stores "Orders".
                                __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikDropDownList<SelectViewModel, string>>(40);
                                __builder5.AddComponentParameter(41, "Data", DataModelNames);
                                __builder5.AddComponentParameter(42, "TextField", "Name");
                                __builder5.AddComponentParameter(43, "ValueField", "Id");
                                __builder5.AddComponentParameter(44, "Width", "300px");
                                __builder5.AddComponentParameter(45, "Value", ExportAction.DataModelName);
                                // Setting DataModelName to a non-empty value enables the Export
                                // Configuration category on the next render. It also changes the
                                // columns and fields handed to the export editor.
                                __builder5.AddComponentParameter(46, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ExportAction.DataModelName = __value, ExportAction.DataModelName)));
                                __builder5.AddComponentParameter(47, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => ExportAction.DataModelName));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(48);
                        __builder4.AddComponentParameter(49, "Title", "Data Filter");
                        __builder4.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.CheckboxWithLabel>(51);
                            // The checkbox writes straight into ExportAction.IncludeUnapprovedData
                            // through the same Value/ValueChanged pairing that the other inputs
                            // use.
                            __builder5.AddComponentParameter(52, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
                                                                     ExportAction.IncludeUnapprovedData
                            ));
                            __builder5.AddComponentParameter(53, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ExportAction.IncludeUnapprovedData = __value, ExportAction.IncludeUnapprovedData))));
                            __builder5.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(55, "Include unapproved data");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(56, "\r\n\r\n            ");
                    __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(57);
                    __builder3.AddComponentParameter(58, "Title", "Triggers");
                    // The category header carries a plus dropdown with four items. Each item calls
                    // one of the Add…Trigger methods, which appends a new trigger of that kind
                    // built from an empty save model.
                    __builder3.AddAttribute(59, "TitleContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::Telerik.Blazor.Components.TelerikDropDownButton>(60);
                        __builder4.AddAttribute(61, "DropDownButtonSettings", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.DropDownButtonPopupSettings>(62);
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.AddAttribute(63, "DropDownButtonContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(64, "<i class=\"fa far fa-plus\"></i>");
                        }
                        ));
                        __builder4.AddAttribute(65, "DropDownButtonItems", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.DropDownButtonItem>(66);
                            __builder5.AddComponentParameter(67, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                      AddScheduleTrigger
                            )));
                            __builder5.AddAttribute(68, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(69, "Schedule Trigger");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(70, "\r\n                            ");
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.DropDownButtonItem>(71);
                            __builder5.AddComponentParameter(72, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                      AddWebhookTrigger
                            )));
                            __builder5.AddAttribute(73, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(74, "Webhook Trigger");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(75, "\r\n                            ");
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.DropDownButtonItem>(76);
                            __builder5.AddComponentParameter(77, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                      AddFormStatusTrigger
                            )));
                            __builder5.AddAttribute(78, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(79, "Form Status Change Trigger");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(122, "\r\n                            ");
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.DropDownButtonItem>(123);
                            __builder5.AddComponentParameter(124, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                      AddProjectStatusTrigger
                            )));
                            __builder5.AddAttribute(125, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(126, "Project Status Change Trigger");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.AddAttribute(80, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                         // One Row is rendered per trigger, in collection order. Each iteration
                         // gets its own triggerModel variable, so the edit, delete and description
                         // lambdas in a row all act on that row's trigger and not on the last one
                         // in the loop.
                         foreach (var triggerModel in AutomationTask.Triggers)
                        {
                            __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(81);
                            __builder4.AddComponentParameter(82, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
                                     triggerModel.GetDisplayName()
                            ));
                            // CommandContent holds the pencil button, which opens the editor
                            // dialog, and the trash button, which asks for confirmation and then
                            // removes the trigger.
                            __builder4.AddAttribute(83, "CommandContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(84);
                                __builder5.AddComponentParameter(85, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await EditTrigger(triggerModel))));
                                __builder5.AddAttribute(86, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __builder6.AddMarkupContent(87, "<i class=\"fa far fa-pencil\"></i>");
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(88, "\r\n                                ");
                                __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(89);
                                __builder5.AddComponentParameter(90, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await RemoveTrigger(triggerModel))));
                                __builder5.AddAttribute(91, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __builder6.AddMarkupContent(92, "<i class=\"fa far fa-trash\"></i>");
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.AddAttribute(93, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(94);
                                // The description is shown as a link-styled button that opens the
                                // same editor dialog as the pencil icon.
                                __builder5.AddComponentParameter(95, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await EditTrigger(triggerModel))));
                                __builder5.AddComponentParameter(96, "FillMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("link"));
                                __builder5.AddAttribute(97, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __builder6.AddContent(98, 
                                                       triggerModel.GetDescription()
                                    );
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(99, "\r\n            ");
                    __builder3.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(100);
                    __builder3.AddComponentParameter(101, "Title", "Export Configuration");
                    // The whole export configuration stays disabled until a data model is chosen,
                    // because the export editor's column and field parameters are looked up by
                    // that model name.
                    __builder3.AddComponentParameter(102, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(
                                                                          string.IsNullOrEmpty(ExportAction.DataModelName)
                    ));
                    __builder3.AddAttribute(103, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(104);
                        __builder4.AddComponentParameter(105, "Title", "Export Type");
                        __builder4.AddAttribute(106, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            // ExportTypes comes from the plugin list. Each entry's Id is the
                            // plugin's ExportId and its Name is "Export to " plus the plugin's
                            // ExportName. A plugin with ExportId "csv" and ExportName "CSV" would
                            // show as "Export to CSV" and store "csv" in ExportAction.ExportType.
                            __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikDropDownList<SelectViewModel, string>>(107);
                            __builder5.AddComponentParameter(108, "Data", ExportTypes);
                            __builder5.AddComponentParameter(109, "Filterable", false);
                            __builder5.AddComponentParameter(110, "TextField", "Name");
                            __builder5.AddComponentParameter(111, "ValueField", "Id");
                            __builder5.AddComponentParameter(112, "Width", "300px");
                            __builder5.AddComponentParameter(113, "Value", ExportAction.ExportType);
                            __builder5.AddComponentParameter(114, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ExportAction.ExportType = __value, ExportAction.ExportType)));
                            __builder5.AddComponentParameter(115, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.String>>)(() => ExportAction.ExportType));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(116, "\r\n\r\n                ");
                        __builder4.OpenComponent<global::ElneNia.SoltaRo.Web.Common.UI.Error>(117);
                        __builder4.AddAttribute(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                         
                            // These locals are recomputed on every render of this fragment. An
                            // editor type is chosen only when both ExportType and DataModelName
                            // are non-null; otherwise exportEditor stays null and no editor is
                            // drawn.
                            Type exportEditor = null;
                            var parameters = new Dictionary<string, object>();

                            if(ExportAction.ExportType != null && ExportAction.DataModelName != null) {
                                // GetValueOrDefault returns null when the stored ExportType has no
                                // entry in _exportEditorMap. In that case the editor area is left
                                // empty instead of throwing.
                                exportEditor = _exportEditorMap.GetValueOrDefault(ExportAction.ExportType);
                                // These keys are passed by name to the dynamic editor, so they
                                // must match parameter names that the editor type declares. The
                                // columns and fields are fetched again on each render for the
                                // current project and data model.
                                parameters = new Dictionary<string, object> {
                                    { "StorageBag", ExportAction.ExportMetadata.GetStorageBag(ExportAction.ExportType) },
                                    { "DataModelColumns", _dataCollectionService.GetDataModelColumns(CollectionProject.Id, ExportAction.DataModelName) },
                                    { "DataModelFields", DataModelInfo.GetDataModelFields(ExportAction.DataModelName) },
                                };
                                
                            }
                        
                         // DynamicComponent creates an instance of the mapped editor type and
                         // assigns the dictionary entries as its parameters.
                         if(exportEditor != null) {
                            __builder5.OpenComponent<global::Microsoft.AspNetCore.Components.DynamicComponent>(119);
                            __builder5.AddComponentParameter(120, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(
                                               exportEditor
                            ));
                            __builder5.AddComponentParameter(121, "Parameters", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IDictionary<System.String, System.Object>>(
                                                                          parameters
                            ));
                            // The key is the export type. Switching to another type therefore
                            // discards the old editor instance and creates a new one, while a
                            // change of data model alone keeps the instance and only passes new
                            // parameters.
                            __builder5.SetKey(
                          ExportAction.ExportType
                            );
                            __builder5.CloseComponent();
                        }
                    }
                    ));
                    __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
       
    /// <summary>
    /// These services are injected by Blazor. _serviceProvider and logger are handed to the action
    /// when an export is run manually, and the notification service supplies every confirmation and
    /// error message in this view.
    /// </summary>
    [Inject] IDialogService _dialogService { get; set; }
    [Inject] IUserSession _userSession { get; set; }
    [Inject] ILogger logger { get; set; }
    [Inject] IServiceProvider _serviceProvider { get; set; }
    [Inject] IDataCollectionService _dataCollectionService { get; set; }
    [Inject] IUserNotifyService _notificationService { get; set; }

    /// <summary>
    /// This is used only in OnRunExport, to check for unsaved changes and to save them before the
    /// export runs.
    /// </summary>
    [Parameter]
    public JobEditItem JobEditItem { get; set; }

    [Parameter]
    public DataCollectionProjectModelRw CollectionProject { get; set; }

    /// <summary>
    /// The task is edited in place: the name binding, the trigger list handlers and the
    /// ExportAction bindings all change this object directly.
    /// </summary>
    [Parameter]
    public AutomationTaskModel AutomationTask { get; set; }

    /// <summary>
    /// Called after the user confirms deletion; the deletion itself is left to whatever the parent
    /// supplies here.
    /// </summary>
    [Parameter]
    public Func<Task> OnDeleteAutomationTask { get; set; }

    /// <summary>
    /// This is the same object as AutomationTask.ActionModel, seen as an ExportAction, so the
    /// bindings on it change the task's action directly.
    /// </summary>
    public ExportAction ExportAction { get; set; }
    public List<SelectViewModel> DataModelNames { get; set; }
    public List<SelectViewModel> ExportTypes { get; set; }
    public bool LoadingVisible { get; set; } = false;
    /// <summary>
    /// Maps each plugin's ExportId to the component type that edits its configuration. It is
    /// rebuilt on each parameter set and read during rendering to choose the DynamicComponent type.
    /// </summary>
    private Dictionary<string, Type> _exportEditorMap;
    public DataModelInfo DataModelInfo { get; set; }

    /// <summary>
    /// Runs whenever the parent supplies parameters, before the render. It refreshes the action,
    /// the data model info and both dropdown lists, so a different task or project passed in is
    /// picked up in full.
    /// </summary>
    protected override void OnParametersSet() {
        // The `as` cast yields null when ActionModel is not an ExportAction. The render tree reads
        // ExportAction's members without a check, so this view expects the task's action to be an
        // export.
        ExportAction = AutomationTask.ActionModel as ExportAction;
        DataModelInfo = _dataCollectionService.GetDataModelInfo(CollectionProject.Id);

        // Each data model name becomes both the value and the label of a dropdown entry.
        DataModelNames = DataModelInfo.GetDataModelNames().Select(x => new SelectViewModel(x, x)).ToList();

        var pluginExportInfos = ElneNia.SoltaRo.Plugin.Common.Application.PluginFactoryService.GetPluginExportInfos();
        // ToDictionary throws an ArgumentException if two plugins report the same ExportId, and
        // that exception would surface while parameters are being set.
        _exportEditorMap = pluginExportInfos.ToDictionary(x => x.ExportId, x => x.ExportEditorType);
        ExportTypes = pluginExportInfos.Select(x => new SelectViewModel(x.ExportId, "Export to " + x.ExportName)).ToList();

        base.OnParametersSet();
    }

    /// <summary>
    /// An Id/Name pair for the dropdowns. They refer to these properties by the strings "Id" and
    /// "Name", so renaming a property also needs the ValueField or TextField string changed.
    /// </summary>
    public class SelectViewModel {
        public SelectViewModel(string id, string name) {
            Name = name;
            Id = id;
        }
        public string Name { get; set; }
        public string Id { get; set; }
    }
    
    /// <summary>
    /// Runs the task's action at once. It asks for confirmation, saving first when there are
    /// unsaved edits, then shows the loader, builds a manual trigger context for this project, task
    /// and current user, and awaits the action. Any exception hides the loader and is reported
    /// through the notification service.
    /// </summary>
    async Task OnRunExport() {
        try {
            // Unsaved edits get a prompt that says they will be saved. Declining either prompt
            // returns before anything is saved or run.
            if (JobEditItem.IsDirty) {
                bool confirmed = await _notificationService.ShowConfirm("Run Export", "You have unsaved changes. Are you sure that you want to save changes and run the export '" + AutomationTask.Name + "'?");

                if (!confirmed) {
                    return;
                }

                JobEditItem.Save();
            } else {
                bool confirmed = await _notificationService.ShowConfirm("Run Export", "Are you sure that you want to run the export '" + AutomationTask.Name + "'?");

                if (!confirmed) {
                    return;
                }
            }

            // The loader is turned on only after the user has confirmed.
            this.LoadingVisible = true;

            // The state info records the project, the task and the user who ran the export. The
            // context wraps it together with the same project and task ids.
            var triggerStateInfo = new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger.ManualTriggerStateInfo(CollectionProject.Id, AutomationTask.Id, _userSession.UserId);
            var triggerContext = new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger.ManualTriggerContextInfo(triggerStateInfo, CollectionProject.Id, AutomationTask.Id);

            // The action runs with this component's service provider and logger, and the handler
            // waits for it to finish.
            await AutomationTask.ActionModel.ExecuteAction(triggerContext, _serviceProvider, logger);
            
            this.LoadingVisible = false;
        } catch (Exception e) {
            // The loader is also cleared when an exception occurs, so a failed export does not
            // leave the overlay showing.
            this.LoadingVisible = false;
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Deletes the export only after confirmation. Declining returns at once, and any exception
    /// from the parent's callback is shown as an error notification.
    /// </summary>
    async Task OnDeleteExport() {
        try {
            bool confirmed = await _notificationService.ShowConfirm("Delete Export", "Are you sure that you want to delete the export '" + AutomationTask.Name + "'?");

            if (!confirmed) {
                return;
            }

            await OnDeleteAutomationTask();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Appends a schedule trigger built from an empty save model to the task's trigger list, then
    /// re-renders so the new row appears at the end of the Triggers category.
    /// </summary>
    void AddScheduleTrigger() {
        try {
            AutomationTask.Triggers.Add(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTrigger(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTriggerSaveModel()));
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Same pattern as the schedule trigger, but for a webhook trigger.
    /// </summary>
    void AddWebhookTrigger() {
        try {
            AutomationTask.Triggers.Add(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger.WebHookTrigger(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger.WebHookTriggerSaveModel()));
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Same pattern, adding a form status trigger.
    /// </summary>
    void AddFormStatusTrigger() {
        try {
            AutomationTask.Triggers.Add(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger.FormStatusTrigger(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger.FormStatusTriggerSaveModel()));
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Same pattern, adding a project status trigger.
    /// </summary>
    void AddProjectStatusTrigger() {
        try {
            AutomationTask.Triggers.Add(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger.ProjectStatusTrigger(new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger.ProjectStatusTriggerSaveModel()));
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Opens the editor dialog that matches the trigger's concrete type, testing the types in turn
    /// and taking the first match. Awaiting the dialog's Result makes the method wait until the
    /// dialog closes. A trigger of any other type opens no dialog and only causes a re-render.
    /// </summary>
    async Task EditTrigger(IDataCollectionTrigger triggerModel) {
        try {
            if(triggerModel is ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger.FormStatusTrigger formStatusTrigger) {

                // The dialog receives the trigger object itself along with the project, so the
                // editor works on the same instance that is held in AutomationTask.Triggers.
                await _dialogService.Show<TriggerViews.FormStatusTriggerEditorView>("Edit Form Status Trigger", new DialogParameters() {
                    { "CollectionProject", CollectionProject }, { "TriggerModel", formStatusTrigger }
                }, new DialogOptions() {
                    MaxWidth = MaxWidth.Large,
                    Position = DialogPosition.Center,
                    CloseOnEscapeKey = true
                }).Result;
            } else if(triggerModel is ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTrigger scheduleTrigger) {
                // The options are the same as for the form status dialog: large maximum width,
                // centred, and closable with Escape.
                await _dialogService.Show<TriggerViews.ScheduleTriggerEditorView>("Edit Scheduler Trigger", new DialogParameters() {
                    { "CollectionProject", CollectionProject }, { "TriggerModel", scheduleTrigger }
                }, new DialogOptions() {
                    MaxWidth = MaxWidth.Large,
                    Position = DialogPosition.Center,
                    CloseOnEscapeKey = true
                }).Result;
            } else if(triggerModel is ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger.WebHookTrigger webHookTrigger) {
                // The webhook editor is also given the trigger instance itself, with the same
                // options as the other dialogs.
                await _dialogService.Show<TriggerViews.WebHookTriggerEditorView>("Edit WebHook Trigger", new DialogParameters() {
                    { "CollectionProject", CollectionProject }, { "TriggerModel", webHookTrigger }
                }, new DialogOptions() {
                    MaxWidth = MaxWidth.Large,
                    Position = DialogPosition.Center,
                    CloseOnEscapeKey = true
                }).Result;
            } else if(triggerModel is ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ProjectStatusTrigger.ProjectStatusTrigger projectStatusTrigger) {
                // The editor takes the save model, which shares the trigger's status list.
                await _dialogService.Show<TriggerViews.ProjectStatusTriggerEditorView>("Edit Project Status Trigger", new DialogParameters() {
                    { "CollectionProject", CollectionProject }, { "TriggerModel", projectStatusTrigger.ToSaveModel() }
                }, new DialogOptions() {
                    MaxWidth = MaxWidth.Large,
                    Position = DialogPosition.Center,
                    CloseOnEscapeKey = true
                }).Result;
            }

            // Re-renders after the dialog closes so that the row's title and description show any
            // changes; this also runs when no trigger type matched.
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Removes a trigger after confirmation. The object passed in is the one captured by its row in
    /// the render loop, and declining leaves the collection untouched.
    /// </summary>
    async Task RemoveTrigger(IDataCollectionTrigger triggerModel) {
        try {
            bool confirmed = await _notificationService.ShowConfirm("Delete Trigger", "Are you sure that you want to delete this trigger?");

            if (!confirmed) {
                return;
            }

            // The trigger is removed from the task's collection in memory, and the following
            // re-render drops its row.
            AutomationTask.Triggers.Remove(triggerModel);
            StateHasChanged();
        } catch (Exception e) {
            _notificationService.ShowError(e);
        }
    }
    }
}
#pragma warning restore 1591

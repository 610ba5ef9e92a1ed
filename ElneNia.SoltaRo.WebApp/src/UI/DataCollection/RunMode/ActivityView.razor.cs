/*
 * Shows a data collection project's activity log as a sortable, filterable grid inside the Error
 * component, with a header that holds back and refresh actions. On initialization and on each
 * Refresh click, LoadActivity asks the repository service for the project's tasks by
 * CollectionProject.Id and stores them in ActivityList, which feeds the grid's Data.
 * IsLoadingPreview drives the loader overlay during that load. Each row's Details button passes
 * its row to ShowEntryDetails, which loads that entry's data objects, attaches them to the row
 * model and opens a MudBlazor dialog. CollectionProject must be set before initialization, because
 * both loading paths and the header title read it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode.Dialogs;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode
{
    public class ActivityView : ComponentBase
    {
        [Inject]
        private IDialogService _dialogService { get; set; }

        [Inject]
        private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// Both the back arrow and the Return to Dashboard button invoke this directly, so the
        /// parent must supply it.
        /// </summary>
        [Parameter]
        public Action CloseView { get; set; }

        /// <summary>
        /// Supplies the Id for both repository calls and the Name for the header, and it is read
        /// during initialization, so it must be non-null from the first parameter set.
        /// </summary>
        [Parameter]
        public DataCollectionProjectModelRw CollectionProject { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        /// <summary>
        /// Starts true so the loader overlay can show before the first load finishes; LoadActivity
        /// sets it to true again at the start of each reload and to false once ActivityList is
        /// assigned.
        /// </summary>
        public bool IsLoadingPreview { get; set; } = true;
        /// <summary>
        /// Null until the first load completes; a refresh replaces the reference with the newly
        /// fetched list rather than editing the old one.
        /// </summary>
        public List<DataCollectionActivityModel> ActivityList { get; set; }

        /// <summary>
        /// Each integer argument is a Blazor sequence number that the renderer uses to diff one
        /// render against the next, so every call site needs a fixed, unique number; new elements
        /// should get new numbers rather than shifting existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(2, "div");
                content.AddAttribute(3, "class", "datacollection-editor");

                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "data-collection-header");
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "browse-header");

                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "header-back");
                content.OpenElement(10, "i");
                content.AddAttribute(11, "class", "fa fas fa-arrow-left");
                // Uses the same handler as the Return to Dashboard button below; the title
                // attribute doubles as the hover tooltip.
                content.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseView.Invoke()));
                content.AddAttribute(13, "title", "Return to Dashboard");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(14, "\r\n                ");

                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "header-title");
                content.AddContent(17, CollectionProject.Name);
                content.CloseElement();
                content.AddMarkupContent(18, "\r\n\r\n                ");

                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "header-actions");

                content.OpenComponent<TelerikButton>(21);
                // Refresh calls LoadActivity directly, so the grid rebinds to a freshly fetched
                // list; because the callback is created with this as receiver, the component
                // re-renders after the handler completes.
                content.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadActivity));
                content.AddComponentParameter(23, "FillMode", "flat");
                content.AddComponentParameter(24, "Title", "Refresh");
                content.AddAttribute(25, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddMarkupContent(26, "<i class=\"fa far fa-sync\"></i>");
                }));
                content.CloseComponent();
                content.AddMarkupContent(27, "\r\n                    ");

                content.OpenComponent<TelerikButton>(28);
                content.AddComponentParameter(29, "Class", "header-button");
                content.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseView.Invoke()));
                content.AddComponentParameter(31, "Rounded", "full");
                content.AddComponentParameter(32, "FillMode", "outline");
                content.AddAttribute(33, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(34, "Return to Dashboard");
                }));
                content.CloseComponent();

                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(35, "\r\n\r\n        ");

                content.OpenElement(36, "div");
                content.AddAttribute(37, "class", "browser-items");

                content.OpenComponent<TelerikLoaderContainer>(38);
                // The overlay is visible while IsLoadingPreview is true and hides once the grid
                // data has been assigned.
                content.AddComponentParameter(39, "Visible", IsLoadingPreview);
                content.AddComponentParameter(40, "Text", "Please wait...");
                content.CloseComponent();
                content.AddMarkupContent(41, "\r\n\r\n            ");

                // Columns bind to DataCollectionActivityModel by property name through Field, so
                // these strings must match the model's property names exactly.
                content.OpenComponent<TelerikGrid<DataCollectionActivityModel>>(42);
                content.AddComponentParameter(43, "Sortable", true);
                content.AddComponentParameter(44, "FilterMode", GridFilterMode.FilterMenu);
                content.AddComponentParameter(45, "SortMode", Telerik.Blazor.SortMode.Single);
                content.AddComponentParameter(46, "Groupable", false);
                content.AddComponentParameter(47, "Resizable", true);
                content.AddComponentParameter(48, "Reorderable", true);
                content.AddComponentParameter(49, "Data", ActivityList);
                content.AddComponentParameter(50, "GridColumns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<GridColumn>(51);
                    columns.AddComponentParameter(52, "Field", "CreatedTime");
                    columns.AddComponentParameter(53, "Filterable", true);
                    // The timestamp column filters with a date picker that shows and parses month
                    // first, then day, then a four-digit year.
                    columns.AddComponentParameter(54, "FilterEditorType", (GridFilterEditorType?)GridFilterEditorType.DatePicker);
                    columns.AddComponentParameter(55, "FilterEditorFormat", "MM/dd/yyyy");
                    columns.AddComponentParameter(56, "Title", "Timestamp");
                    columns.CloseComponent();
                    columns.AddMarkupContent(57, "\r\n\r\n                    ");

                    columns.OpenComponent<GridColumn>(58);
                    columns.AddComponentParameter(59, "Field", "Category");
                    columns.AddComponentParameter(60, "Title", "Category");
                    // Checkbox-list filter menus let the user pick from the values present in the
                    // column, which suits the categorical Category, Status, Owner and FormName
                    // columns; Description keeps the default filter menu.
                    columns.AddComponentParameter(61, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                    columns.CloseComponent();
                    columns.AddMarkupContent(62, "\r\n                    ");

                    columns.OpenComponent<GridColumn>(63);
                    columns.AddComponentParameter(64, "Field", "Status");
                    columns.AddComponentParameter(65, "Title", "Status");
                    columns.AddComponentParameter(66, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                    columns.CloseComponent();
                    columns.AddMarkupContent(67, "\r\n                    ");

                    columns.OpenComponent<GridColumn>(68);
                    columns.AddComponentParameter(69, "Field", "ContactName");
                    // Shows the ContactName property under the heading Owner.
                    columns.AddComponentParameter(70, "Title", "Owner");
                    columns.AddComponentParameter(71, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                    columns.CloseComponent();
                    columns.AddMarkupContent(72, "\r\n                    ");

                    columns.OpenComponent<GridColumn>(73);
                    columns.AddComponentParameter(74, "Field", "InputFormName");
                    columns.AddComponentParameter(75, "Title", "FormName");
                    columns.AddComponentParameter(76, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                    columns.CloseComponent();
                    columns.AddMarkupContent(77, "\r\n                    ");

                    columns.OpenComponent<GridColumn>(78);
                    columns.AddComponentParameter(79, "Field", "Description");
                    columns.AddComponentParameter(80, "Title", "Description");
                    columns.CloseComponent();
                    columns.AddMarkupContent(81, "\r\n                    ");

                    columns.OpenComponent<GridCommandColumn>(82);
                    columns.AddComponentParameter(83, "Width", "180px");
                    // The command template receives the row as object, so it is cast back with as,
                    // which yields null if the grid held some other type.
                    columns.AddAttribute(84, "ChildContent", (RenderFragment<object>)(item => commands =>
                    {
                        commands.OpenElement(85, "div");
                        commands.AddAttribute(86, "class", "grid-commands");
                        commands.OpenComponent<GridCommandButton>(87);
                        commands.AddComponentParameter(88, "Class", "icon-button");
                        commands.AddComponentParameter(89, "Title", "Details");
                        // Each button captures its own row in the closure, so a click opens
                        // details for exactly that entry.
                        commands.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this,
                            () => ShowEntryDetails(item as DataCollectionActivityModel)));
                        commands.AddComponentParameter(91, "Icon", (object)"fa far fa-info-circle");
                        commands.CloseComponent();
                        commands.CloseElement();
                    }));
                    columns.CloseComponent();
                }));
                content.CloseComponent();

                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Fetches the activity list once when the component is first initialized; later reloads
        /// happen only through the Refresh button.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadActivity();
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Sets the loading flag, then fetches the project's tasks and clears the flag inside
        /// InvokeAsync, so the list assignment and the flag change run on the component's
        /// dispatcher. Exceptions from GetTasks are not caught here and pass to the caller.
        /// </summary>
        private async Task LoadActivity()
        {
            IsLoadingPreview = true;
            await InvokeAsync(() =>
            {
                ActivityList = _dataCollectionRepositoryService.GetTasks(CollectionProject.Id);
                IsLoadingPreview = false;
            });
        }

        /// <summary>
        /// Fetches the selected entry's stored data by project id and entry id and attaches it to
        /// the entry model itself, so the dialog reads it through its Entry parameter. It then
        /// opens ActivityDataDialog with a title built from the category; for example, the category
        /// Upload gives the title Upload Entry. The dialog is full width and closes on a backdrop
        /// click or Escape.
        /// </summary>
        private async Task ShowEntryDetails(DataCollectionActivityModel entry)
        {
            // Any failure while loading the data or opening the dialog is reported through the
            // notification service instead of breaking the page; the entry keeps any DataObjects
            // assigned before the failure.
            try
            {
                // Load the task data
                entry.DataObjects = _dataCollectionRepositoryService.GetTaskData(CollectionProject.Id, entry.Id);

                // show entry details
                await _dialogService.ShowAsync<ActivityDataDialog>($"{entry.Category} Entry",
                    new DialogParameters {{nameof(ActivityDataDialog.Entry), entry}},
                    new DialogOptions
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true
                    });
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }
    }
}

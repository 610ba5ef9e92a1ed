/*
 * A Blazor component that lets the user pick an Excel file as the source of a job's burst sets,
 * set a one-character value list delimiter, and preview the sets read from that file. On
 * initialization it takes the job's JobBurstExcelMetadata. Each time parameters are set it reloads
 * the job's burst parameter names, which decide the preview grid's columns. Picking a file in the
 * dialog stores a new descriptor on the metadata and then runs OnPreview, which reloads the sets
 * and checks the first one against the job's parameter names to show or hide a warning. The render
 * tree is built by hand with fixed sequence numbers.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components;

public class ExcelFileBurstSets : ComponentBase
{
    [Inject]
    private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

    [Inject]
    private IContactService _contactService { get; set; }

    [Parameter]
    public JobModelRw Job { get; set; }

    [Inject]
    private ISourceReportService _sourceReportService { get; set; }

    [Inject]
    private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

    [Inject]
    private MudBlazor.IDialogService _dialogService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    /// <summary>
    /// Loaded from the job in OnParametersSet. Each name becomes one preview column and is part of
    /// the reference list for the missing-field check.
    /// </summary>
    public List<string> BurstParameterNames { get; set; } = new List<string>();

    /// <summary>
    /// Assigned in OnInitializedAsync. Every handler, and the render tree, reads and writes the
    /// delimiter and file through this one instance.
    /// </summary>
    public JobBurstExcelMetadata JobBurstExcelMetadataInstance { get; set; }

    /// <summary>
    /// Used as both the tooltip and the visible text of the file row. It shows the repository
    /// display path when a file is set, otherwise a placeholder.
    /// </summary>
    public string ExcelFileSummary
    {
        get
        {
            if (JobBurstExcelMetadataInstance.ExcelFile != null)
                return JobBurstExcelMetadataInstance.ExcelFile.GetDisplayPath(_sourceReportRepositoryService);
            return "not specified...";
        }
    }

    /// <summary>
    /// Replaced as a whole by OnPreview and OnClearExcelFile. The row order here also supplies the
    /// numbers in the # column.
    /// </summary>
    public List<SaveBurstSetModel> PreviewBurstSets { get; set; } = new List<SaveBurstSetModel>();

    public IEnumerable<WorksheetModel> WorksheetList { get; set; } = new List<WorksheetModel>();

    /// <summary>
    /// Set only in OnPreview, and only when the preview returns at least one set. It controls the
    /// warning above the grid.
    /// </summary>
    public bool HasMissingFields { get; set; }

    protected override Task OnInitializedAsync()
    {
        // Read once per component instance; a later change to Job does not read the metadata
        // again.
        JobBurstExcelMetadataInstance = Job.GetMetadata<JobBurstExcelMetadata>();

        return base.OnInitializedAsync();
    }

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter update, so the grid columns follow the job's current burst
        // parameters.
        BurstParameterNames = Job.GetBurstParameterNames().ToList();

        base.OnParametersSet();
    }

    private async Task OnEditExcelFile()
    {
        try
        {
            // The dialog allows a single selection and shows only files of the Form source type.
            var dialogFactory = MudBlazor.DialogServiceExtensions.Show<SelectReportDialog>(_dialogService, "Select an Excel File", new MudBlazor.DialogParameters()
            {
                {nameof(SelectReportDialog.AllowMultiSelect), false },
                {nameof(SelectReportDialog.FileFilters), new List<ReportSourceFileType> { ReportSourceFileType.Form } },
            }, new MudBlazor.DialogOptions() { FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true });

            var dialogResult = await dialogFactory.Result;

            if (dialogResult.Canceled)
                return;

            // A result of some other type, or a completion without success, leaves the current
            // file unchanged.
            if (!(dialogResult.Data is SelectReportDialog.CompleteEventArgs completeArgs) || !completeArgs.Success)
                return;

            // Only the first selected file is used; with multi-select off, that is the file the
            // user picked.
            var selectedRow = completeArgs.ReportFiles.FirstOrDefault();

            if (selectedRow == null)
                return;

            // The descriptor is replaced before the preview runs, so OnPreview reads the newly
            // chosen file.
            JobBurstExcelMetadataInstance.ExcelFile = new SourceFileDescriptor(selectedRow);

            // OnPreview catches its own exceptions, so read errors are reported there and this
            // method still goes on to rerender.
            await OnPreview();

            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private string GetContactNameOrEmpty(string contactId)
    {
        try
        {
            // A null or empty id returns an empty string without calling the contact service.
            if (string.IsNullOrEmpty(contactId))
                return string.Empty;

            // When the service finds no contact, this returns null rather than an empty string.
            return _contactService.GetContact(contactId)?.Name;
        }
        catch
        {
            // Any lookup failure becomes an empty string, so one bad contact id does not stop the
            // grid cell from rendering.
            return string.Empty;
        }
    }

    private void OnClearExcelFile()
    {
        try
        {
            JobBurstExcelMetadataInstance.ExcelFile = null;

            PreviewBurstSets = new List<SaveBurstSetModel>();

            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public async Task OnPreview()
    {
        try
        {
            // The metadata reads the sets from the selected file using the report, contact and
            // plugin services.
            PreviewBurstSets =
                await JobBurstExcelMetadataInstance.GetBurstSets(_sourceReportService, _contactService, _pluginServiceProviderHost
                );

            var previewBurstSet = PreviewBurstSets.FirstOrDefault();

            if (previewBurstSet is not null)
            {
                // Example: the job has parameters Region and Year, and the first set has only
                // Region. Except then yields Year, so HasMissingFields becomes true. Only the
                // first set is checked, and names present in the file but not on the job are
                // ignored.
                var allPreviewBurstSetParameterNames = previewBurstSet.BurstParameters.Select(x => x.Name).ToList();
                var itemsMissingFromPreviewSet = BurstParameterNames.Except(allPreviewBurstSetParameterNames).ToList();
                HasMissingFields = itemsMissingFromPreviewSet.Any();
            }

            // Needed after the awaited load so the grid and the warning rerender with the new
            // data.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Blazor compares sequence numbers between renders. Each source position keeps its own fixed
    /// number, and numbers inside the loop are reused on every pass, which Blazor accepts.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "property-list");
        builder.AddMarkupContent(2, "<div class=\"category-row\">Settings</div>\r\n\r\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "option-container");

        // Excel file row
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "option-row");
        builder.AddMarkupContent(7, "<div class=\"option-label\">Excel File</div>\r\n            ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "value-container");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "value-content");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "value-text");
        builder.AddAttribute(14, "title", ExcelFileSummary);
        // Clicking the file text opens the same dialog as the Edit button.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEditExcelFile));
        builder.AddContent(16, ExcelFileSummary);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n                ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "value-commands");
        builder.OpenComponent<TelerikButton>(20);
        builder.AddComponentParameter(21, "Title", "Edit...");
        builder.AddComponentParameter(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEditExcelFile));
        builder.AddComponentParameter(23, "Icon", (object)"fa far fa-pencil");
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\r\n                    ");
        builder.OpenComponent<TelerikButton>(25);
        builder.AddComponentParameter(26, "Title", "Clear");
        builder.AddComponentParameter(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearExcelFile));
        builder.AddComponentParameter(28, "Icon", (object)"fa far fa-times");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n        ");

        // Value list delimiter row
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "option-row");
        builder.AddMarkupContent(32, "<div class=\"option-label\">Value List Delimiter</div>\r\n            ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "value-container");
        builder.OpenElement(35, "div");
        builder.OpenComponent<TelerikTextBox>(36);
        // MaxLength of 1 limits the delimiter to a single character.
        builder.AddComponentParameter(37, "MaxLength", (int?)1);
        builder.AddComponentParameter(38, "Width", "10");
        builder.AddComponentParameter(39, "Value", JobBurstExcelMetadataInstance.ValueDelimiter);
        // Each edit is written straight onto the metadata instance, with no separate save step in
        // this component.
        builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
        {
            JobBurstExcelMetadataInstance.ValueDelimiter = value;
        }));
        // Tells the Telerik text box which property its value is bound to.
        builder.AddComponentParameter(41, "ValueExpression", (Expression<Func<string>>)(() => JobBurstExcelMetadataInstance.ValueDelimiter));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n    ");
        builder.AddMarkupContent(43, "<div class=\"category-row\">Preview</div>\r\n    ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "option-row");
        // The hint points the user to row 1 of the sheet, because the check compares parameter
        // names with the names read from the file.
        if (HasMissingFields)
        {
            builder.AddMarkupContent(46, "<div class=\"preview-warning\"><i class=\"fa far fa-warning\"></i>Some parameters could not be found in the file. Make sure that row 1 in the Excel File match the parameter names.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n    ");

        // Preview of the burst sets
        builder.OpenComponent<TelerikTreeList<SaveBurstSetModel>>(48);
        builder.AddComponentParameter(49, "Resizable", true);
        builder.AddComponentParameter(50, "Pageable", false);
        builder.AddComponentParameter(51, "Data", (IEnumerable<SaveBurstSetModel>)PreviewBurstSets);
        builder.AddComponentParameter(52, "Class", "property-grid-with-header burst-tree-list");
        // An empty fragment, so the tree list renders no toolbar content.
        builder.AddComponentParameter(53, "TreeListToolBarTemplate", (RenderFragment)(toolBar => { }));
        builder.AddComponentParameter(54, "TreeListColumns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<TreeListColumn>(55);
            columns.AddComponentParameter(56, "Sortable", true);
            columns.AddComponentParameter(57, "Editable", false);
            columns.AddComponentParameter(58, "Title", "#");
            columns.AddComponentParameter(59, "Field", "EntryIndex");
            columns.AddComponentParameter(60, "Width", "50px");
            columns.AddComponentParameter(61, "TextAlign", (ColumnTextAlign?)ColumnTextAlign.Center);
            columns.AddComponentParameter(62, "Resizable", false);
            // The cell shows the row's position in PreviewBurstSets plus one, not the EntryIndex
            // field, which sorting still uses. For example, the third set shows 3.
            columns.AddAttribute(63, "Template", (RenderFragment<object>)(context => cell =>
            {
                cell.OpenElement(64, "div");
                cell.AddAttribute(65, "class", "option");
                cell.AddContent(66, PreviewBurstSets.IndexOf(context as SaveBurstSetModel) + 1);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            // Adds one column per job burst parameter. Each foreach pass gets its own variable, so
            // each column's template captures its own name.
            foreach (var burstParameterName in BurstParameterNames)
            {
                columns.OpenComponent<TreeListColumn>(67);
                columns.AddComponentParameter(68, "Sortable", true);
                columns.AddComponentParameter(69, "Editable", false);
                columns.AddComponentParameter(70, "Title", burstParameterName);
                columns.AddComponentParameter(71, "Width", "250px");
                columns.AddComponentParameter(72, "MaxResizableWidth", 400m);
                columns.AddAttribute(73, "Template", (RenderFragment<object>)(context => cell =>
                {
                    // Cell display is handed to BurstSetParameterReadOnlyViewModel, which gets the
                    // row's set and this column's parameter name.
                    cell.OpenComponent<BurstSetParameterReadOnlyViewModel>(74);
                    cell.AddComponentParameter(75, "BurstSet", context as SaveBurstSetModel);
                    cell.AddComponentParameter(76, "ParameterName", burstParameterName);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }

            columns.OpenComponent<TreeListColumn>(77);
            columns.AddComponentParameter(78, "Sortable", true);
            columns.AddComponentParameter(79, "Editable", false);
            columns.AddComponentParameter(80, "Title", "Contact (optional)");
            columns.AddComponentParameter(81, "Field", "ContactId");
            columns.AddComponentParameter(82, "Width", "250px");
            columns.AddComponentParameter(83, "MaxResizableWidth", 400m);
            columns.AddAttribute(84, "Template", (RenderFragment<object>)(context => cell =>
            {
                cell.OpenElement(85, "div");
                cell.AddAttribute(86, "class", "value-container");
                cell.OpenElement(87, "div");
                cell.AddAttribute(88, "class", "value-content");
                // The contact name is looked up on every render of the cell; sorting still uses
                // the raw ContactId field.
                cell.AddContent(89, GetContactNameOrEmpty((context as SaveBurstSetModel)?.ContactId));
                cell.CloseElement();
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

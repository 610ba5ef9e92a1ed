using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;

public class ContributionView : ComponentBase, IDisposable
{
    #region Parameters

    [Parameter]
    public Action CloseFormView { get; set; }

    [Parameter]
    public string ProjectId { get; set; }

    [Parameter]
    public string FormId { get; set; }

    [Parameter]
    public OwnerTypeEnum UserType { get; set; }

    [Parameter]
    public ContributionViewModeEnum ViewMode { get; set; }

    [Parameter]
    public ContributionViewOptions ViewOptions { get; set; }

    #endregion

    #region Public Properties

    public DataFrameItems DataFrameItems { get; set; }

    public bool RequireApprovals { get; set; }

    public InputForm InputForm { get; set; }

    public bool EditingPermitted { get; set; }

    public string LoadError { get; set; }

    public Exception LoadException { get; set; }

    public XlBook Book { get; set; }

    public bool IsLockedForEditing { get; set; }
    #endregion

    #region Private Properties

    [Inject]
    private ISettingsRepositoryService _settingsService { get; set; }

    [Inject]
    private IJSRuntime _jsRuntime { get; set; }

    [Inject]
    private IDialogService _dialogService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    [Inject]
    private ISideBarService _sideBarService { get; set; }

    [Inject]
    private IUserSession _userSession { get; set; }

    [Inject]
    private IContributionAuthenticationService _contributionAuthenticationService { get; set; }

    [Inject]
    private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }

    [Inject]
    private IDataCollectionService _dataCollectionService { get; set; }

    [Inject] 
    private IDataCollectionDatabaseServiceRw DataCollectionDatabaseServiceRw { get; set; }
    
    private InputFormLock _inputFormLock;

    private List<TupleValue> _changesSaved= new();

    private bool _inLoadForm;

    #endregion

    #region Functions

    #region Rendering

    /// <summary>
    /// The sequence numbers are fixed per call site, as Blazor diffing needs. They only have to
    /// stay unique and in order within this method, so any new element needs a number that has not
    /// been used.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "data-collection-browse");

            // Header
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "data-collection-header");
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "browse-header");

            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "header-back");
            content.OpenElement(10, "i");
            content.AddAttribute(11, "class", "fa fas fa-arrow-left");
            content.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseFormView.Invoke()));
            content.AddAttribute(13, "title", "Return to Form List");
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "header-title");
            content.AddContent(17, InputForm?.FormNameWithoutExtension);
            content.CloseElement();

            content.OpenElement(19, "div");
            content.AddAttribute(20, "class", "header-progress-text " + GetStatusCssClass());
            content.AddContent(21, InputForm?.GetStatusString());
            content.CloseElement();

            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "header-actions");
            content.OpenComponent<TelerikButton>(25);
            content.AddAttribute(26, "Class", "header-button");
            content.AddAttribute(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseFormView.Invoke()));
            content.AddAttribute(28, "Rounded", "full");
            content.AddAttribute(29, "FillMode", "outline");
            content.AddAttribute(30, "ChildContent", (RenderFragment)(buttonContent =>
            {
                buttonContent.AddMarkupContent(31, "Close & Return");
            }));
            content.CloseComponent();
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();

            // Body
            if (!string.IsNullOrEmpty(LoadError))
            {
                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "datacollection-book-container");
                content.OpenElement(34, "div");
                content.AddAttribute(35, "class", "datacollection-report-container");
                content.OpenElement(36, "pre");
                content.AddAttribute(37, "class", "error_report");
                content.AddContent(38, LoadError);
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            else if (Book is not null)
            {
                content.OpenElement(39, "div");
                content.AddAttribute(40, "class", "datacollection-webview-container");

                content.OpenComponent<BookView>(41);
                content.AddAttribute(42, "Book", Book);
                content.AddAttribute(43, "EditingPermitted", EditingPermitted);
                content.AddAttribute(44, "UserType", UserType);
                content.CloseComponent();

                content.OpenComponent<BookSidebar>(46);
                content.AddAttribute(47, "Book", Book);
                content.AddAttribute(48, "InputForm", InputForm);
                content.AddAttribute(49, "ProjectId", ProjectId);
                content.AddAttribute(50, "FormId", FormId);
                content.AddAttribute(51, "UserType", UserType);
                content.AddAttribute(52, "ViewOptions", ViewOptions);
                content.AddAttribute(53, "DataFrameItems", DataFrameItems);
                content.AddAttribute(54, "RequireApprovals", RequireApprovals);
                content.AddAttribute(55, "InputFormLocked", IsLockedForEditing);
                content.CloseComponent();

                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    #endregion

    #region Component Logic

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The subscription is made once per component instance and is removed in Dispose.
            // Without the removal, the service would keep a reference to this view and keep
            // reloading it after it has closed.
            _dataCollectionRepositoryService.OnFormChanged += OnFormChanged;

            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// The form is reloaded every time the parameters are set, including after the first
    /// initialisation. This means a change of ProjectId or FormId reopens the form and takes a new
    /// lock.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            await LoadForm();
            await base.OnParametersSetAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// This handler is raised by the repository service for any form, so it only reloads when the
    /// id matches this view's FormId.
    /// </summary>
    private void OnFormChanged(string formId)
    {
        try
        {
            // This event can be emitted from calls within LoadForm. When the form is loaded
            // this causes another OnFormChanged event to be emitted which re-calls LoadForm again
            // so calls to InvokeAsync eventually emit so many events several failed concurrent calls can occur.
            // When this happens an unhandled error is thrown within Server/Circuit.cs and the call to InvokeAsync 
            // fails with an ObjectDisposedException being thrown when this component is either disposed or in the 
            // process of being disposed and is no longer IsRendered
            if (_inLoadForm)
                return;

            // Events for other forms are ignored, so that one open view does not reload on every
            // form change in the project.
            if (formId != FormId)
                return;

            // When the call spans a task queue there is a small window of opportunity where
            // the component has been disposed and an ObjectDisposedException can be thrown
            _ = InvokeAsync(async () =>
            {
                await LoadForm();
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }


    protected Task LoadForm()
    {
        if (_inLoadForm)
            return Task.CompletedTask;

        // The flag is set before any repository call because those calls can raise OnFormChanged.
        // While it is true, both OnFormChanged and a nested LoadForm return early, which stops the
        // reload from triggering itself again.
        _inLoadForm = true;

        try
        {
            // Any lock held from an earlier load is released before anything else is reset, so
            // that reloading the same form (for example after OnFormChanged) does not keep a stale
            // lock while a new one is requested below.
            _inputFormLock?.SafeDispose();
            _inputFormLock = null;
            EditingPermitted = false;
            IsLockedForEditing = false;
            LoadError = null;
            DataFrameItems = new DataFrameItems();
            if (Book is not null)
            {
                Book.OnRecalculate -= OnRecalculate;
                Book.SafeDispose();
            }
            Book = null;
            InputForm = null;
            // The cast assumes that GetJob returns the read/write project model for this id. Any
            // other type throws and ends up in LoadError.
            DataCollectionProjectModelRw project = (DataCollectionProjectModelRw)DataCollectionDatabaseServiceRw.GetJob(ProjectId);

            // Get the project data from the local storage cache (if this is the contributor viewing their shared project)
            Project projectData = _dataCollectionRepositoryService.GetProject(ProjectId);

            // Get data/options
            RequireApprovals = project.Options.RequireApprovals;

            // Check access
            ContributionLicenseInfo license = _contributionAuthenticationService.GetContributionLicenseInfo();
            // The licence check runs before any form data is loaded, so a failed check leaves Book
            // null and shows only the error.
            license.CheckThrowAccess();

            if (projectData.ProjectStatus == ProjectStatusTypeEnum.Paused)
            {
                // A paused or stopped project returns before InputForm is loaded. In that case
                // RecordOpenFormEntry finds InputForm null and records no open entry.
                LoadError = project.Options.PausedMessage;
                return Task.CompletedTask;
            }

            if (projectData.ProjectStatus == ProjectStatusTypeEnum.Stopped)
            {
                LoadError = project.Options.StoppedMessage;
                return Task.CompletedTask;
            }

            // Get the project form
            InputForm = _dataCollectionRepositoryService.GetInputForm(ProjectId, FormId);

            // Get the form data frame to open in the webview
            DataFrameItems = InputForm.GetDataFrameItems(
                ViewOptions.FrameNumber,
                ViewOptions.ShowSystemRefreshFrames, 
                ViewOptions.GroupSystemRefreshFrames,
                includeWorkInProgress: false
            );

            // NOTE: Workbook contains system files used within Aspose. The caller MUST
            // dispose of the workbook AFTER the XlBook has been disposed. 
            using (StreamFactory fsFactory = new StreamFactory())
            {
                // Load the data frame excel file
                string fileId = DataFrameItems.SystemFrame.InputFileId;

                // The stream is created through fsFactory, which is disposed at the end of this
                // using block. The workbook must be fully loaded from it before then.
                Stream stream = _dataCollectionRepositoryService.GetInputFormFileStream(ProjectId, FormId, fileId, fsFactory);
                Aspose.Cells.Workbook workbook = AsposeUtils.LoadFromStream(stream);

                // Load the web view
                XlBook book = new(workbook, _settingsService);

                // Load the comments but UI history replace the comments
                book.LoadCommentHistory(DataFrameItems.HistoryFrames);

                // See if we are opening in editing mode, which can be any for the following conditions are true:
                //
                //     1. The WebView is in editing mode on the caller end (this ensures that the WebView is only opeend in different
                //        modes if desired), AND
                //     2. The logged in user type is a contributor AND the form belongs to the contributor. This ensures that a contributor
                //        can edit their form. IMPORTANT: user types do not exist on the excel model because the model can be shared between
                //        user types, therefore editing permissions must be based on user type AND ownership!, OR
                //     3. The logged in user type is an approver AND the form belongs to the approver. This ensures that an approver
                //        can edit a form to unlock it (for changes).               

                bool allowContributorEditing = ViewMode == ContributionViewModeEnum.AllowEditing && UserType == OwnerTypeEnum.Contributor && InputForm.BelongsToContributor;
                bool allowApproverEditing = ViewMode == ContributionViewModeEnum.AllowEditing && UserType == OwnerTypeEnum.Approver && InputForm.BelongsToApprover;

                // A lock is only requested when the view mode, user type and ownership all allow
                // editing. If LockForm returns null, someone else holds the form: the form is
                // shown read only and IsLockedForEditing is passed to the sidebar.
                if (allowContributorEditing || allowApproverEditing)
                {
                    // Lock the form down for editing
                    _inputFormLock = _dataCollectionService.LockForm(ProjectId, FormId, _userSession.ContributionContactId); 
                  
                    // If successful allow editing
                    if (_inputFormLock is not null)
                    {
                        EditingPermitted = true;
                        IsLockedForEditing = false;
                    }
                    else
                    {
                        EditingPermitted = false;
                        IsLockedForEditing = true;
                    }
                }

                //
                // Request/override modifications according to the following rules:
                //
                //     We if are in editing mode, AND we are loading the form for editing as a contributor or approver,
                //   
                //          Display the form data for editing in either case 
                //
                //     Otherwise!
                //
                //          Display the contributor's form data in readonly mode (regardless of user type)
                //
                //          If unsaved changes are considered to be loaded use the latest in-progress form data corresponding 
                //          to the user type viewing!
                //

                if (allowContributorEditing && EditingPermitted)
                {
                    // Display the latest form data for editing
                    book.LoadValueModifications(InputForm.CurrentFrame);
                    book.LoadCommentModifications(InputForm.CurrentFrame);
                }

                else if (allowApproverEditing && EditingPermitted)
                {
                    // NOTE: An approver can force load a contributor form (which is why the approver has edit mode enabled even as a readonly user) 
                    // BUT they can only edit their comments

                    // Display the latest form data for editing
                    book.LoadValueModifications(DataFrameItems.ContributorFrame);
                    book.LoadCommentModifications(InputForm.CurrentFrame);
                }
                else
                {
                    // Display the latest contributor form data
                    book.LoadValueModifications(DataFrameItems.ContributorFrame);

                    // If selected to show unsaved changes show the latest comment or value changes. Comments from either user type can be 
                    // loaded for 'readonly' viewing!
                    if (ViewOptions.ShowUnsavedChanges)
                    {
                        // If the current logged-in user was the last to enter their data into the form, then load the latest value modifications
                        // from their side if they exist
                        if (InputForm.BelongsToContributor)
                        {
                            book.LoadValueModifications(InputForm.CurrentFrame);
                            book.LoadCommentModifications(InputForm.CurrentFrame);
                        }
                        // If the current logged-in user was the last to enter their data into the form, then load the latest comment modifications
                        // from their side if they exist (an approver can never modify the contributor's data)
                        else if (InputForm.BelongsToApprover)
                        {
                            book.LoadCommentModifications(InputForm.CurrentFrame);  
                        }
                    }
                }

                // Save the book
                Book = book;

                //
                // Make sure we recalculate everything at least once before the user sees it (to ensure the latest data is reflected
                // for any value or formula changes)
                //

                // Recalculate (this MUST come after the value/comment modifications have been loaded!)
                Book.Recalculate();

                // Update the book after recalculation
                Book.OnRecalculate += OnRecalculate;
            }
        }
        catch (Exception ex)
        {
            // Any failure is turned into LoadError instead of being thrown. The body then renders
            // the error text in place of the book, and RecordOpenFormEntry marks the entry as
            // Error.
            LoadError = ex.Message;
            LoadException = ex;
        }
        finally
        {
            // The flag is cleared in finally so that one failed load cannot leave the view
            // ignoring every later form change. The open entry is recorded here as well, so that
            // an early return and an exception are both logged.
            _inLoadForm = false;

            // Log that we loaded
            RecordOpenFormEntry();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This runs after every recalculation while the form is open, and is how each edit is saved.
    /// Only the owner of the form with an editing lock records anything: contributors save values
    /// and comments, approvers save comments only.
    /// </summary>
    private void OnRecalculate()
    {
        try
        {
            // Only contributors can record contributor data and only approvers can record approver data
            if (EditingPermitted && UserType == OwnerTypeEnum.Contributor && InputForm.BelongsToContributor)
            {
                List<TupleValue> tupleValue = Book.GetCellModifications();
                List<TupleComment> tupleComments = Book.GetCellComments();
                _dataCollectionService.RecordContributorFormChanges(ProjectId, FormId, _userSession.ContributionContactId, tupleValue, tupleComments);
                // Only the contributor's value changes are collected, and only for the "Edit Form"
                // entry written on dispose. Because the same cells can be returned after each
                // recalculation, the list can contain repeats.
                _changesSaved.AddRange(tupleValue);
            }
            else if (EditingPermitted && UserType == OwnerTypeEnum.Approver && InputForm.BelongsToApprover)
            {
                List<TupleComment> tupleComments = Book.GetCellComments();
                _dataCollectionService.RecordApproverFormChanges(ProjectId, FormId, _userSession.ContributionContactId, tupleComments);
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Nothing is logged when InputForm is null, which is the case for paused or stopped projects
    /// and for failures before the form was fetched.
    /// </summary>
    private void RecordOpenFormEntry()
    {
        if (InputForm is null)  
            return;

        string description = $"The form '{InputForm.FormNameWithoutExtension}' was opened by the '{EnumUtils.GetDisplayName(UserType)}'.";
        DataCollectionActivityModel entry = new("Open Form", description)
        {
            InputFormId = InputForm.Id,
            InputFormName = InputForm.FormNameWithoutExtension,
            Status = string.IsNullOrEmpty(LoadError) ? DataCollectionActivityModelStatusEnum.Success
            : DataCollectionActivityModelStatusEnum.Error,
            ContributionContactId = _userSession.ContributionContactId,
            ContactName = _userSession.UserName
        };

        entry.AddObject("Form View", new { UserType, ViewMode, ViewOptions, DataFrameItems, EditingPermitted, IsLockedForEditing });

        if (!string.IsNullOrEmpty(LoadError))
            entry.AddObject("Error Details", new { LoadError, ErrorDetails = Utility.MakeErrorDetails(LoadException) });

        entry.AddObject("InputForm", new { InputForm });

        _dataCollectionService.RecordTask(ProjectId, entry);
    }

    /// <summary>
    /// This is only called from Dispose when at least one contributor value change was recorded.
    /// Approver comment edits alone never produce an "Edit Form" entry.
    /// </summary>
    private void RecordUpdateFormEntry()
    {
        if (InputForm is null)
            return;

        string description = $"The form '{InputForm.FormNameWithoutExtension}' was modified by the '{EnumUtils.GetDisplayName(UserType)}'.";
        DataCollectionActivityModel entry = new("Edit Form", description)
        {
            InputFormId = InputForm.Id,
            InputFormName = InputForm.FormNameWithoutExtension,
            Status = string.IsNullOrEmpty(LoadError) ? DataCollectionActivityModelStatusEnum.Success
            : DataCollectionActivityModelStatusEnum.Error,
            ContributionContactId = _userSession.ContributionContactId,
            ContactName = _userSession.UserName
        };

        entry.AddObject("Form View", new { UserType, ViewMode, ViewOptions, DataFrameItems, EditingPermitted, IsLockedForEditing });
        entry.AddObject("Modifications", _changesSaved);

        _dataCollectionService.RecordTask(ProjectId, entry);
    }

    /// <summary>
    /// The order matters. First the edit entry is logged, then the lock is released, then the view
    /// stops listening for form changes, and only then is the book disposed.
    /// </summary>
    public void Dispose()
    {
        // The edit entry is written before the lock is released, so it is recorded while this view
        // still owns the form.
        if (_changesSaved.Any())
            RecordUpdateFormEntry();

        // Unlock the workbook
        _inputFormLock?.SafeDispose();

        _dataCollectionRepositoryService.OnFormChanged -= OnFormChanged;

        //
        // Dispose of the Book and its local resources.
        //

        // NOTE: Asnwers in this forum suggest best practices for Aspose IDisposable, however they
        // cause the app to crash when Book is disposed under the following conditions:
        //
        //    1. Log out of the Contributor portal with an open form, OR
        //    2. Open one contributor form, then another, then go back to the project
        //
        // https://forum.aspose.com/t/aspose-cells-for-net-best-practices-when-using-idisposable-or-using/80503/5

        if (Book is not null)
        {
            // The handler is detached before disposal so that a recalculation during teardown does
            // not record changes from a book that is being disposed.
            Book.OnRecalculate -= OnRecalculate;
            Book.SafeDispose();
        }
    }

    #endregion

    /// <summary>
    /// The status checks run in priority order: approved first, then rejected, then submitted. A
    /// form matching several flags therefore shows the first one, and a null InputForm shows "in
    /// progress".
    /// </summary>
    private string GetStatusCssClass() 
    {
        if (InputForm?.IsApproved ?? false)
        {
            return "header-progress-approved";
        }
        else if (InputForm?.IsRejected ?? false)
        {
            return "header-progress-rejected";
        }
        else if (InputForm?.IsSubmitted ?? false)
        {
            return "header-progress-submitted";
        }

        //
        // Default (InputForm == null)
        //

        return "header-progress-inprogress";
    }

    #endregion
}

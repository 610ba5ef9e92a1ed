/*
 * Shows one campaign input form's progress as a workbook rebuilt for a chosen history frame.
 * LoadForm runs when parameters are set, when the side-bar view options change and when a frame is
 * picked. It reads the form's history frames and picks the selected one, defaulting to the newest.
 * It then opens the stored file named by that frame and layers comment history and value changes
 * onto it. The new XlBook replaces and disposes the previous one, and load failures are kept in
 * LoadError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode
{
    public partial class InputFormProgressView : IDisposable
    {
        #region Injected Services
        [Inject] private ISettingsRepositoryService _settingsService { get; set; } = null!;
        [Inject] private IDataCollectionDatabaseServiceRw  DataCollectionDatabaseServiceRw  { get; set; } = null!;
        [Inject] private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; } = null!;
        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
        #endregion
        
        
        #region Parameters
        [Parameter] public required Action CloseView { get; set; }
        [Parameter] public required string CampaignId { get; set; }
        [Parameter] public required string CampaignName { get; set; }
        [Parameter] public required Project CollectionRunProject { get; set; }
        [Parameter] public required InputForm InputForm { get; set; }
        #endregion

        #region Member Variables
        public ContributionViewOptions ViewOptions { get; set; } = new();

        public  List<DataFrame> AllHistoryFrames { get; set; } = null!;
        public List<DataFrame> SelectedHistoryFrames { get; set; } = null!;

        
        public XlBook? Book { get; set; }
        public string? LoadError { get; set; }
        #endregion

        #region Lifecycle Methods
        protected override async Task OnInitializedAsync()
        {
            // Dispose removes this handler again.
            this.ViewOptions.OnChanged += this.ViewOptionsOnOnChanged;
            await base.OnInitializedAsync();
        }

        protected override void OnParametersSet()
        {
            LoadForm();
            base.OnParametersSet();
        }
        #endregion

        #region Methods

        private void ViewOptionsOnOnChanged()
        {
            try
            {
                // The history follows the system-message options of the side bar, so it is read again.
                LoadForm();
                // This handler is a plain event rather than a Blazor event callback, so the
                // component is not re-rendered unless asked.
                StateHasChanged();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        private void OnSelectFrame(DataFrame dataFrame)
        {
            try
            {
                // Frames are identified by OriginalIndex, not by their position in the list;
                // LoadForm then rebuilds the book for that frame.
                ViewOptions.FrameNumber = dataFrame.OriginalIndex;
                LoadForm();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);   
            }
        }

        protected void LoadForm()
        {
            try
            {
                var form = InputForm;
                // A null frame number returns the whole history, which fills the frame list.
                var allHistoryFrameItems = form.GetDataFrameItems(null, ViewOptions.ShowSystemRefreshFrames, ViewOptions.GroupSystemRefreshFrames, true);
                AllHistoryFrames = allHistoryFrameItems.HistoryFrames.ToList();
                // This is set only while empty, so a chosen frame survives reloads. On an empty
                // history Last() throws and the message ends up in LoadError.
                ViewOptions.FrameNumber ??= AllHistoryFrames.Last().OriginalIndex;
                // The second call is narrowed to the selected frame: its SystemFrame names the
                // input file and its ContributorFrame holds the value changes.
                var selectedHistoryFrameItems =
                    InputForm.GetDataFrameItems(ViewOptions.FrameNumber, ViewOptions.ShowSystemRefreshFrames, ViewOptions.GroupSystemRefreshFrames, true);
                SelectedHistoryFrames = selectedHistoryFrameItems.HistoryFrames;
                // The factory is disposed when the try block ends, after the book has been loaded.
                using var xlFileStreamFactory = new StreamFactory(); 
                var inputfileId = selectedHistoryFrameItems.SystemFrame.InputFileId; 
                var t0ExcelFile = _dataCollectionRepositoryService.GetInputFormFileStream(CampaignId, InputForm.Id, inputfileId, xlFileStreamFactory);

                var book = AsposeUtils.LoadFromStream(t0ExcelFile, default, default);
                var loadBook = new XlBook(book, _settingsService);
                loadBook.LoadCommentHistory(SelectedHistoryFrames);
                loadBook.LoadValueModifications(selectedHistoryFrameItems.ContributorFrame);
                // The old book is disposed only once the new one is fully built, so a failure
                // above leaves the previous book in place.
                Book?.SafeDispose();
                Book = loadBook;
                Book.Recalculate();
            }
            catch (Exception e)
            {
                LoadError = e.Message;
            }
        }

        /// <summary>
        /// The order of checks sets precedence: a form that is both submitted and approved gets the
        /// approved class, and rejected wins over submitted.
        /// </summary>
        private string GetStatusCssClass()
        {
            if (InputForm.IsApproved)
            {
                return "header-progress-approved";
            }

            if (InputForm.IsRejected)
            {
                return "header-progress-rejected";
            }
            
            if (InputForm.IsSubmitted)
            {
                return "header-progress-submitted";
            }

            return "header-progress-inprogress";
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Book?.SafeDispose();
            // Clearing the reference stops later code from reaching a disposed book.
            Book = null;
            this.ViewOptions.OnChanged -= this.ViewOptionsOnOnChanged;
        }
        #endregion
    }
}

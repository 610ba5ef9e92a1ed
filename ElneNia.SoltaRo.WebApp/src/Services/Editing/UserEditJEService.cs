/*
 * Manages one user's open journal entries. The service registers with the global journal-edit
 * service when it is constructed and unregisters in Dispose. SetSession stores the cube and
 * session elements that Create, OpenJournal and Delete then use. Each open entry is a
 * JournalEditItem with its own editor from CreateEditor. The shared list is changed only under
 * _lock and is read through copies. Each method that changes the open set or the active entry ends
 * by calling InvokePropertiesUpdated, which recomputes AnyUnsavedChanges before raising the event.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    public partial class UserEditJEService : IUserEditJEService, IBaseUserEditJEService, IDisposable
    {
        /// <summary>
        /// Raised when session state changes, such as the unsaved-changes flag.
        /// </summary>
        public event Action OnPropertiesUpdated;

        /// <summary>
        /// The setter is public with no notification, so whoever changes this value has to raise
        /// OnPropertiesUpdated itself if listeners should refresh.
        /// </summary>
        public bool AnyUnsavedChanges { get; set; }

        /// <summary>
        /// Items are added and removed only under _lock. Code in this class reads the list through
        /// ThreadSafeCopyJournalList.
        /// </summary>
        public List<JournalEditItem> JournalEditItems { get; } = new();

        /// <summary>
        /// Holds a JournalEditItem.UniqueId, not an entry number. It is null when no entry is
        /// active.
        /// </summary>
        public string ActiveJournalUniqueId { get; set; }

        private readonly object _lock = new();
        private readonly IGlobalEditJEService _globalEditJEService;
        private readonly ISoltaRoDataService _soltaRoDataService;
        private readonly IUserNotifyService _notificationService;
        private readonly ILogger _logger;
        /// <summary>
        /// Set only by SetSession. _sessionElements starts as an empty list, so before SetSession
        /// is called, Delete sends an empty session dictionary.
        /// </summary>
        private string _cubeName;
        private List<SessionElement> _sessionElements = new();

        public UserEditJEService(IGlobalEditJEService globalEditJEService, ISoltaRoDataService soltaRoDataService,
            IUserNotifyService notificationService, ILogger<IUserEditJEService> logger = null)
        {
            _soltaRoDataService = soltaRoDataService;
            _notificationService = notificationService;
            _logger = logger.GetLoggerOrDefault();
            _globalEditJEService = globalEditJEService;
            _globalEditJEService.RegisterUserSession(this);
            _logger.LogConstruction(this);
        }

        public void SetSession(string cubeName, List<SessionElement> sessionElements)
        {
            _cubeName = cubeName;
            _sessionElements = sessionElements;
        }

        private void InvokePropertiesUpdated()
        {
            // Each IsDirty check serializes its entry, so this cost grows with the number and size
            // of the open entries.
            AnyUnsavedChanges = ThreadSafeCopyJournalList().Any(x => x.IsDirty);
            OnPropertiesUpdated?.Invoke();
        }

        /// <summary>
        /// An editor for the entry, on a cube view of its own, so that two open entries of one cube
        /// keep their own header selections.
        /// </summary>
        private async Task<JournalEntryEditViewModel> CreateEditor(string cubeName, JournalEntryDto entry)
        {
            // A new cube view is fetched for every editor, including the one rebuilt after each
            // save.
            var cube = new CubeViewModel(await _soltaRoDataService.GetSoltaRoCube(cubeName), _soltaRoDataService);
            // The members the editor lists are read here, off the renderer's thread.
            await Task.Run(() => cube.HeaderDimensions.Concat(cube.LineDimensions).ToList().ForEach(d => _ = d.Members));
            var roles = new ActiveUserRolesViewModel();
            var appRoles = await _soltaRoDataService.GetCubeAppRoles(cubeName);
            if (appRoles != null) roles.FromUserAppRoles(appRoles);
            // Only the prefix of the entry number is passed to the editor; the suffix is
            // discarded.
            GeneralUtilities.SplitEntryNumberPrefixAndSuffix(entry.Descriptor.EntryNumber, out var prefix, out _);
            // The entry's session is its own cube's, as its header holds it, whichever cube is chosen now.
            var session = cube.SessionDimensions.Select(d => new SessionElement { DimensionName = d.Name, HierarchyName = d.Name, ElementName = entry.HeaderSelections.GetValueOrDefault(d.Name) }).ToList();
            return new JournalEntryEditViewModel(cube, entry, prefix, session, _soltaRoDataService.GetActiveUserId(), roles);
        }

        private async Task<JournalEditItem> AddEditItem(string cubeName, JournalEntryDto entry)
        {
            // The editor is built before the lock is taken, because an await cannot occur inside a
            // lock. The item joins the list only once its editor is ready.
            var journalEditItem = new JournalEditItem(cubeName, entry, await CreateEditor(cubeName, entry));
            lock (_lock)
                JournalEditItems.Add(journalEditItem);
            ActiveJournalUniqueId = journalEditItem.UniqueId;
            InvokePropertiesUpdated();
            return journalEditItem;
        }

        public async Task<string> Create()
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "cube", _cubeName } });

            var entry = await _soltaRoDataService.GetNewEntry(_cubeName, _sessionElements);
            var journalEditItem = await AddEditItem(_cubeName, entry);
            // The empty line is added after AddEditItem has already taken the item's baseline and
            // raised the update event.
            journalEditItem.Editor.AddEmptyLine();
            return journalEditItem.Id;
        }

        public async Task<JournalEditItem> OpenJournal(string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { nameof(id), id } });

            // An entry already open is only made active.
            var cubeName = _cubeName;
            // Entry numbers can repeat across cubes, so a match needs both the cube and the
            // number. The cube is copied into a local first, so a SetSession call during the await
            // below does not change which cube is opened.
            var journalEditItem = ThreadSafeCopyJournalList().FirstOrDefault(x => x.CubeName == cubeName && x.Id == id);
            if (journalEditItem != null)
            {
                ActiveJournalUniqueId = journalEditItem.UniqueId;
                InvokePropertiesUpdated();
                return journalEditItem;
            }

            var entry = await _soltaRoDataService.GetEntry(cubeName, id);
            // An invalid entry throws with its reason, and no item is added.
            if (entry.IsInvalid)
                throw new Exception($"The entry '{id}' could not be opened because it is invalid: {entry.IsInvalidReason}.");
            return await AddEditItem(cubeName, entry);
        }

        public void SaveJournal(JournalEditItem journalEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", journalEditItem.Id } });

            // Blocks until the asynchronous save finishes. If the save throws, the item keeps its
            // previous baseline and no update event is raised.
            AsyncHelper.RunSync(() => SaveEntry(journalEditItem, journalEditItem.ToEntry()));
            InvokePropertiesUpdated();
        }

        private async Task SaveEntry(JournalEditItem journalEditItem, JournalEntryDto entry)
        {
            var saved = await _soltaRoDataService.SaveEntry(journalEditItem.CubeName, entry);
            // Uses the entry returned by the save, not the one that was sent, together with a new
            // editor, so the saved state becomes the item's clean baseline.
            journalEditItem.ResetToEntry(saved, await CreateEditor(journalEditItem.CubeName, saved));
        }

        public async Task SaveJournalAs(JournalEditItem journalEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", journalEditItem.Id } });

            // Suggests the number of a new entry, created with this item's own cube and session
            // elements. A null or empty answer cancels the save.
            var number = await _notificationService.ShowPrompt("Save As", "Entry Number:",
                (await _soltaRoDataService.GetNewEntry(journalEditItem.CubeName, journalEditItem.Editor.JournalSessionElements)).Descriptor.EntryNumber);
            if (string.IsNullOrEmpty(number)) return;

            // The copy is a new entry: the editor then follows it, and the original stays as stored.
            var entry = journalEditItem.ToEntry();
            entry.Descriptor.EntryNumber = number;
            entry.Descriptor.Status = JournalEntryStatus.Unsaved;
            // These fields are changed on the merged copy, so they reach storage only through the
            // save below.
            entry.Descriptor.IntercoBatchId = null;
            await SaveEntry(journalEditItem, entry);
            InvokePropertiesUpdated();
        }

        public async Task<JournalEditItem> Reload()
        {
            // Reload acts only on the active item and returns null when no item is active.
            var journalEditItem = ThreadSafeCopyJournalList().FirstOrDefault(x => x.UniqueId == ActiveJournalUniqueId);
            if (journalEditItem == null) return null;

            _logger.LogCall(this, new Dictionary<string, string> { { "id", journalEditItem.Id } });

            // Unsaved changes are dropped without a prompt.
            CloseJournalInternal(journalEditItem);
            // The reloaded entry comes back as a new item with a new UniqueId, at the end of the
            // list, and becomes active. It uses the old item's cube, not the current _cubeName.
            return await AddEditItem(journalEditItem.CubeName, await _soltaRoDataService.GetEntry(journalEditItem.CubeName, journalEditItem.Id));
        }

        public async Task Delete(string name, string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", name } });

            var journalEditItem = ThreadSafeCopyJournalList().FirstOrDefault(x => x.CubeName == _cubeName && x.Id == id);
            if (journalEditItem != null)
                CloseJournalInternal(journalEditItem);

            // An entry that was never saved has nothing stored to delete.
            if (journalEditItem?.Entry.Descriptor.Status != JournalEntryStatus.Unsaved)
            {
                // Also reached when the entry is not open, because the null-conditional makes the
                // status check true. One Delete action is sent, so Single throws unless exactly
                // one result comes back.
                var result = (await _soltaRoDataService.UpdateEntries(_cubeName, new JournalEntriesUpdateRequestDto
                {
                    SessionElements = _sessionElements.ToDictionary(x => x.DimensionName, x => x.ElementName),
                    EntryActions = new() { [id] = JournalEntryAction.Delete }
                })).Single();
                // The item has already been closed by this point. The throw skips the update event
                // below.
                if (!result.UpdateResult)
                    throw new Exception(result.UpdateErrorMessage);
            }

            InvokePropertiesUpdated();
        }

        public async Task<bool> CloseJournalEditItem(JournalEditItem journalEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", journalEditItem.Id } });

            // The prompt appears only for a dirty item. Declining keeps the item open and returns
            // false.
            if (journalEditItem.IsDirty && !await _notificationService.ShowConfirm("Close",
                    $"The entry '{journalEditItem.Name}' has unsaved changes. Are you sure you want to close?"))
                return false;

            CloseJournalInternal(journalEditItem);
            InvokePropertiesUpdated();
            return true;
        }

        public async Task<bool> CloseAllExcept(JournalEditItem journalEditItem)
        {
            // If the given item is not open, nothing is removed from the copy and every item is
            // closed.
            var listCopy = ThreadSafeCopyJournalList();
            listCopy.Remove(journalEditItem);
            return await CloseItems(listCopy, false);
        }

        public Task<bool> CloseAll(bool skipWarning = false) => CloseItems(ThreadSafeCopyJournalList(), skipWarning);

        private async Task<bool> CloseItems(List<JournalEditItem> journalEditItems, bool skipWarning)
        {
            _logger.LogCall(this);

            // One prompt covers the whole batch. Declining closes none of the items, and
            // skipWarning closes them all without asking.
            if (!skipWarning && journalEditItems.Any(x => x.IsDirty) && !await _notificationService.ShowConfirm("Close",
                    "Some entries have unsaved changes. Are you sure you want to close?"))
                return false;

            journalEditItems.ForEach(CloseJournalInternal);
            InvokePropertiesUpdated();
            return true;
        }

        public async Task<bool> CloseJournal(string journalEditItem)
        {
            // Matches on the entry number alone, across all cubes, and takes the first match. It
            // returns false when nothing matches.
            var item = ThreadSafeCopyJournalList().FirstOrDefault(x => x.Id == journalEditItem);
            return item != null && await CloseJournalEditItem(item);
        }

        private void CloseJournalInternal(JournalEditItem journalEditItem)
        {
            lock (_lock)
            {
                // The item is disposed and removed under the same lock, so a concurrent copy sees
                // either the whole close or none of it.
                journalEditItem.Dispose();
                JournalEditItems.Remove(journalEditItem);
            }
            // The active entry falls back to the last item in the list, which is the most recently
            // added remaining item, or to null when the list is empty.
            if (ActiveJournalUniqueId == journalEditItem.UniqueId)
                ActiveJournalUniqueId = JournalEditItems.LastOrDefault()?.UniqueId;
        }

        public void SaveActiveEditor(bool saveAll)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { nameof(saveAll), saveAll.ToString() } });

            // With saveAll every open item is saved, otherwise only the active one. Items are
            // saved one at a time, so a failing save stops the remaining saves.
            var items = ThreadSafeCopyJournalList().Where(x => saveAll || x.UniqueId == ActiveJournalUniqueId).ToList();
            items.ForEach(SaveJournal);
        }

        public void SetActivePanel(string journalUniqueId)
        {
            // The id is not checked against the open items.
            ActiveJournalUniqueId = journalUniqueId;
            InvokePropertiesUpdated();
        }

        private List<JournalEditItem> ThreadSafeCopyJournalList()
        {
            // The copy is shallow: callers get a new list, but the items in it are shared with
            // this service.
            lock (_lock)
                return JournalEditItems.ToList();
        }

        public void Dispose()
        {
            _logger.LogDisposal(this);

            try
            {
                // A failure here is ignored so that the open items are still disposed below.
                _globalEditJEService.UnregisterUserSession(this);
            }
            catch (Exception)
            {
                //Ignore
            }

            // The items are disposed, but the list itself is not cleared.
            ThreadSafeCopyJournalList().ForEach(x => x.SafeDispose());
        }
    }
}

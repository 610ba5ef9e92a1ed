/*
 * Declares the per-user editing contract for journal edit items. It covers creating, opening,
 * saving, reloading, deleting and closing them. Implementers also expose an unsaved-changes flag
 * and raise OnPropertiesUpdated for listeners. Implementations must be disposable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public interface IBaseUserEditJEService : IDisposable
{
    public event Action OnPropertiesUpdated;

    public bool AnyUnsavedChanges { get; set; }

    public Task<string> Create();

    [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
    public Task<JournalEditItem> OpenJournal(string id);

    public void SaveJournal(JournalEditItem journalEditItem);

    public Task SaveJournalAs(JournalEditItem journalEditItem);

    public Task<JournalEditItem> Reload();

    public Task Delete(string name, string id);

    public Task<bool> CloseJournalEditItem(JournalEditItem journalEditItem);

    public Task<bool> CloseAllExcept(JournalEditItem journalEditItem);

    /// <summary>
    /// skipWarning defaults to false, so a caller must pass true explicitly to skip the warning.
    /// </summary>
    public Task<bool> CloseAll(bool skipWarning = false);

    public Task<bool> CloseJournal(string journalEditItem);

    public void SaveActiveEditor(bool saveAll);

    public void SetActivePanel(string journalUniqueId);
}

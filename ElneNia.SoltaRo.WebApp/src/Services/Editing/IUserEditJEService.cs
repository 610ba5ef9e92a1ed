using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

/// <summary>
/// One user's journal editing session: the journal entries open in tabs for the selected cube and
/// session members, and their create, open, save, reload, delete and close (UserEditJEService).
/// </summary>
public interface IUserEditJEService : IBaseUserEditJEService
{
    public List<JournalEditItem> JournalEditItems { get; }

    public string ActiveJournalUniqueId { get; }

    /// <summary>
    /// The cube and session members that Create, OpenJournal and Delete work on.
    /// </summary>
    public void SetSession(string cubeName, List<SessionElement> sessionElements);
}

/*
 * Membership lists for one workspace, with lookup and set methods for member and admin ids.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

public class WorkspaceSettings
{
    public List<string> Members { get; set; } = [];
    public List<string> Admins { get; set; } = [];
    public string Id { get; set; }
    public string Name { get; set; }

    public bool HasMember(string applicationUserId)
    {
        return Members.Contains(applicationUserId);
    }
    
    /// <summary>
    /// Removing first avoids a second copy: SetMember(u, true) twice leaves one u, SetMember(u,
    /// false) drops it, and re-adding moves u to the end.
    /// </summary>
    public void SetMember(string applicationUserId, bool value)
    {
        Members.Remove(applicationUserId);
        if (value)
        {
            Members.Add(applicationUserId);
        }
    }
    
    public bool HasAdmin(string applicationUserId)
    {
        return Admins.Contains(applicationUserId);
    }
    
    /// <summary>
    /// Same remove-then-add rule as SetMember, applied to the Admins list.
    /// </summary>
    public void SetAdmin(string applicationUserId, bool value)
    {
        Admins.Remove(applicationUserId);
        if (value)
        {
            Admins.Add(applicationUserId);
        }
    }
}

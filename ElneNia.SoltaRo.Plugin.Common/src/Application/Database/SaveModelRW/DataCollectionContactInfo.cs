/*
 * Data collection role flags and approver list for a contact, plus a validity check.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class DataCollectionContactInfo
{
    public bool IsApprover { get; set; } = false;
    public bool IsContributor { get; set; } = false;
    public List<string> Approvers { get; set; } = new List<string>();
    public string Email { get; set; }

    /// <summary>
    /// Valid only when Email has at least one non-whitespace character. Null, "" and "   " all
    /// fail, and the role flags play no part.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrWhiteSpace(Email);
    }
}

/*
 * Names one tuple member. IsValid starts false until CheckMetadataIsValid sets it.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportTupleMember
{
    public QuickReportTupleMember(string memberName, string displayName)
    {
        MemberName = memberName;
        DisplayName = displayName;
    }

    public string MemberName { get; set; }
    public string DisplayName { get; set; }

    public bool IsValid { get; set; }
}

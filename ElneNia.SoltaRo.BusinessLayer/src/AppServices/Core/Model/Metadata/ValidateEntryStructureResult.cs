/*
 * Two internal result holders: one collects a validity flag and error messages, starting valid
 * with an empty list; the other names one invalid member.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

internal class ValidateEntryStructureResult
{
  public bool IsValid { get; set; } = true;
  public List<string> ErrorMessages { get; set; } = new();
}

internal class InvalidSoltaRoEntryMemberValidationResult
{
  public InvalidSoltaRoEntryMemberValidationResult(string dimensionName, string hierarchyName, string memberName)
  {
    DimensionName = dimensionName;
    HierarchyName = hierarchyName;
    MemberName = memberName;
  }

  public string DimensionName { get; set; }
  public string HierarchyName { get; set; }
  public string MemberName { get; set; }

  /// <summary>
  /// For example, Account, Total and 4000 give "[Account].[Total].[4000]".
  /// </summary>
  public override string ToString()
  {
    return $"[{DimensionName}].[{HierarchyName}].[{MemberName}]";
  }
}

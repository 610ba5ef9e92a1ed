namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// Options that control how journal entries are prepared, for return, for unposting, and for
/// validating members against a subset.
/// </summary>
public class JournalEntryPrepareOptions
{
    public bool PrepareForReturn { get; set; }

    public bool PrepareForUnpost { get; set; }

    public bool ValidateMembersAgainstSubset { get; set; }

  /// <summary>
  ///   Setting this option to true will only include the Attributes for Validated members.
    ///   This impacts negatively on performance as the OLAP Server has to create a virtual view of the dimension to return
    ///   the attributes as the attributes. As such, this should only be set to true when Loading a suspense file with
    ///   automatic member validation enabled wherein the Attributes that are not in the original suspense file should be populated
    ///   when mapping the validated members to their attributes
  /// </summary>
    public bool IncludeAttributesInValidatedMembers { get; set; }
}

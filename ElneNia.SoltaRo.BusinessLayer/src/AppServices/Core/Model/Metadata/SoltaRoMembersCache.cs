/*
 * Gathers referenced dimension members per dimension and hierarchy and stores their validation
 * results. A name is first registered with a null value, meaning not yet validated.
 * GetAllMembersNeedingValidation turns each null entry into a query, and the DTO overload of
 * AddMember writes each result under its reference ID and under the validated member's name and
 * display name.
 */
using ElneNia.Toolkit.Utils;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.Utils.Static.General;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

public class SoltaRoMembersCache
{
  /// <summary>
  /// Joins dimension and hierarchy into one outer key, e.g. Account and Total give
  /// "Account:|:Total"; GetAllDimensionAndHierarchiesFromCacheKeys splits on it to recover the
  /// pair.
  /// </summary>
  private const string DimensionHierarchySeparator = ":|:";
  private readonly CaseAndSpaceInsensitiveComparer _comparer;
  /// <summary>
  /// Outer keys use _comparer, but each inner member dictionary is built with the default comparer,
  /// so member names must match exactly there. A null value marks a member still awaiting
  /// validation.
  /// </summary>
  private readonly Dictionary<string, Dictionary<string, SoltaRoCacheMember>> _membersInJournalsCache;

  public SoltaRoMembersCache()
  {
    _comparer = new CaseAndSpaceInsensitiveComparer();
    _membersInJournalsCache = new Dictionary<string, Dictionary<string, SoltaRoCacheMember>>(_comparer);
  }

  public void AddMember(string dimensionName,
                        string hierarchyName,
                        SoltaRoValidateMemberResultDto memberValidationResult)
  {
    var key = GetDimensionHierarchyKey(dimensionName, hierarchyName);
    var referenceId = memberValidationResult.OriginalReferenceId;
    var member = new SoltaRoCacheMember
                 {
                   MemberIsValid = memberValidationResult.IsValid,
                   Member = memberValidationResult.ValidatedMember
                 };

    // Ensures the outer entry exists before the indexer below reads it, which would otherwise
    // throw KeyNotFoundException; the assignment then replaces any null placeholder or earlier
    // result.
    AddMember(dimensionName, hierarchyName, referenceId);
    _membersInJournalsCache[key][referenceId] = member;

    // Cache the member's name and display name with the correlation ID
    if (!string.IsNullOrEmpty(value: member.Member?.Name))
    {
      // The same result object is stored under the name too, so a later lookup by name or display
      // name finds it validated rather than queuing it again.
      AddMember(dimensionName, hierarchyName, memberValidationResult.ValidatedMember.Name);
      _membersInJournalsCache[key][memberValidationResult.ValidatedMember.Name] = member;
    }

    if (!string.IsNullOrEmpty(value: member.Member?.DisplayName))
    {
      AddMember(dimensionName, hierarchyName, memberValidationResult.ValidatedMember.DisplayName);
      _membersInJournalsCache[key][memberValidationResult.ValidatedMember.DisplayName] = member;
    }
  }

  public void AddMember(string dimensionName, string hierarchyName, string memberNameOrDisplayName)
  {
    var key = GetDimensionHierarchyKey(dimensionName, hierarchyName);

    if (!_membersInJournalsCache.ContainsKey(key))
      _membersInJournalsCache.Add(key, new Dictionary<string, SoltaRoCacheMember>());

    // TryAdd leaves an existing entry untouched, so re-registering a name never discards a stored
    // result; a null name makes the dictionary throw.
    _membersInJournalsCache[key].TryAdd(memberNameOrDisplayName, null);
  }

  public List<SoltaRoValidateMemberQueryDto> GetAllMembersNeedingValidation()
  {
    var membersNeedingValidationCache = new List<SoltaRoValidateMemberQueryDto>();
    var dimensionHierarchiesCache = GetAllDimensionAndHierarchiesFromCacheKeys();

    foreach (var membersCacheHierarchy in _membersInJournalsCache)
    {
      // Every outer key was parsed just above, so this lookup cannot miss.
      var dimensionHierarchy = dimensionHierarchiesCache[membersCacheHierarchy.Key];
      var membersNeedingValidation =
        membersCacheHierarchy.Value
                             .Where(member => member.Value == null)
                             .Select(member => member.Key);

      // Build member validation DTOs for each member in this dimension-hierarchy combination and append to the output
      foreach (var memberName in membersNeedingValidation)
      {
        // The member name doubles as the reference ID, so a result that echoes it as
        // OriginalReferenceId replaces the same placeholder when passed back to AddMember.
        var memberValidationQuery = new SoltaRoValidateMemberQueryDto
                                    {
                                      DimensionName = dimensionHierarchy.Item1,
                                      SubsetName = null, // No subset given
                                      MemberName = memberName,
                                      ReferenceId = memberName
                                    };

        membersNeedingValidationCache.Add(memberValidationQuery);
      }
    }

    return membersNeedingValidationCache;
  }

  public List<SoltaRoCacheMember> GetAllMembersForDimension(string dimensionName, string hierarchyName)
  {
    var key = GetDimensionHierarchyKey(dimensionName, hierarchyName);

    // Values include null placeholders for unvalidated names, and one validated member can appear
    // once per key it was stored under, up to three times.
    return _membersInJournalsCache.ContainsKey(key)
             ? _membersInJournalsCache[key].Values.ToList()
             : new List<SoltaRoCacheMember>(0);
  }

  public SoltaRoCacheMember GetMemberForDimension(string dimensionName,
                                                      string hierarchyName,
                                                      string memberName)
  {
    var key = GetDimensionHierarchyKey(dimensionName, hierarchyName);

    // An unknown name is registered as a placeholder and null is returned, so this getter itself
    // queues the name for the next validation pass.
    if (!_membersInJournalsCache.ContainsKey(key) || !_membersInJournalsCache[key].ContainsKey(memberName))
      AddMember(dimensionName, hierarchyName, memberName);

    return _membersInJournalsCache[key][memberName];
  }

  private Dictionary<string, Tuple<string, string>> GetAllDimensionAndHierarchiesFromCacheKeys()
  {
    var keys = _membersInJournalsCache.Keys.ToList();
    var dimensionHierarchies =
      new Dictionary<string, Tuple<string, string>>(_comparer);

    foreach (var cachedKey in keys)
    {
      var split = cachedKey.Split(DimensionHierarchySeparator);
      dimensionHierarchies.TryAdd(cachedKey, new Tuple<string, string>(split[0], split[1]));
    }

    return dimensionHierarchies;
  }

  private string GetDimensionHierarchyKey(string dimensionName, string hierarchyName)
  {
    return $"{dimensionName}{DimensionHierarchySeparator}{hierarchyName}";
  }
}

public class SoltaRoCacheMember
{
    public string DimensionName { get; set; }

  public string HierarchyName { get; set; }

  public bool MemberIsValid { get; set; }

    public Framework.Data.Data.SoltaRoMemberDto Member { get; set; }
}

/*
 * Per-hierarchy store of members, attributes, subsets and the resolved member lists of subsets,
 * each keyed by name through CacheUtils.CacheKeyComparer. New items come from the template methods
 * and are stored with the matching AddOrUpdate call. List getters return only entries flagged
 * ExistsInOLAPServer, while single-item getters return any cached entry. A subset's member list
 * can be stored only after the subset itself is cached and marked as existing.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// A cached hierarchy: its members, member attributes, subsets (private and public kept apart) and
/// the member lists of the subsets that have been read.
/// </summary>
public class HierarchyCacheItem : BaseObjectCacheItem
{
    /// <summary>
    /// One lock for all five dictionaries; it guards writes and the single-item reads that take it.
    /// </summary>
    private readonly object _lock = new();
    private Dictionary<string, MemberCacheItem> _members = new(CacheUtils.CacheKeyComparer);
    private Dictionary<string, AttributeCacheItem> _memberAttributes = new(CacheUtils.CacheKeyComparer);
    private Dictionary<string, SubsetCacheItem> _subsets = new(CacheUtils.CacheKeyComparer);
    /// <summary>
    /// Keyed like _subsets, with the ^ prefix for private subsets, and holds the members in the
    /// order they were given.
    /// </summary>
    private Dictionary<string, List<MemberCacheItem>> _subsetMemberLists = new(CacheUtils.CacheKeyComparer);
    /// <summary>
    /// Built from the same list as _subsetMemberLists, so a raw-name check is a hash lookup rather
    /// than a list scan. The two are always written together under the lock.
    /// </summary>
    private Dictionary<string, HashSet<string>> _subsetMemberRawNames = new(CacheUtils.CacheKeyComparer);

    public bool IsMemberInCache(string memberName) =>
        !string.IsNullOrWhiteSpace(memberName) && _members.ContainsKey(memberName);

    public MemberCacheItem GetMember(string memberName)
    {
        if (string.IsNullOrWhiteSpace(memberName)) return null;
        lock (_lock) return _members.TryGetValue(memberName, out var member) ? member : null;
    }

    /// <summary>
    /// Returns a new item whose raw name equals its name. It is not stored until it is passed to
    /// AddOrUpdateMember.
    /// </summary>
    public MemberCacheItem GetNewMemberTemplate(string memberName) =>
        new() { Name = memberName, RawMemberName = memberName };

    public void AddOrUpdateMember(MemberCacheItem member)
    {
        if (member == null || string.IsNullOrWhiteSpace(member.Name)) return;
        // A later item with the same name, as judged by the cache comparer, replaces the earlier
        // one.
        lock (_lock) _members[member.Name] = member;
    }

    /// <summary>
    /// Only members that exist on the server are returned.
    /// </summary>
    public List<MemberCacheItem> GetMembers() => _members.Values.Where(m => m.ExistsInOLAPServer).ToList();

    public AttributeCacheItem GetMemberAttribute(string attributeName) =>
        !string.IsNullOrWhiteSpace(attributeName) && _memberAttributes.TryGetValue(attributeName, out var attribute) ? attribute : null;

    public AttributeCacheItem GetNewMemberAttributeTemplate(string attributeName) => new() { Name = attributeName };

    public void AddOrUpdateMemberAttribute(AttributeCacheItem attribute)
    {
        if (attribute == null || string.IsNullOrWhiteSpace(attribute.Name)) return;
        lock (_lock) _memberAttributes[attribute.Name] = attribute;
    }

    public List<AttributeCacheItem> GetMemberAttributes() => _memberAttributes.Values.Where(a => a.ExistsInOLAPServer).ToList();

    public bool IsSubsetInCache(string subsetName, bool isPrivate) =>
        !string.IsNullOrWhiteSpace(subsetName) && _subsets.ContainsKey(GetSubsetKey(subsetName, isPrivate));

    public SubsetCacheItem GetSubset(string subsetName, bool isPrivate)
    {
        if (string.IsNullOrWhiteSpace(subsetName)) return null;
        lock (_lock) return _subsets.TryGetValue(GetSubsetKey(subsetName, isPrivate), out var subset) ? subset : null;
    }

    public SubsetCacheItem GetNewSubsetTemplate(string subsetName, bool isPrivate) =>
        new() { Name = subsetName, IsPrivate = isPrivate };

    public void AddOrUpdateSubset(SubsetCacheItem subset)
    {
        if (subset == null || string.IsNullOrWhiteSpace(subset.Name)) return;
        lock (_lock) _subsets[GetSubsetKey(subset.Name, subset.IsPrivate)] = subset;
    }

    public List<SubsetCacheItem> GetSubsets() => _subsets.Values.Where(s => s.ExistsInOLAPServer).ToList();

    /// <summary>
    /// A member list counts as cached only while its subset is cached too.
    /// </summary>
    public bool IsSubsetInMemberCache(string subsetName, bool isPrivate) =>
        IsSubsetInCache(subsetName, isPrivate) && _subsetMemberLists.ContainsKey(GetSubsetKey(subsetName, isPrivate));

    /// <summary>
    /// The raw-name match uses the HashSet's default string comparer, not the cache key comparer,
    /// so it is case-sensitive and exact.
    /// </summary>
    public bool IsSubsetMemberInMemberCache(string subsetName, bool isPrivate, string memberRawName) =>
        IsSubsetInMemberCache(subsetName, isPrivate)
        && _subsetMemberRawNames.TryGetValue(GetSubsetKey(subsetName, isPrivate), out var rawNames)
        && rawNames.Contains(memberRawName);

    public List<MemberCacheItem> GetSubsetMemberListCache(string subsetName, bool isPrivate)
    {
        // Returns null whenever the subset itself is not cached, even if a list is stored under
        // its key.
        if (!IsSubsetInCache(subsetName, isPrivate)) return null;
        lock (_lock) return _subsetMemberLists.TryGetValue(GetSubsetKey(subsetName, isPrivate), out var members) ? members : null;
    }

    /// <summary>
    /// Members are kept only for a cached subset that exists on the server.
    /// </summary>
    public void AddOrUpdateSubsetMemberListCache(string subsetName, bool isPrivate, List<MemberCacheItem> members)
    {
        var subset = GetSubset(subsetName, isPrivate);
        // A null list is ignored rather than stored, so a cached list is never null. A subset that
        // is not marked as existing on the server never gets a list.
        if (subset == null || !subset.ExistsInOLAPServer || members == null) return;
        var key = GetSubsetKey(subsetName, isPrivate);
        lock (_lock)
        {
            _subsetMemberLists[key] = members;
            _subsetMemberRawNames[key] = members.Select(m => m.RawMemberName).ToHashSet();
        }
    }

    /// <summary>
    /// Gives private and public subsets with the same name distinct keys: a public "Top" is stored
    /// under "Top" and a private one under "^Top".
    /// </summary>
    private static string GetSubsetKey(string subsetName, bool isPrivate) => (isPrivate ? "^" : "") + subsetName;
}

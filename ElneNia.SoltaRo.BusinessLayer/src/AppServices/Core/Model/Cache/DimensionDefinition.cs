namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// This model represents a SoltaRo dimension's metadata.  It has a unique name and dimension names, along with
/// security details for its caller.  It also has a flag to indicate whether it exists in the underlying
/// OLAP server, which may not itself be relevant to the caller or SoltaRo metadata.
/// </summary>
public class DimensionDefinition
{
    /// <summary>
    /// The cached member attribute definitions for this dimension.
    /// </summary>
    private Dictionary<string, AttributeDefinition> CachedMemberAttributeDefinitions { get; set; }
    
    /// <summary>
    /// The cached subset definitions for this dimension.
    /// </summary>
    private Dictionary<string, SubsetDefinition> CachedSubsetDefinitions { get; set; }
    
    /// <summary>
    /// This is a cached list of members for each subset that has been requested for a given dimension.
    /// It is a key-value pair where the key is the name of the subset and the value is a list of
    /// <see cref="MemberCacheItem"/> instances that have been generated for that subset.
    /// </summary>
    private Dictionary<string, List<MemberCacheItem>> CachedSubsetMemberLists { get; set; }
    
    /// <summary>
    /// This is a cached list of members for each subset that has been requested for a given dimension.
    /// It is a private key-value pair where the key is the name of the subset and the value is a set of
    /// distinct, raw string names for that subset.
    /// </summary>
    private Dictionary<string, HashSet<string>> CachedSubsetMemberRawNames { get; set; }
    
    /// <summary>
    /// Initializes a new instance of a dimension definition.
    /// </summary>
    public DimensionDefinition()
    {
        // All four caches start empty. The subset member lists and raw name sets share keys with
        // the subset definitions, so they must be cleared together to stay consistent.
        this.CachedMemberAttributeDefinitions = [];
        this.CachedSubsetDefinitions = [];
        this.CachedSubsetMemberLists = [];
        this.CachedSubsetMemberRawNames = [];
    }
    
    /// <summary>
    /// The dimension's name.  Please note that the OLAP server and SoltaRo do not require dimension names
    /// to be unique.
    /// </summary>
    public string Name { get; set; }
    
    /// <summary>
    /// This flag indicates whether the calling user has read access to the underlying dimension.
    /// </summary>
    public bool CanRead { get; set; }
    
    /// <summary>
    /// This flag indicates whether the calling user has write access to the underlying dimension.
    /// </summary>
    public bool CanWrite { get; set; }
    
    /// <summary>
    /// This flag is initially true but can be falsified if metadata synchronization detects
    /// that the underlying OLAP server object no longer exists.
    /// </summary>
    public bool ExistsInOLAPServer { get; set; }
    
    /// <summary>
    /// This method returns whether a given member attribute definition name is in the dimension definition's cache.
    /// </summary>
    /// <param name="memberAttributeDefinition">The attribute name to check.</param>
    /// <returns>True if the attribute name exists in the dimension definition's cache.</returns>
    public bool IsMemberAttributeInCache(string memberAttributeDefinition)
    {
        // Lookups go through the normalized key, so "Cost Center" and "costcenter" find the same
        // definition.
        return
            this.CachedMemberAttributeDefinitions.ContainsKey(this.GetMemberAttributeKey(memberAttributeDefinition));    
    }

    /// <summary>
    /// This method returns a member attribute definition cache instance.
    /// </summary>
    /// <param name="memberAttributeDefinition">The attribute name to retrieve from the dimension definition's cache.</param>
    /// <returns>The member attribute definition that was passed, or null if it is not in the cache.</returns>
    public AttributeDefinition GetMemberAttributeDefinitionCache(string memberAttributeDefinition)
    {
        // A miss returns null rather than throwing, so callers must check the result before using
        // it.
        if (!this.IsMemberAttributeInCache(memberAttributeDefinition))
        {
            return null;
        }

        return this.CachedMemberAttributeDefinitions[this.GetMemberAttributeKey(memberAttributeDefinition)];
    }
    
    /// <summary>
    /// This method puts a member attribute definition cache item into the dimension definition's cache.
    /// </summary>
    /// <param name="memberAttributeDefinition">The member attribute definition to put in the dimension definition's cache.</param>
    public void PutMemberAttributeDefinitionCache(AttributeDefinition memberAttributeDefinition)
    {
        // Null definitions or blank names are ignored silently, because they could not produce a
        // usable cache key.
        if (memberAttributeDefinition == null || string.IsNullOrWhiteSpace(memberAttributeDefinition.Name))
        {
            return;
        }

        // Put is an upsert: a definition whose normalized name is already cached is replaced, so
        // the last write wins. Two names that differ only in spaces or case overwrite each other.
        if (!this.IsMemberAttributeInCache(memberAttributeDefinition.Name))
        {
            this.CachedMemberAttributeDefinitions.Add(
                this.GetMemberAttributeKey(memberAttributeDefinition.Name),
                memberAttributeDefinition);
        }
        else
        {
            this.CachedMemberAttributeDefinitions[this.GetMemberAttributeKey(memberAttributeDefinition.Name)] =
                memberAttributeDefinition;
        }
    }
    
    /// <summary>
    /// This method gets the member attribute names for the dimension definition's cache item.
    /// </summary>
    /// <returns>A list of member attribute names present in the cache.</returns>
    public List<string> GetMemberAttributeNames()
    {
        // Definitions flagged as no longer in the OLAP server stay cached but are left out here.
        // The lookup methods above still return them.
        return this.CachedMemberAttributeDefinitions
            .Where(cachedMemberAttributeDefinition => cachedMemberAttributeDefinition.Value.ExistsInOLAPServer)
            .Select(cachedMemberAttributeDefinition => cachedMemberAttributeDefinition.Value.Name).ToList();
    }
    
    /// <summary>
    /// This method gets the cached member attributes from the cache.
    /// </summary>
    /// <returns>A list of <see cref="AttributeDefinition"/> objects that are within the cache.</returns>
    public List<AttributeDefinition> GetMemberAttributes()
    {
        return this.CachedMemberAttributeDefinitions.Where(
            cachedMemberAttributeDefinition => cachedMemberAttributeDefinition.Value.ExistsInOLAPServer).Select(
            cachedMemberAttributeDefinition => cachedMemberAttributeDefinition.Value).ToList();
    }
    
    /// <summary>
    /// This method destroys the member attribute definition items currently cached.
    /// </summary>
    public void DestroyMemberAttributeCache()
    {
        // Replacing the dictionary rather than clearing it means any list previously returned by
        // the getters is unaffected, because those lists were copied out with ToList.
        this.CachedMemberAttributeDefinitions = [];
    }
    
    /// <summary>
    /// This method performs the normalization of member attribute names to cache keys.
    /// </summary>
    /// <param name="memberAttributeName">The member attribute string to normalize for use as a cache key.</param>
    /// <returns>A cache key for the underlying member attribute name.</returns>
    private string GetMemberAttributeKey(string memberAttributeName)
    {
        // Keys ignore spaces and letter case, using invariant casing so the result does not depend
        // on the server's culture. The stored definition keeps its original Name for display.
        return TM1.REST.Server.StringHelperFunctions.StripSpacesFromString(memberAttributeName)
            .ToUpperInvariant();
    }

    /// <summary>
    /// This method returns whether a given subset definition name is in the dimension definition's cache.
    /// </summary>
    /// <param name="subsetName">The subset name to check.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <returns>True if the subset name exists in the dimension definition's cache.</returns>
    public bool IsSubsetInCache(string subsetName, bool isPrivate)
    {
        // Private and public subsets with the same name are distinct entries, because the private
        // key carries a "^" prefix.
        return this.CachedSubsetDefinitions.ContainsKey(this.GetSubsetKey(subsetName, isPrivate));
    }

    /// <summary>
    /// This method returns a subset definition cache instance.
    /// </summary>
    /// <param name="subsetName">The subset name to retrieve from the dimension definition's cache.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <returns>The subset definition that was passed, or null if it is not in the cache.</returns>
    public SubsetDefinition GetSubsetDefinitionCache(string subsetName, bool isPrivate)
    {
        if (!this.IsSubsetInCache(subsetName, isPrivate))
        {
            return null;
        }

        return this.CachedSubsetDefinitions[this.GetSubsetKey(subsetName, isPrivate)];
    }
    
    /// <summary>
    /// This method puts a subset definition cache item into the dimension definition's cache.
    /// </summary>
    /// <param name="subsetDefinition">The subset definition to put in the dimension definition's cache.</param>
    public void PutSubsetDefinitionCache(SubsetDefinition subsetDefinition)
    {
        if (subsetDefinition == null || string.IsNullOrWhiteSpace(subsetDefinition.Name))
        {
            return;
        }

        if (!this.IsSubsetInCache(subsetDefinition.Name, subsetDefinition.IsPrivate))
        {
            this.CachedSubsetDefinitions.Add(
                this.GetSubsetKey(subsetDefinition.Name, subsetDefinition.IsPrivate),
                subsetDefinition);
        }
        else
        {
            this.CachedSubsetDefinitions[
                this.GetSubsetKey(subsetDefinition.Name, subsetDefinition.IsPrivate)] =
                subsetDefinition;
        }
    }
    
    /// <summary>
    /// This method gets the subset names for the dimension definition's cache item.
    /// </summary>
    /// <returns>A list of subset names present in the cache.</returns>
    public List<string> GetSubsetNames()
    {
        return this.CachedSubsetDefinitions.Where(
                cachedSubsetDefinition => cachedSubsetDefinition.Value.ExistsInOLAPServer)
            .Select(cachedSubsetDefinition => cachedSubsetDefinition.Value.Name).ToList();
    }

    /// <summary>
    /// This method gets the cached subsets from the cache.
    /// </summary>
    /// <returns>A list of <see cref="SubsetDefinition"/> objects that are within the cache.</returns>
    public List<SubsetDefinition> GetSubsets()
    {
        return this.CachedSubsetDefinitions.Where(
                cachedSubsetDefinition => cachedSubsetDefinition.Value.ExistsInOLAPServer)
            .Select(cachedSubsetDefinition => cachedSubsetDefinition.Value).ToList();
    }
    
    /// <summary>
    /// This method destroys the subset definition cache items currently cached.
    /// </summary>
    public void DestroySubsetCache()
    {
        // Member lists and raw name sets are keyed by subset, so they are dropped together with
        // the definitions. Otherwise a member cache could outlive its subset.
        this.CachedSubsetDefinitions = [];
        this.CachedSubsetMemberLists = [];
        this.CachedSubsetMemberRawNames = [];
    }
    
    /// <summary>
    /// This method performs the normalization of subset names as private or public to cache keys.
    /// </summary>
    /// <param name="subsetName">The subset string to normalize for use as a cache key.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <returns>A cache key for the underlying subset name.</returns>
    private string GetSubsetKey(string subsetName, bool isPrivate)
    {
        // Example: a private subset "My Accounts" becomes "^MYACCOUNTS", and a public one becomes
        // "MYACCOUNTS".
        return $"{(isPrivate ? "^" : "")}{TM1.REST.Server.StringHelperFunctions.StripSpacesFromString(subsetName).ToUpperInvariant()}";
    }
    
    /// <summary>
    /// This method returns whether a given subset definition name and subset is in the dimension definition's cache.
    /// </summary>
    /// <param name="subsetName">The subset name to check.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <returns>True if the subset name exists in the dimension definition's cache.</returns>
    public bool IsSubsetInMemberCache(string subsetName, bool isPrivate)
    {
        var subsetKey = this.GetSubsetKey(subsetName, isPrivate);
        // A member list counts as cached only while its subset definition is also cached, so a
        // member list whose definition has been removed is treated as absent.
        return this.CachedSubsetDefinitions.ContainsKey(subsetKey) && this.CachedSubsetMemberLists.ContainsKey(subsetKey);
    }
    
    /// <summary>
    /// This method Returns whether a member raw name for a subset is present in the member cache.
    /// </summary>
    /// <param name="subsetName">The subset string to check for the member raw name's presence.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <param name="memberRawName">The raw name to check for its presence in the subset's members.</param>
    /// <returns>True if the member raw name string exists in the dimension definition's cache subset member list.</returns>
    public bool IsSubsetMemberInMemberCache(string subsetName, bool isPrivate, string memberRawName)
    {
        if (this.IsSubsetInMemberCache(subsetName, isPrivate))
        {
            var subsetKey = this.GetSubsetKey(subsetName, isPrivate);
            // This is checked separately because the raw name set is a second dictionary that is
            // kept in step with the member list only through PutSubsetMemberListCache.
            if (this.CachedSubsetMemberRawNames.ContainsKey(subsetKey))
            {
                // The raw name comparison uses the HashSet's default comparer, so unlike subset
                // keys it respects case and spaces exactly.
                return CachedSubsetMemberRawNames[subsetKey].Contains(memberRawName);
            }
        }

        return false;
    }

    /// <summary>
    /// This method returns a subset member list cache instance.
    /// </summary>
    /// <param name="subsetName">The subset name to retrieve from the dimension definition's cache.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <returns>The subset member list that was passed, or null if it is not in the cache.</returns>
    public List<MemberCacheItem> GetSubsetMemberListCache(string subsetName, bool isPrivate)
    {
        if (!this.IsSubsetInMemberCache(subsetName, isPrivate))
        {
            return null;
        }

        return this.CachedSubsetMemberLists[this.GetSubsetKey(subsetName, isPrivate)];
    }
    
    /// <summary>
    /// This method puts a subset member cache list item into the dimension definition's cache.
    /// </summary>
    /// <param name="subsetName">The subset string for which members will be put into the dimension definition's cache.</param>
    /// <param name="isPrivate">Whether the subset is a private subset.</param>
    /// <param name="memberNames">The subset member list strings to put into the dimension definition's cache.</param>
    public void PutSubsetMemberListCache(string subsetName, bool isPrivate, List<MemberCacheItem> memberNames)
    {
        // The raw name set is built before the guard but only stored after it passes, so a
        // rejected call leaves the existing cache untouched.
        var subsetKey = this.GetSubsetKey(subsetName, isPrivate);
        var memberRawNames = new HashSet<string>();

        // Members are cached only for a subset whose definition is already cached and still exists
        // in the OLAP server. The definition must be put first, or this call does nothing.
        if (!this.IsSubsetInCache(subsetName, isPrivate) || memberNames == null ||
            !this.GetSubsetDefinitionCache(subsetName, isPrivate).ExistsInOLAPServer)
        {
            return;
        }
        
        // Duplicate raw names are collapsed in the set, but the stored list keeps every item in
        // its given order, duplicates included.
        foreach (var memberName in memberNames)
        {
            if (!memberRawNames.Contains(memberName.RawMemberName))
            {
                memberRawNames.Add(memberName.RawMemberName);
            }
        }

        if (this.CachedSubsetMemberLists.ContainsKey(subsetKey))
        {
            // The caller's list is stored without being copied, so later changes to that list show
            // up in the cache.
            this.CachedSubsetMemberLists[subsetKey] = memberNames;
            // Both branches store the raw name set under the same key as the list, which keeps
            // IsSubsetMemberInMemberCache in step with GetSubsetMemberListCache.
            if (this.CachedSubsetMemberRawNames.ContainsKey(subsetKey))
            {
                this.CachedSubsetMemberRawNames[subsetKey] = memberRawNames;
            }
            else
            {
                this.CachedSubsetMemberRawNames.Add(subsetKey, memberRawNames);
            }
        }
        else
        {
            // This is the first member list for the subset. The raw name set may still exist from
            // an earlier put, so it is overwritten rather than added.
            this.CachedSubsetMemberLists.Add(subsetKey, memberNames);
            
            if (this.CachedSubsetMemberRawNames.ContainsKey(subsetKey))
            {
                this.CachedSubsetMemberRawNames[subsetKey] = memberRawNames;
            }
            else
            {
                this.CachedSubsetMemberRawNames.Add(subsetKey, memberRawNames);
            }
        }
    }
}

using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// A cached dimension member: its name as looked up, its raw name on the server, type, level and
/// attribute values.
/// </summary>
public class MemberCacheItem : BaseObjectCacheItem
{
    private Dictionary<string, object> _attributeValues = new(CacheUtils.CacheKeyComparer);

    public string RawMemberName { get; set; }

    public CacheMemberType Type { get; set; }

    public int Level { get; set; }

    /// <summary>
    /// Adds the attribute values, replacing those already held under the same name.
    /// </summary>
    public void AddOrUpdate(Dictionary<string, object> attributeValues)
    {
        if (attributeValues == null) return;
        foreach (var attributeValue in attributeValues)
            _attributeValues[attributeValue.Key] = attributeValue.Value;
    }

    public Dictionary<string, object> GetAttributeValues()
    {
        return _attributeValues;
    }
}

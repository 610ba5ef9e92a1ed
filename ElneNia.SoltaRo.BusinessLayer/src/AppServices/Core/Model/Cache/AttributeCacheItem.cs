/*
 * Attribute cache entry: the shared base fields plus its attribute type.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

public class AttributeCacheItem : BaseObjectCacheItem
{
    public CacheAttributeType Type { get; set; }
}

/*
 * Exposes one shared comparer instance that the cache types use to match their keys.
 */
using ElneNia.Toolkit.Utils;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

public static class CacheUtils
{
    public static readonly CaseAndSpaceInsensitiveComparer CacheKeyComparer = new CaseAndSpaceInsensitiveComparer();
}

/*
 * Shared fields for cached objects: name, etag, presence on the OLAP server, and read and write
 * permission flags.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

public abstract class BaseObjectCacheItem
{
    public string Name { get; set; }

    public string Etag { get; set; }

    public bool ExistsInOLAPServer { get; set; }

    public bool CanRead { get; set; }

    public bool CanWrite { get; set; }
}

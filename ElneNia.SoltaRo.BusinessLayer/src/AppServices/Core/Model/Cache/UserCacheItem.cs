namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// A cached OLAP server user (client) with its display name and admin flags.
/// </summary>
public class UserCacheItem : BaseObjectCacheItem
{
    public string DisplayName { get; set; }

    public bool IsOLAPAdmin { get; set; }

    public bool IsOLAPDataAdmin { get; set; }

    public bool IsOLAPSecurityAdmin { get; set; }
}

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// A cached subset; a private and a public subset of the same name are separate items.
/// </summary>
public class SubsetCacheItem : BaseObjectCacheItem
{
    public bool IsPrivate { get; set; }

    public string SelectedAlias { get; set; }
}

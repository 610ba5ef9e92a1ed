namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// Which members of a cube dimension to list: display alias, filter, sort, the attributes to keep,
/// and whether the dimension must be configured for the cube.
/// </summary>
public class SoltaRoMemberSetQueryDto
{
    public string DisplayAlias { get; set; }

    public SoltaRoMemberFilterOptionDto FilterOption { get; set; }

    public SoltaRoMemberSortOptionDto SortOption { get; set; }

    public List<string> IncludedAttributes { get; set; }

    public bool ValidateAgainstSoltaRoConfig { get; set; }
}

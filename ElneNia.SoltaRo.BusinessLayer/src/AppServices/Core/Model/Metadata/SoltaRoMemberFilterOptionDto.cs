using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// How to filter a member list: by subset name or by an expression given as the parameter.
/// </summary>
public class SoltaRoMemberFilterOptionDto
{
    public MemberFilterType FilterType { get; set; }

    public string FilterParameter { get; set; }
}

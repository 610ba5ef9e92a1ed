using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// A member attribute definition of a dimension: its name and kind.
/// </summary>
public class SoltaRoMemberAttributeDto
{
    public string Name { get; set; }

    public MemberAttributeType AttributeType { get; set; }
}

/*
 * Unknown is the default zero value. Compound members carry EnumMember names with one capital and
 * underscores, such as Line_item for LineItem, and Unrecognized is serialized as Unrecognised.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum ResourceType
{
    Unknown,
    [System.Runtime.Serialization.EnumMember(Value = "Unrecognised")]
    Unrecognized,
    [System.Runtime.Serialization.EnumMember(Value = "Member_class")]
    MemberClass,
    Member,
    [System.Runtime.Serialization.EnumMember(Value = "Member_property")]
    MemberProperty,
    Dimension,
    [System.Runtime.Serialization.EnumMember(Value = "Dimension_property")]
    DimensionProperty,
    [System.Runtime.Serialization.EnumMember(Value = "Line_item")]
    LineItem,
    [System.Runtime.Serialization.EnumMember(Value = "Line_item_property")]
    LineItemProperty,
    Module,
    Model,
    Workspace,
    View
}

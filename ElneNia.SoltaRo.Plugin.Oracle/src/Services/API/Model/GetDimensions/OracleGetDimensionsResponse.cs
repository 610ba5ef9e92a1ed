/*
 * Shapes the JSON response describing an application's dimensions: application-level properties,
 * the application and database names, six plan names, and one entry per dimension. Each dimension,
 * like the response itself, carries ValidForPlan1 through ValidForPlan6 integers, links, details
 * and a status. Properties without attributes bind by name under the deserializer's matching, and
 * those typed object take whatever JSON value arrives.
 */
namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetDimensions;

public class AppDimension
{
    public string DimensionClassOrg { get; set; }
    public string DimensionNameOrg { get; set; }
    public string BalanceColName { get; set; }
    public string DimensionName { get; set; }
    public string DimensionClass { get; set; }
    public int ValidForPlan1 { get; set; }
    public int ValidForPlan2 { get; set; }
    public int ValidForPlan3 { get; set; }
    public int ValidForPlan4 { get; set; }
    public int ValidForPlan5 { get; set; }
    public int ValidForPlan6 { get; set; }
    /// <summary>
    /// Nullable, so a missing or null sequence stays null rather than becoming 0.
    /// </summary>
    public int? DimViewSeq { get; set; }
    public string UseForDrillRegion { get; set; }
    public string TargetDimensionClassName { get; set; }
    /// <summary>
    /// Typed object, so the flag keeps whatever JSON shape arrives; callers must check its runtime
    /// type before use.
    /// </summary>
    public object PrefixMemberFlag { get; set; }
    public List<Link> Links { get; set; }
    public object Details { get; set; }
    public int Status { get; set; }
}

public class AppProperty
{
    public object DisplayOrder { get; set; }
    public object ValidationType { get; set; }
    public object Displayprompt { get; set; }
    public object Condition { get; set; }
    /// <summary>
    /// Unlike most other fields of this class, the id is a plain int, so a JSON null here fails to
    /// bind rather than staying null.
    /// </summary>
    public int PropertyValueId { get; set; }
    public object ConditionList { get; set; }
    public object PropertyLevel { get; set; }
    public object ValidationObject { get; set; }
    public object PropertyScope { get; set; }
    public string PropertyName { get; set; }
    public string PropertyValue { get; set; }
    public object DefaultValue { get; set; }
    public List<Link> Links { get; set; }
    public object Details { get; set; }
    public int Status { get; set; }
}

/// <summary>
/// This Link adds a Data field and sits in its own namespace, so it doesn't clash with the Link
/// classes of the other response models.
/// </summary>
public class Link
{
    public string Rel { get; set; }
    public string Href { get; set; }
    public string Action { get; set; }
    public object Data { get; set; }
}

public class OracleGetDimensionsResponse
{
    public List<AppProperty> AppProperties { get; set; }
    public string ApplicationType { get; set; }
    public string TargetAppName { get; set; }
    public string EssbaseDBName { get; set; }
    public List<AppDimension> AppDimensions { get; set; }
    public string ApplicationSubType { get; set; }
    public string EssbaseVersionHybrid { get; set; }
    public string FccsDenseDimension { get; set; }
    public string MultiCurrencyFlag { get; set; }
    public string Plan1Name { get; set; }
    public string Plan2Name { get; set; }
    public string Plan3Name { get; set; }
    public string Plan4Name { get; set; }
    public string Plan5Name { get; set; }
    public string Plan6Name { get; set; }
    public int ValidForPlan1 { get; set; }
    public int ValidForPlan2 { get; set; }
    public int ValidForPlan3 { get; set; }
    public int ValidForPlan4 { get; set; }
    public int ValidForPlan5 { get; set; }
    public int ValidForPlan6 { get; set; }
    public string ApplicationName { get; set; }
    public List<Link> Links { get; set; }
    public object Details { get; set; }
    public int Status { get; set; }
}

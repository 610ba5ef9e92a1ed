/*
 * Names the dimension attributes that hold account settings, such as account type, intercompany
 * flag, corresponding account and out-of-balance account; every attribute name here except
 * DimensionName starts with a default.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// Represents a configuration metadata model specific to an account dimension.
/// </summary>
public class AccountDimensionMetadata : ISerializableType
{
    public string SerializedName => "AccountDimensionMetadata";
    /// <summary>
    /// Has no default, so it stays null until it is set, unlike the attribute names below.
    /// </summary>
    public string DimensionName { get; set; }
    public string AccountTypeAttribute { get; set; } = "JEAccType";
    public string IsICAccountAttribute { get; set; } = "IsICAccount";
    public string CheckAgreeAttribute { get; set; } = "CheckAgree";
    public string CorrespondingAccountAttribute { get; set; } = "CorrespondingAccount";
    public string OutOfBalanceAccountAttribute { get; set; } = "OutOfBalanceAccount";
}

/*
 * Builds an account tree from an account XML element. Each attribute of the element is read into a
 * typed property, with a fallback value when it is absent. Each child account element is parsed
 * recursively into Accounts, so one call on the top node yields the whole hierarchy. Records under
 * attributes/attribute become AIAttribute objects, and the alias pins that name to the
 * Shared.Response type. The parameterless constructor leaves both lists null.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using AIAttribute = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response.AIAttribute;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static ElneNia.Utils.Static.XmlExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;

public class AIAccount : IHasAttributes
{
    public AIAccount()
    {
    }

    public AIAccount(XmlNode node)
    {
        // The second argument is the fallback. The values -1, "" and false act as "not present"
        // markers, so an absent attribute cannot be told apart from one that holds that same
        // value.
        Id = node.Select("@id", -1);
        Code = node.Select("@code", "");
        Name = node.Select("@name", "");
        Description = node.Select("@description", "");
        TimeStratum = node.Select("@timeStratum", "");
        DisplayAs = node.Select("@displayAs", "");
        AccountTypeCode = node.Select("@accountTypeCode", "");
        DecimalPrecision = node.Select("@decimalPrecision", -1);
        IsAssumption = node.Select("@isAssumption", false);
        SuppressZeroes = node.Select("@suppressZeroes", false);
        IsDefaultRoot = node.Select("@isDefaultRoot", false);
        ShortName = node.Select("@shortName", "");
        BalanceType = node.Select("@balanceType", "");
        // IsLinked is read as a number rather than a flag, so -1 here means the attribute was
        // missing.
        IsLinked = node.Select("@isLinked", -1);
        OwningSheetId = node.Select("@owningSheetId", -1);
        IsSystem = node.Select("@isSystem", false);
        IsIntercompany = node.Select("@isIntercompany", false);
        IsImportable = node.Select("@isImportable", false);
        DataEntryType = node.Select("@dataEntryType", "");
        PlanBy = node.Select("@planBy", "");
        ExchangeRateType = node.Select("@exchangeRateType", "");
        TimeRollup = node.Select("@timeRollup", "");
        TimeWeightAcctId = node.Select("@timeWeightAcctId", "");
        LevelDimRollup = node.Select("@levelDimRollup", "");
        LevelDimWeightAcctId = node.Select("@levelDimWeightAcctId", "");
        RollupText = node.Select("@rollupText", "");
        // StartExpanded is also numeric with a -1 fallback, not a bool.
        StartExpanded = node.Select("@startExpanded", -1);
        HasSalaryDetail = node.Select("@hasSalaryDetail", false);
        DataPrivacy = node.Select("@dataPrivacy", "");
        // IsBreakbackEligible, SubType and EnableActuals are kept as raw strings and are not
        // parsed.
        IsBreakbackEligible = node.Select("@isBreakbackEligible", "");
        SubType = node.Select("@subType", "");
        EnableActuals = node.Select("@enableActuals", "");
        IsGroup = node.Select("@isGroup", false);
        // Formula alone falls back to null instead of an empty string, so an account without a
        // formula has Formula == null. The cast gives the null fallback its string type.
        Formula = node.Select("@formula", (string)null);

        // Only direct account children are read here, and deeper levels come from the recursive
        // constructor call. The ?? fallback keeps the list non-null after this constructor.
        Accounts = node.SelectNodes("account")?
            .OfType<XmlNode>()
            .Select(x => new AIAccount(x))
            .ToList() ?? new List<AIAccount>();

        Attributes = node.SelectNodes("attributes/attribute")?
            .OfType<XmlNode>()
            .Select(x => new AIAttribute(x))
            .ToList() ?? new List<AIAttribute>();
    }

    public List<AIAccount> Accounts { get; set; }
    public List<AIAttribute> Attributes { get; set; }

    /// <summary>
    /// Fixed at false with no setter, so parsing never changes it.
    /// </summary>
    public bool IsUncategorized { get => false; }
    public bool IsGroup { get; set; }
    public string EnableActuals { get; set; }
    public string SubType { get; set; }
    public string IsBreakbackEligible { get; set; }
    public string DataPrivacy { get; set; }
    public bool HasSalaryDetail { get; set; }
    public int StartExpanded { get; set; }
    public string RollupText { get; set; }
    public string LevelDimWeightAcctId { get; set; }
    public string LevelDimRollup { get; set; }
    public string TimeWeightAcctId { get; set; }
    public string TimeRollup { get; set; }
    public string PlanBy { get; set; }
    public string ExchangeRateType { get; set; }
    public string DataEntryType { get; set; }
    public bool IsImportable { get; set; }
    public bool IsIntercompany { get; set; }
    public bool IsSystem { get; set; }
    public int OwningSheetId { get; set; }
    public int IsLinked { get; set; }
    public string BalanceType { get; set; }
    public string ShortName { get; set; }
    public bool IsDefaultRoot { get; set; }
    public bool SuppressZeroes { get; set; }
    public bool IsAssumption { get; set; }
    public int DecimalPrecision { get; set; }
    public string AccountTypeCode { get; set; }
    public string DisplayAs { get; set; }
    public string TimeStratum { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    public string Code { get; set; }
    public int Id { get; set; }
    public string Formula { get; set; }
}

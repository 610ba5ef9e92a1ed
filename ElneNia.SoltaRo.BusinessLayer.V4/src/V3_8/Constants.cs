/*
 * Holds the string keys of configuration settings and, for each group of keys, a property mapping
 * every key to a pair of its SettingType and a description sentence. The groups cover cube-level
 * journal, intercompany and other settings, then journal, intercompany and other settings for
 * dimensions. Each getter builds a fresh dictionary from a collection initializer, so a caller may
 * change the result without affecting later reads. The const keys can also be used alone, for
 * example to look up a single entry. Lookups use the default string comparer, so keys match
 * ordinally and case-sensitively.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Framework.Data.Configuration;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8
{
    /// <summary>
    /// Static, so nothing is instantiated; the keys are const, so callers in other assemblies embed
    /// the text at build time and see a changed value only after they are rebuilt.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Cube-level journal keys; the dictionaries below are keyed by the string value, not the
        /// field name, so renaming a field keeps lookups working while editing the text changes the
        /// key for every reader.
        /// </summary>
        public const string FinIntelSettingCubeJournalsPrecision = "JEPrecision";
        public const string FinIntelSettingCubeJournalsSuffixStringPart = "JEAutoGenerateSuffixStringPart";
        public const string FinIntelSettingCubeJournalsJeAcctTypeAttribute = "JEAccountTypeAttribute";
        public const string FinIntelSettingCubeJournalsJeCodeAttribute = "JECodeAttribute";

        /// <summary>
        /// Journal settings map with four entries; each access runs the getter again and allocates
        /// a new dictionary, so a caller reading several keys should hold one instance rather than
        /// re-reading the property.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingCubeJournalsSettings
        {
            get
            {
                // Collection initializers call Add, so a repeated key would throw
                // ArgumentException when the property is read, not at compile time; precision is
                // this group's only Integer setting and the other three are String.
                return new()
                {
                    {FinIntelSettingCubeJournalsPrecision, new KeyValuePair<SettingType, string>(SettingType.Integer, "This setting is used to determine the precision at which entry amounts are calculated.")},
                    {FinIntelSettingCubeJournalsSuffixStringPart, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the suffix string key (e.g., JE) used in auto-generating journal # suffixes.")},
                    {FinIntelSettingCubeJournalsJeAcctTypeAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of the numeric attribute that determines whether or not the account contains a credit balance.")},
                    {FinIntelSettingCubeJournalsJeCodeAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains an abbreviated code that can be used in journal # prefixes with session dimensions.")}
                };
            }
        }

        /// <summary>
        /// Cube-level intercompany keys; the map below types Enabled as Boolean, both tolerances as
        /// Double and the remaining nine as String, so code parsing the values must follow those
        /// types.
        /// </summary>
        public const string FinIntelSettingCubeIntercoEnabled = "IntercoEnabled";
        public const string FinIntelSettingCubeIntercoSuffixStringPart = "IntercoAutoGenerateSuffixStringPart";
        public const string FinIntelSettingCubeIntercoJournalsGroupName = "IntercoAutoGenerateJEGroupName";
        /// <summary>
        /// The tolerance type is a String setting naming an option, paired with two numeric
        /// tolerances; the second one's description marks it as used only if applicable.
        /// </summary>
        public const string FinIntelSettingCubeIntercoToleranceType = "IntercoToleranceType";
        public const string FinIntelSettingCubeIntercoTolerance1 = "IntercoTolerance1";
        public const string FinIntelSettingCubeIntercoTolerance2 = "IntercoTolerance2";
        public const string FinIntelSettingCubeIntercoOobAttribute = "IntercoOutOfBalanceAttribute";
        public const string FinIntelSettingCubeIntercoCheckAgreeAttribute = "IntercoCheckAgreeAttribute";
        /// <summary>
        /// The key text writes IsICAccount in full while the field name abbreviates it.
        /// </summary>
        public const string FinIntelSettingCubeIntercoIsICAcctAttribute = "IntercoIsICAccountAttribute";
        public const string FinIntelSettingCubeIntercoCorrAcctAttribute = "IntercoCorrespondingAccountAttribute";
        public const string FinIntelSettingCubeIntercoElimCompAttribute = "IntercoEliminationCompanyAttribute";
        /// <summary>
        /// Its description text is the same as that of the journals code attribute key, so only the
        /// key tells the two entries apart.
        /// </summary>
        public const string FinIntelSettingCubeIntercoICCodeAttribute = "IntercoICCodeAttribute";

        /// <summary>
        /// Intercompany settings map with twelve entries, one per key above, rebuilt on each read
        /// like the journals map.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingCubeIntercoSettings
        {
            get
            {
                // Every interco key declared above appears once here; a key added above but left
                // out here is absent, so the indexer throws KeyNotFoundException for it and
                // TryGetValue returns false.
                return new()
                {
                    {FinIntelSettingCubeIntercoEnabled, new KeyValuePair<SettingType, string>(SettingType.Boolean, "This setting is used to enable/disable intercompany eliminations functionality for a cube.")},
                    {FinIntelSettingCubeIntercoSuffixStringPart, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the suffix string key (e.g., ICE) used in auto-generating intercompany journal # suffixes.")},
                    {FinIntelSettingCubeIntercoJournalsGroupName, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the journal group name (e.g., I/C Eliminations) used when generating intercompany entries.")},
                    {FinIntelSettingCubeIntercoToleranceType, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the intercompany tolerance option to be used when comparing intercompany balances.")},
                    {FinIntelSettingCubeIntercoTolerance1, new KeyValuePair<SettingType, string>(SettingType.Double, "This setting is used to identify the the first tolerance value to be used when comparing intercompany balances.")},
                    {FinIntelSettingCubeIntercoTolerance2, new KeyValuePair<SettingType, string>(SettingType.Double, "This setting is used to identify the the second tolerance value to be used when comparing intercompany balances (if applicable).")},
                    {FinIntelSettingCubeIntercoOobAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute used to specify the account receiving any out of balance (within tolerance) amount.")},
                    {FinIntelSettingCubeIntercoCheckAgreeAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify (with a Y/N) whether or not intercompany balances must agree in order to be eliminated.")},
                    {FinIntelSettingCubeIntercoIsICAcctAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute used to identity an account as an intercompany account.")},
                    {FinIntelSettingCubeIntercoCorrAcctAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute used to specify the corresponding intercompany account.")},
                    {FinIntelSettingCubeIntercoElimCompAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute used to specify the elimination entity used to store elimination amounts for a given company rollup.")},
                    {FinIntelSettingCubeIntercoICCodeAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains an abbreviated code that can be used in journal # prefixes with session dimensions.")}
                };    
            }
        }

        /// <summary>
        /// Cube-level names of the cube's account, company, currency, partner company, time and
        /// version dimensions, then the rate cube and four of its dimensions; every one is a String
        /// setting.
        /// </summary>
        public const string FinIntelSettingCubeAccountDimension = "AccountDimensionName";
        public const string FinIntelSettingCubeCompanyDimension = "CompanyDimensionName";
        public const string FinIntelSettingCubeCurrencyDimension = "CurrencyDimensionName";
        /// <summary>
        /// The key text uses the wording OtherCompanyDimensionName rather than Partner, which
        /// matters when matching keys by text.
        /// </summary>
        public const string FinIntelSettingCubePartnerCompanyDimension = "OtherCompanyDimensionName";
        public const string FinIntelSettingCubeTimeDimension = "TimeDimensionName";
        public const string FinIntelSettingCubeVersionDimension = "VersionDimensionName";
        /// <summary>
        /// The rate cube key names a separate cube; per their descriptions, the four keys after it
        /// name dimensions of that rates cube, not of the cube being configured.
        /// </summary>
        public const string FinIntelSettingCubeRateCube = "RateCubeName";
        public const string FinIntelSettingCubeRateCubeCurrencyListDimension = "RateCubeCurrencyListDimensionName";
        public const string FinIntelSettingCubeRateCubeRateTypeDimension = "RateCubeRateTypeDimensionName";
        public const string FinIntelSettingCubeRateCubeTimeDimension = "RateCubeTimeDimensionName";
        public const string FinIntelSettingCubeRateCubeVersionDimension = "RateCubeVersionDimensionName";

        /// <summary>
        /// Eleven entries, all typed String, rebuilt on each read.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingCubeOtherSettings
        {
            get
            {
                // Entries follow the order of the const declarations, but Dictionary does not
                // promise an enumeration order, so code needing a fixed order should not rely on
                // it.
                return new()
                {
                    {FinIntelSettingCubeAccountDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the account dimension in the cube.")},
                    {FinIntelSettingCubeCompanyDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the company/entity dimension in the cube.")},
                    {FinIntelSettingCubeCurrencyDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the currency dimension in the cube.")},
                    {FinIntelSettingCubePartnerCompanyDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the partner company/entity dimension in the cube.")},
                    {FinIntelSettingCubeTimeDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the time dimension in the cube.")},
                    {FinIntelSettingCubeVersionDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the version dimension in the cube.")},
                    {FinIntelSettingCubeRateCube, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the rate cube used in any currency translation calculations.")},
                    {FinIntelSettingCubeRateCubeCurrencyListDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the currency list dimension used by the specified rates cube.")},
                    {FinIntelSettingCubeRateCubeRateTypeDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the rate type dimension used by the specified rates cube.")},
                    {FinIntelSettingCubeRateCubeTimeDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the time dimension used by the specified rates cube.")},
                    {FinIntelSettingCubeRateCubeVersionDimension, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the name of the version dimension used by the specified rates cube.")}
                };
            }
        }

        /// <summary>
        /// Journal keys that apply to any dimension; their field names say AnyDimension while the
        /// map property says Dimension, and the key text carries neither word.
        /// </summary>
        public const string FinIntelSettingAnyDimensionJournalsCanFilter = "CanFilter";
        public const string FinIntelSettingAnyDimensionJournalsSubset = "JournalsSubset";
        public const string FinIntelSettingAnyDimensionJournalsSubsetAlias = "JournalsSubsetAlias";
        public const string FinIntelSettingAnyDimensionJournalsAltPreAdjLookupAttribute = "JournalsAlternatePreAdjLookupAttribute";

        /// <summary>
        /// Four entries: CanFilter is Boolean, and the subset, alias and lookup attribute keys are
        /// String.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingDimensionJournalsSettings
        {
            get
            {
                // Per its description, the subset alias setting overrides the alias held in the
                // subset definition.
                return new()
                {
                    {FinIntelSettingAnyDimensionJournalsCanFilter, new KeyValuePair<SettingType, string>(SettingType.Boolean, "This setting is used to determine whether or not the dimension can be used to filter lists/reports of journal entries.")},
                    {FinIntelSettingAnyDimensionJournalsSubset, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the subset used to list available members for creating new journal entries.")},
                    {FinIntelSettingAnyDimensionJournalsSubsetAlias, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of an alias attribute to be used with the specified journals subset (overrides alias in subset definition).")},
                    {FinIntelSettingAnyDimensionJournalsAltPreAdjLookupAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains an alternative member to use when looking up a pre-adj column value for a journal entry.")}
                };
            }
        }

        /// <summary>
        /// Intercompany keys that apply to any dimension; the descriptions tie the two NoMatch keys
        /// to the case where IntercoMustMatch is false, one naming the rollup read and one the
        /// member posted to.
        /// </summary>
        public const string FinIntelSettingAnyDimensionIntercoSubset = "IntercoSubset";
        public const string FinIntelSettingAnyDimensionIntercoMustMatch = "IntercoMustMatch";
        public const string FinIntelSettingAnyDimensionIntercoNoMatchReadParent = "IntercoNoMatchReadParent";
        public const string FinIntelSettingAnyDimensionIntercoNoMatchPostMember = "IntercoNoMatchPostMember";

        /// <summary>
        /// Four entries: MustMatch is Boolean and the other three are String.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingDimensionIntercoSettings
        {
            get
            {
                return new()
                {
                    {FinIntelSettingAnyDimensionIntercoSubset, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the subset used to find intercompany balances.")},
                    {FinIntelSettingAnyDimensionIntercoMustMatch, new KeyValuePair<SettingType, string>(SettingType.Boolean, "This setting is used to determine whether or not members in this dimension must match when checking intercompany balances.")},
                    {FinIntelSettingAnyDimensionIntercoNoMatchReadParent, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains the rollup name to use when comparing intercompany balances if IntercoMustMatch = false.")},
                    {FinIntelSettingAnyDimensionIntercoNoMatchPostMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains the member name to use when posting entries for intercompany balances if IntercoMustMatch = false.")}
                };
            }
        }

        /// <summary>
        /// Dimension-specific keys start here and continue through the company, currency and time
        /// groups below; unlike the other groups they all feed one shared map.
        /// </summary>
        public const string FinIntelSettingAccountDimensionTotalAssetsMember = "AccountTotalAssetsMemberName";
        public const string FinIntelSettingAccountDimensionTotalLiabAndEquityMember = "AccountTotalLiabAndEquityMemberName";
        public const string FinIntelSettingAccountDimensionNetIncomeMember = "AccountNetIncomeMemberName";
        /// <summary>
        /// The key text spells out CYRetainedEarnings while the field name abbreviates it to Cyre.
        /// </summary>
        public const string FinIntelSettingAccountDimensionCyreMember = "AccountCYRetainedEarningsMemberName";
        public const string FinIntelSettingAccountDimensionCtaMember = "AccountCTAMemberName";
        /// <summary>
        /// The type attribute's description speaks of the rate type used for rates cube lookups and
        /// the sign attribute's of the sign applied when loading data; both are String settings
        /// holding an attribute name.
        /// </summary>
        public const string FinIntelSettingAccountDimensionTypeAttribute = "AccountTypeAttributeName";
        public const string FinIntelSettingAccountDimensionSignAttribute = "AccountSignAttributeName";

        /// <summary>
        /// Single company key naming the attribute that holds a company's functional currency.
        /// </summary>
        public const string FinIntelSettingCompanyDimensionFxnCurrencyAttribute = "CompanyFunctionalCurrencyAttributeName";

        public const string FinIntelSettingCurrencyDimensionLocalCurrencyMember = "CurrencyLocalCurrencyMemberName";
        /// <summary>
        /// Its description allows several reporting currency members, which a SoltaRoSettingDto can
        /// carry in its SettingValues list.
        /// </summary>
        public const string FinIntelSettingCurrencyDimensionReportingCurrencyMember = "CurrencyReportingCurrencyMemberName";

        /// <summary>
        /// The only Boolean in the shared dimension map; the key text spells YTD in capitals while
        /// the field name uses Ytd, so match on the text.
        /// </summary>
        public const string FinIntelSettingTimeDimensionInputLevelIsYtd = "TimeInputLevelIsYTD";
        public const string FinIntelSettingTimeDimensionYtdSuffix = "TimeYTDSuffix";

        /// <summary>
        /// Twelve entries: seven account keys, one company key, two currency keys and two time
        /// keys.
        /// </summary>
        public static Dictionary<string, KeyValuePair<SettingType, string>> FinIntelSettingDimensionOtherSettings
        {
            get
            {
                // Same Add-based initializer as the other maps, so each key text must stay unique
                // within this dictionary even though it mixes four dimension kinds.
                return new()
                {
                    {FinIntelSettingAccountDimensionTotalAssetsMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the Total Assets rollup member for the account dimension.")},
                    {FinIntelSettingAccountDimensionTotalLiabAndEquityMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the Total Liabilities & Equities rollup member for the account dimension.")},
                    {FinIntelSettingAccountDimensionNetIncomeMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the Net Income rollup member for the account dimension.")},
                    {FinIntelSettingAccountDimensionCyreMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the Current Year Retained Earnings member for the account dimension.")},
                    {FinIntelSettingAccountDimensionCtaMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the Currency Translation Adjustment member for the account dimension.")},
                    {FinIntelSettingAccountDimensionTypeAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains the rate type to be used when looking up rates in the rates cube.")},
                    {FinIntelSettingAccountDimensionSignAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a numeric attribute that contains the sign to be used when loading data to the cube for each account.")},
                    {FinIntelSettingCompanyDimensionFxnCurrencyAttribute, new KeyValuePair<SettingType, string>(SettingType.String, "This setting is used to identify the name of a string attribute that contains the functional currency to be used when looking up rates in the rates cube.")},
                    {FinIntelSettingCurrencyDimensionLocalCurrencyMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the local currency member for the currency dimension.")},
                    {FinIntelSettingCurrencyDimensionReportingCurrencyMember, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the reporting currency member for the currency dimension (can have multiple).")},
                    {FinIntelSettingTimeDimensionInputLevelIsYtd, new KeyValuePair<SettingType, string>(SettingType.Boolean, "This setting specifies if the time dimension's level of input is YTD.")},
                    {FinIntelSettingTimeDimensionYtdSuffix, new KeyValuePair<SettingType, string>(SettingType.String, "This setting specifies the suffix used on year-to-date members in the time dimension.")}
                };
            }
        }
    }
}

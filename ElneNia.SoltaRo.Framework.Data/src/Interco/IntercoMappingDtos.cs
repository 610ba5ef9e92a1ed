namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    /// <summary>
    /// An intercompany account with its corresponding account and the account that takes any
    /// out-of-balance amount.
    /// </summary>
    public class IntercoAccountMappingDto
    {
        public IntercoAccountMemberDto Account { get; set; }
        public IntercoAccountMemberDto CorrespondingAccount { get; set; }
        public IntercoAccountMemberDto OutOfBalanceAccount { get; set; }
        public bool CheckAgree { get; set; }
    }

    /// <summary>
    /// For a dimension whose members need not match between partners: the rollup member balances
    /// are read at and the leaf member eliminations are posted to.
    /// </summary>
    public class IntercoIgnoreMatchMappingDto
    {
        public string DimensionName { get; set; }
        public IntercoMemberDto IgnoreUsingRollupMember { get; set; }
        public IntercoMemberDto PostToLeafMember { get; set; }
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// A cube's intercompany tolerance; how Tolerance1 and Tolerance2 are read depends on ToleranceType.
    /// </summary>
    public class IntercoToleranceSettingsDto
    {
        public IntercoToleranceType ToleranceType { get; set; }
        public double Tolerance1 { get; set; }
        public double Tolerance2 { get; set; }
    }

    /// <summary>
    /// The names of a cube's company, partner company and account dimensions.
    /// </summary>
    public class IntercoSpecialDimensionSettingsDto
    {
        public string CompanyDimensionName { get; set; }
        public string PartnerCompanyDimensionName { get; set; }
        public string AccountDimensionName { get; set; }
    }
}

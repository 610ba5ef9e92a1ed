/*
 * Wraps one intercompany balance reconciliation record for display in a grid. At construction it
 * copies display names, amounts and status flags from the record, and it exposes formatted strings
 * that are computed on each read. The offset account and amount appear only when the record both
 * checks agreement and is valid; otherwise they are blank or zero. Dimension lists and member
 * names are recomputed from the wrapped record every time they are read, and the record is also
 * kept for the invalid-reason text.
 */
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.WebApp.UI.Eliminations.Utils;

namespace ElneNia.SoltaRo.WebApp.UI.Eliminations.ViewModel
{
    public class IntercompanyBalanceItemViewModel
    {
        /// <summary>
        /// Missing company or account members become empty strings rather than null, so the grid
        /// can bind to them directly.
        /// </summary>
        public IntercompanyBalanceItemViewModel(IntercoBalanceReconciliationDto intercompanyBalance, string numericFormat)
        {
            balanceReconciliation = intercompanyBalance;
            NumericFormat = numericFormat;

            Company = balanceReconciliation.Company?.DisplayName ?? "";
            PartnerCompany = balanceReconciliation.PartnerCompany?.DisplayName ?? "";
            EliminationCompany = balanceReconciliation.EliminationCompany?.DisplayName ?? "";
            IntercompanyAccount = balanceReconciliation.IntercompanyAccount?.DisplayName ?? "";
            CorrespondingAccount = balanceReconciliation.CorrespondingAccount?.DisplayName ?? "";
            OffsetAccount = GetOffsetAccount(balanceReconciliation);

            Amount = balanceReconciliation.Amount;
            CorrespondingAmount = balanceReconciliation.CorrespondingAmount;
            OffsetAmount = GetOffsetAmount(balanceReconciliation);
            IsWithinTolerance = balanceReconciliation.IsWithinTolerance;
            IsValid = balanceReconciliation.IsValid;
        }

        public string NumericFormat { get; set; }

        /// <summary>
        /// Rebuilt on every get from the wrapped record, so repeated binding repeats the lookup.
        /// </summary>
        public Dictionary<string, string> OtherDimensionMemberNames
        {
            get
            {
                return GetOtherDimensionMemberNames();
            }
        }

        public List<string> OtherDimensionNames
        {
            get
            {
                return GetOtherDimensionNames();
            }
        }
        public string Company { get; set; }
        public string PartnerCompany { get; set; }
        public string EliminationCompany { get; set; }
        public string IntercompanyAccount { get; set; }
        public string CorrespondingAccount { get; set; }
        public string OffsetAccount { get; set; }

        /// <summary>
        /// Blank unless CheckAgree is set and the record is valid; for example, a valid record
        /// without CheckAgree shows no offset account.
        /// </summary>
        private static string GetOffsetAccount(IntercoBalanceReconciliationDto balance)
        {
            return balance.CheckAgree && balance.IsValid == true ? balance.OffsetAccount?.DisplayName ?? "" : "";
        }

        public double Amount { get; set; }
        public string FormattedAmount
        {
            get
            {
                return EliminationsUtils.GetFormattedValue(Amount, NumericFormat);
            }
        }
        public double CorrespondingAmount { get; set; }
        public string FormattedCorrespondingAmount
        {
            get
            {
                return EliminationsUtils.GetFormattedValue(CorrespondingAmount, NumericFormat);
            }
        }
        public double OffsetAmount { get; set; }

        /// <summary>
        /// Reads the offset amount from the wrapped record, not from the OffsetAmount property, so
        /// assigning that property does not change this text.
        /// </summary>
        public string FormattedOffsetAmount
        {
            get
            {
                return GetFormattedOffsetAmount(balanceReconciliation, NumericFormat);
            }
        }

        public bool IsWithinTolerance { get; set; }

        public bool IsValid { get; set; }

        private static string GetFormattedOffsetAmount(IntercoBalanceReconciliationDto balance, string numericFormat)
        {
            return balance.CheckAgree && balance.IsValid == true ? EliminationsUtils.GetFormattedValue(balance.OffsetAmount, numericFormat) : "";
        }

        /// <summary>
        /// Gives 0 instead of the record's offset amount when the offset does not apply, matching
        /// the blank formatted text.
        /// </summary>
        private static double GetOffsetAmount(IntercoBalanceReconciliationDto balance)
        {
            return balance.CheckAgree && balance.IsValid == true ? balance.OffsetAmount : 0;
        }

        public string IsValidIcon
        {
            get
            {
                return GetIsValidIcon();
            }
        }

        /// <summary>
        /// Any exception while building the reason text is swallowed and yields an empty string.
        /// </summary>
        public string IsInvalidReason
        {
            get
            {
                try
                {
                    return balanceReconciliation?.GetIsInvalidReasons(false) ?? string.Empty;
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }

        public bool IsSelected { get; set; }

        /// <summary>
        /// Returns Font Awesome class names: a cross when invalid, a check mark otherwise.
        /// </summary>
        private string GetIsValidIcon()
        {
            if(IsValid == false)
            {
                return "fa-solid fa-xmark";
            }
            return "fa-solid fa-check";
        }

        private IntercoBalanceReconciliationDto balanceReconciliation;

        /// <summary>
        /// Header dimension names come first, then line dimension names, and duplicates are kept.
        /// </summary>
        public List<string> GetAllDimensionsNames()
        {
            List<string> dimensionNames = [];
            dimensionNames.AddRange(balanceReconciliation.HeaderDimensionNames);
            dimensionNames.AddRange(balanceReconciliation.LineDimensionNames);
            return dimensionNames;
        }

        /// <summary>
        /// Drops the dimensions of the company, partner company and intercompany account members
        /// and keeps the rest in their original order. For example, Company, Partner, Account and
        /// Region give just Region.
        /// </summary>
        public List<string> GetOtherDimensionNames()
        {
            List<string> dimensionNames = GetAllDimensionsNames();
            return dimensionNames
                .Where(d => !d.Equals(balanceReconciliation.Company.DimensionName) && !d.Equals(balanceReconciliation.PartnerCompany.DimensionName) && !d.Equals(balanceReconciliation.IntercompanyAccount.DimensionName)).ToList();
        }

        /// <summary>
        /// Keeps only the other dimensions that have a posting member, then maps each member's own
        /// DimensionName to its DisplayName. ToDictionary throws if two of those members share a
        /// dimension name.
        /// </summary>
        public Dictionary<string, string> GetOtherDimensionMemberNames()
        {
            List<string> componentDimensionNames = GetOtherDimensionNames();

            return
              componentDimensionNames.Where(d => balanceReconciliation.OtherDimensionPostMembers.ContainsKey(d)).Select(d => balanceReconciliation.OtherDimensionPostMembers[d]).ToDictionary<IntercoMemberDto, string, string>(item => item.DimensionName, item => item.DisplayName);
        }
    }
}

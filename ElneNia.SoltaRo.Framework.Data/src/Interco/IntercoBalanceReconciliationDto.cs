/*
 * Holds one intercompany balance under reconciliation: its company, partner and elimination
 * company, its intercompany, corresponding and offset accounts, their amounts, the tolerance
 * settings and the outcome flags. HasIncompleteDimensionMembers and GetIsInvalidReasons both build
 * on GetIncompleteMembers, so the yes/no check and the reason text always cover the same members
 * for the same flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    public class IntercoBalanceReconciliationDto
    {
        /// <summary>
        /// Key of the balance: the other members, the account, the company and the partner joined by '|'.
        /// </summary>
        public string InternalId { get; set; }
        public bool CheckAgree { get; set; }
        public IntercoToleranceType ToleranceType { get; set; }
        public double Tolerance1 { get; set; }
        public double Tolerance2 { get; set; }
        public double PrecisionThreshold { get; set; }
        public List<string> LineDimensionNames { get; set; }
        public List<string> HeaderDimensionNames { get; set; }
        public Dictionary<string, IntercoMemberDto> OtherDimensionReadMembers { get; set; }
        public Dictionary<string, IntercoMemberDto> OtherDimensionPostMembers { get; set; }

        public IntercoMemberDto Company { get; set; }
        public IntercoMemberDto PartnerCompany { get; set; }
        public IntercoMemberDto EliminationCompany { get; set; }

        public IntercoAccountMemberDto IntercompanyAccount { get; set; }
        public IntercoAccountMemberDto CorrespondingAccount { get; set; }
        public IntercoAccountMemberDto OffsetAccount { get; set; }


        public double Amount { get; set; }


        public double CorrespondingAmount { get; set; }
        public double OffsetAmount { get; set; }
        public bool IsWithinTolerance { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// True when the company, partner, accounts or (unless ignored, as before it is assigned) the
        /// elimination company is missing or invalid.
        /// </summary>
        public bool HasIncompleteDimensionMembers(bool ignoreEliminationCompany) => GetIncompleteMembers(ignoreEliminationCompany).Count > 0;

        /// <summary>
        /// Gives one sentence for each incomplete member, joined by spaces, and an empty string
        /// when none is incomplete; for example, a null Company and an invalid PartnerCompany give
        /// "The company is missing or invalid. The partner company is missing or invalid."
        /// </summary>
        public string GetIsInvalidReasons(bool ignoreEliminationCompany) =>
            string.Join(" ", GetIncompleteMembers(ignoreEliminationCompany).Select(name => $"The {name} is missing or invalid."));

        private List<string> GetIncompleteMembers(bool ignoreEliminationCompany)
        {
            // The keys are the wording used in the reasons text; OffsetAccount is not part of this
            // check.
            var members = new Dictionary<string, IntercoMemberDto>
            {
                { "company", Company }, { "partner company", PartnerCompany },
                { "intercompany account", IntercompanyAccount }, { "corresponding account", CorrespondingAccount }
            };
            // The elimination company is checked only when the caller does not ask to ignore it.
            if (!ignoreEliminationCompany)
                members.Add("elimination company", EliminationCompany);
            // A member counts as incomplete when it is null or its IsValid flag is false.
            return members.Where(member => member.Value == null || !member.Value.IsValid).Select(member => member.Key).ToList();
        }
    }
}

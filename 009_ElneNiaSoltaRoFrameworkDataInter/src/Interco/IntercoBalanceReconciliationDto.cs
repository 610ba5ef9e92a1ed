using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Framework.Data.Interco
{
    /// <summary>
    /// Serialized transfer record for one intercompany balance check; it holds only data, so the
    /// tolerance test and validity rules live wherever IsWithinTolerance and IsValid are set.
    /// </summary>
    public class IntercoBalanceReconciliationDto
    {
        public IntercoToleranceType ToleranceType { get; set; }
        /// <summary>
        /// How Tolerance1 and Tolerance2 are read depends on ToleranceType; this type never checks
        /// them itself.
        /// </summary>
        public double Tolerance1 { get; set; }
        public double Tolerance2 { get; set; }
        public double PrecisionThreshold { get; set; }
        public List<string> LineDimensionNames { get; set; }
        public List<string> HeaderDimensionNames { get; set; }
        /// <summary>
        /// Keyed by dimension name; read and post members are kept apart.
        /// </summary>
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
    }
}

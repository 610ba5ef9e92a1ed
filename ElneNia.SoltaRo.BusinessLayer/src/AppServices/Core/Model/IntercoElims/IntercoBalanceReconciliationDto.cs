/*
 * Holds one intercompany balance reconciliation record as plain settable properties with no logic
 * of its own, so callers fill and read every value.
 */
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.IntercoElims
{
    public class IntercoBalanceReconciliationDto
    {
        public IntercoToleranceType ToleranceType { get; set; }
        public double Tolerance1 { get; set; }
        public double Tolerance2 { get; set; }
        public double PrecisionThreshold { get; set; }
        /// <summary>
        /// These lists and dictionaries have no initializer, so they stay null until a caller
        /// assigns them. Check for null before iterating.
        /// </summary>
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
        /// <summary>
        /// The three amounts default to 0, and nothing here links them to each other or to the
        /// tolerance values.
        /// </summary>
        public double Amount { get; set; }
        public double CorrespondingAmount { get; set; }
        public double OffsetAmount { get; set; }
        /// <summary>
        /// Neither flag is computed here. Both hold whatever the caller sets and default to false.
        /// </summary>
        public bool IsWithinTolerance { get; set; }
        public bool IsValid { get; set; }
    }
}

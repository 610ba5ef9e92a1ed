/*
 * Groups the settings, dimension lists, members, amounts and result flags of one balance record as
 * plain settable properties with no logic of their own, so callers both fill and read every value.
 */
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.IntercoElims
{
    public class IntercoBalanceReconcilationDto
    {
        public IntercoToleranceType ToleranceType { get; set; }

        public double Tolerance1 { get; set; }

        public double Tolerance2 { get; set; }

        public double PrecisionThreshold { get; set; }

        public List<string> LineDimensionNames { get; set; }

        public List<string> HeaderDimensionNames { get; set; }

        /// <summary>
        /// Neither dictionary is created here, and neither are the two name lists, so each is null
        /// until a caller assigns it.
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

        /// <summary>
        /// Nothing in this class sets either flag. Both start false, just as the tolerances, the
        /// threshold and the three amounts start at zero.
        /// </summary>
        public bool IsWithinTolerance { get; set; }

        public bool IsValid { get; set; }

    }
}

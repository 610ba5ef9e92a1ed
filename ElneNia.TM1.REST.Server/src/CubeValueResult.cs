using System;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server
{
    public class CubeValueResult
    {
        public List<string> MemberKeys { get; set; }
        public List<IMember> Members { get; set; }
        public Object Value { get; set; }

        /// <summary>
        /// Indicates if an exception with an error message occured
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Indicates if the cell can be updated
        /// </summary>
        public CellUpdateableStatus? Updateable { get; set; }

        /// <summary>
        /// Indicates if the cell is consolidated
        /// </summary>
        public bool? IsConsolidated { get; set; }

        /// <summary>
        /// Indicates if the cell is rule derived
        /// </summary>
        public bool? IsRuleDerived { get; set; }

        /// <summary>
        /// Check if updates to cell value are supported
        /// </summary>
        /// <returns></returns>
        public bool IsUpdateSupported()
        {
            // IsRuleDerived wins when set; otherwise the RuleDerived flag decides, and with both
            // unknown the cell counts as rule derived.
            bool isRuleDerived = IsRuleDerived ??
                                 (Updateable?.HasFlag(CellUpdateableStatus.RuleDerived) ?? true);

            // An unknown Updateable status counts as read-only, so missing metadata never allows
            // an update.
            bool isReadOnly = Updateable?.HasFlag(CellUpdateableStatus.ReadOnly) ?? true;

            bool isConsolidated = IsConsolidated ?? true;
            
            // Every condition must be clear.
            return !IsError && !isConsolidated && !isReadOnly && !isRuleDerived;
        }
    }
}

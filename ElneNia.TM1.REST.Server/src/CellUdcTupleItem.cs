using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// An item within a <see cref="CellsetExtended"/> that is to be provided within a zero-suppression clause or in a context when no coordinate list is available to construct the dynamic UDC member for this override value.
    /// </summary>
    public class CellUdcTupleItem : ICellTupleItem
    {
        /// <summary>
        /// Initialise a new tuple item for an existing UDC.
        /// </summary>
        /// <param name="udc">Pre-existing UDC.</param>
        public CellUdcTupleItem(UserDefinedCalc udc)
        {
            // The existing UDC is kept as the calculation, so QualifiedName can use its resolved
            // member.
            Calculation = udc;
            Name = udc.MemberName;
        }

        /// <summary>
        /// Initialise a new tuple item with a UDC, where this is an UDC with a static name (not a dynamic UDC calculation).
        /// </summary>
        /// <param name="dimensionName">Dimension name to prefix the UDC name by.</param>
        /// <param name="hierarchyName">Hierarchy name to prefix the UDC name by.</param>
        /// <param name="udcMemberName">The name of the member that is to be created or replaced by the local time dimension override.</param>
        /// <param name="udcExpression">Expression to apply in the dimension which is to be overridden by this item.</param>
        public CellUdcTupleItem(string dimensionName, string hierarchyName, string udcMemberName, string udcExpression)
        {
            Calculation = new UserDefinedCalc(dimensionName, hierarchyName, udcMemberName, udcExpression);
            // Name is fixed from the calculation at construction; replacing Calculation later does
            // not change Name.
            Name = Calculation.MemberName;
        }

        /// <summary>
        /// Initialise a new tuple item with a UDC, where this is an UDC with a dynamic name (not a static UDC calculation).
        /// </summary>
        /// <param name="dimensionName">Dimension name to apply the dynamic UDC to.</param>
        /// <param name="hierarchyName">Hierarchy name to apply the dynamic UDC to.</param>
        /// <param name="subsetName">The name of the subset we will base the dynamic UDC name creator on.</param>
        /// <param name="isPrivate">Whether this subset is private (belongs to the requesting user) or public (belongs to Admin).</param>
        public CellUdcTupleItem(string dimensionName, string hierarchyName, string subsetName, bool? isPrivate = false)
        {
            // A null isPrivate is passed through unchanged to UserDefinedCalc.
            Calculation = new UserDefinedCalc(dimensionName, hierarchyName, subsetName, isPrivate);
            Name = Calculation.MemberName;
        }

        /// <summary>
        /// The <see cref="UserDefinedCalc"/> instance to be used in the tuple.
        /// </summary>
        public UserDefinedCalc Calculation { get; set; }

        /// <summary>
        /// Name of this item.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The fully qualified name (if ever applicable) of the member used in this tuple.  E.g. "[Account].[Total Income]" or "Account.[Total Income]".
        /// </summary>
        public string QualifiedName
        {
            get
            {
                // Prefers the member's unique name when the calculation has a resolved member;
                // otherwise wraps Name in brackets, e.g. "Forecast" becomes "[Forecast]".
                return Calculation?.Member?.Mun ?? $"[{Name}]";
            }
        }
    }
}

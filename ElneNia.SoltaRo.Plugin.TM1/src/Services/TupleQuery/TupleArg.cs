using ElneNia.TM1.REST.Server;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    /// <summary>
    /// One member of a <see cref="Tm1Tuple"/>: the element of one cube dimension. An item of type
    /// Subset stands for the members of a subset that a crosstab query aggregates in a WITH MEMBER.
    /// </summary>
    public class TupleArg : ICellTupleItem
    {
        public TupleArg(string dimension, string hierarchy, string name, string qualifiedName, ElementType elementType, CellTupleItemType type = CellTupleItemType.Member)
        {
            Dimension = dimension;
            Hierarchy = hierarchy;
            Name = name;
            QualifiedName = qualifiedName;
            ElementType = elementType;
            Type = type;
        }

        public string Dimension { get; }

        public string Hierarchy { get; }

        public string Name { get; }

        public string QualifiedName { get; }

        public ElementType ElementType { get; }

        public CellTupleItemType Type { get; }

        /// <summary>
        /// The name under which a crosstab query declares the subset's aggregate.
        /// </summary>
        public string WithMemberUniqueId =>
            $"[{Dimension.EncodeBracketedObjectNameForMdx()}].[{Hierarchy.EncodeBracketedObjectNameForMdx()}].[SUBSET_{Name.EncodeBracketedObjectNameForMdx()}]";

        public string WithMemberExpression =>
            $"MEMBER {WithMemberUniqueId} AS AGGREGATE(TM1SUBSETTOSET([{Dimension.EncodeBracketedObjectNameForMdx()}].[{Hierarchy.EncodeBracketedObjectNameForMdx()}],'{Name.Replace("'", "''")}'))";

        public override string ToString() => QualifiedName;
    }
}

/*
 * Holds one generated crosstab query with its size and hit statistics; Efficiency is the integer
 * percentage of cells that are existing tuples.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    public class TupleBatchQuery
    {
        public string MDXQuery { get; set; }

        public int Efficiency { get; set; }

        public int HitCount { get; set; }

        public int CellCount { get; set; }

        public int RowCount { get; set; }

        public int ColCount { get; set; }

        public Dictionary<string, string> SubsetMunMappings { get; set; }

        public TupleBatchQuery( string mdxQuery, int efficiency, int hitCount, int cellCount, int rowCount, int colCount, List<TupleArg> subsetTupleItems )
        {
            this.MDXQuery = mdxQuery;
            this.Efficiency = efficiency;
            this.HitCount = hitCount;
            this.CellCount = cellCount;
            this.RowCount = rowCount;
            this.ColCount = colCount;
            // Maps each WITH member id back to its subset's qualified name; ToDictionary throws if
            // two items share an id.
            this.SubsetMunMappings = subsetTupleItems.ToDictionary( x => x.WithMemberUniqueId, x => x.QualifiedName );
        }
    }
}

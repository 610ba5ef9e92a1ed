/*
 * Turns one batch of tuples into paged MDX crosstab queries that fetch their cells. The
 * constructor indexes the tuples by QualifiedKey. GetMdxQueries builds a row axis from the first
 * one or two axis dimensions and a column axis from the last one, and pins every other dimension
 * in a WHERE slice taken from the first tuple. It then prunes rows, and after them columns, whose
 * intersections hit too few real tuples, and splits the remaining rows into pages under the cell
 * cap. Hits are found by rebuilding tuple keys and looking them up in the key set, and RemoveTuple
 * lets callers take tuples back out of the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    public class TupleBatch
    {
        /// <summary>
        /// Minimum percentage of a row's or column's intersections that must be existing tuples for
        /// it to stay on its axis; RemoveInefficientIntersections divides it by 100.
        /// </summary>
        private readonly int EFFICIENCY_THRESHOLD;

        /// <summary>
        /// Upper bound on cells per query page; the rows per page are this value divided by the
        /// column count, using integer division.
        /// </summary>
        private readonly int MAX_CELLS;

        /// <summary>
        /// Cell count below which the last two pages are merged into one, so a small trailing page
        /// is not sent on its own.
        /// </summary>
        private readonly int MAX_CELLS_LAST_PAGE;

        /// <summary>
        /// Member indexes placed on the axes: all but the last go on rows and the last goes on
        /// columns, while any index not listed is sliced in the WHERE clause.
        /// </summary>
        private readonly List<int> _dimIdxForAxes;

        /// <summary>
        /// Keyed by QualifiedKey; its key set is what intersection hits are checked against.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tm1Tuple> _tuplesMap;

        public int BatchId { get; set; }

        public TupleBatch( CubeValueSettings cubeValueSettings, List<Tm1Tuple> tuples, List<int> dimIdxForAxes, int id )
        {
            BatchId = id;
            MAX_CELLS = cubeValueSettings.MaxCrosstabCells;
            MAX_CELLS_LAST_PAGE = cubeValueSettings.MaxCrosstabCellsLastPage;
            EFFICIENCY_THRESHOLD = cubeValueSettings.CrossTabRowEfficiency;
            this._dimIdxForAxes = dimIdxForAxes;
            // ToDictionary throws if two tuples share a QualifiedKey, so the list must already be
            // unique by key.
            this._tuplesMap = new ConcurrentDictionary<string, Tm1Tuple>( tuples.ToDictionary( x => x.QualifiedKey, x => x ) );
        }

        public List<TupleBatchQuery> GetMdxQueries()
        {
            // This method only supports tuples with 2 or 3 unique dimensions which will appear on the crosstab rows
            if( this._dimIdxForAxes.Count < 2 || this._dimIdxForAxes.Count > 3 ) return [];

            // Non-axis members are read from this one tuple, so every tuple in the batch is
            // expected to share them; First also throws if the batch is empty.
            Tm1Tuple firstTuple = this._tuplesMap.Values.First();
            string cubeName = firstTuple.CubeName;
            HashSet<string> allTupleKeys = [.. this._tuplesMap.Keys];

            List<List<TupleArg>> rowAxis = [];

            if( this._dimIdxForAxes.Count == 2 )
            {
                // With two axis dimensions, each distinct element of the first one becomes a
                // single-item row.
                rowAxis = this.GetTupleItemsForDimension( this._dimIdxForAxes[0] ).Select( x => new List<TupleArg>() { x } ).ToList();
            }
            else if( this._dimIdxForAxes.Count == 3 )
            {
                List<TupleArg> rows1 = this.GetTupleItemsForDimension( this._dimIdxForAxes[0] );
                List<TupleArg> rows2 = this.GetTupleItemsForDimension( this._dimIdxForAxes[1] );

                var cartesianProduct = new List<IEnumerable<TupleArg>>
                {
                    rows1,
                    rows2
                }.Cartesian();

                // With three axis dimensions, each row is one item list returned by Cartesian over
                // the distinct elements of the first two dimensions.
                rowAxis = cartesianProduct.Select( x => x.ToList() ).ToList();
            }

            List<TupleArg> columnAxis = this.GetTupleItemsForDimension( this._dimIdxForAxes.Last() );
            // Wrapping each column in a single-item list lets the same pruning, hit counting and
            // formatting code serve both axes.
            List<List<TupleArg>> columnAxis2D = columnAxis.Select( x => new List<TupleArg>() { x } ).ToList();

            // Every index not on an axis, taken in index order, becomes a slicer member.
            List<TupleArg> whereElements = Enumerable.Range( 0, firstTuple.Members.Count ).Except( this._dimIdxForAxes ).ToList()
                .Select( idx => firstTuple.Members[idx] ).ToList();

            // Rows are pruned against the full column set first, then columns against the
            // surviving rows; the order matters because the second pass sees the already reduced
            // row axis.
            this.RemoveInefficientIntersections( rowAxis, columnAxis2D, whereElements, cubeName, allTupleKeys );
            this.RemoveInefficientIntersections( columnAxis2D, rowAxis, whereElements, cubeName, allTupleKeys );
            columnAxis = columnAxis2D.Select( x => x[0] ).ToList();

            // If pruning emptied either axis, there is nothing left to query.
            if( rowAxis.Count == 0 || columnAxis.Count == 0 ) return [];

            // efficientTupleRows * columnCount <= MAX_CELLS
            int maxRowsPerQuery = this.MAX_CELLS / columnAxis.Count;
            // Example: MAX_CELLS 1000 and 10 columns give 100 rows per page, so 250 rows give 3
            // pages.
            int queryCount = (int)Math.Ceiling( (double)rowAxis.Count / maxRowsPerQuery );

            var crosstabQueries = new List<TupleBatchQuery>();
            for( int page = 0; page < queryCount; page++ )
            {
                int offset = page * maxRowsPerQuery;
                int remainingRows = rowAxis.Count - (page * maxRowsPerQuery);
                int rowCount = Math.Min( maxRowsPerQuery, remainingRows );
                // Continuing the example, on page 1 the remaining 150 rows make 1500 cells; if
                // that is under MAX_CELLS_LAST_PAGE, all 150 rows go into this page and page is
                // advanced so the loop ends without a third query.
                if( page == queryCount - 2 && remainingRows * columnAxis.Count < MAX_CELLS_LAST_PAGE )
                {
                    page++;
                    rowCount = remainingRows;
                }

                List<List<TupleArg>> pageRows = rowAxis.GetRange( offset, rowCount );

                string mdxRows = this.FormatAxisItemsForMdx( pageRows );
                string mdxColumns = this.FormatAxisItemsForMdx( columnAxis2D );
                string mdxWhere = whereElements.Count == 0
                    ? ""
                    : " WHERE (" + string.Join( ",", whereElements.Select( GetElementReferenceForMdxQuery ) ) + ")";

                // Built from the full row and column axes rather than from this page alone, so
                // every page carries the same WITH clause.
                List<TupleArg> withMemberElements = this.GetWithMemberSubsetTupleItems( rowAxis, columnAxis2D, whereElements ).Values.ToList();
                List<string> withMembers = withMemberElements.Select( x => x.WithMemberExpression ).ToList();

                string with = withMembers.Count == 0
                    ? ""
                    : "WITH " + string.Join( " ", withMembers ) + " ";

                // The row items form the set on axis 0 and the column items form the set on axis
                // 1.
                string mdx = $"{with} SELECT TM1IGNORE_BADTUPLES {{ {mdxRows} }} ON 0, {{  {mdxColumns} }} ON 1 FROM [{cubeName}] {mdxWhere}";

                int cellCount = pageRows.Count * columnAxis.Count;
                int hits = GetHits( pageRows, columnAxis2D, whereElements, cubeName, allTupleKeys );
                // Integer percentage of this page's cells that are real tuples, e.g. 600 hits over
                // 150 rows by 10 columns gives 40; cellCount is not zero here because both axes
                // are non-empty.
                int efficiency = (100 * hits) / cellCount;
                TupleBatchQuery query = new TupleBatchQuery( mdx, efficiency, hits, cellCount, pageRows.Count, columnAxis.Count, withMemberElements );
                crosstabQueries.Add( query );
            }

            return crosstabQueries;
        }

        /// <summary>
        /// Remove intersections with a hit rate below cubeValueSettings.CrossTabRowEfficiency
        /// </summary>
        /// <param name="primaryAxis"></param>
        /// <param name="secondaryAxis"></param>
        /// <param name="whereElements"></param>
        /// <param name="cubeName"></param>
        /// <param name="allTupleKeys"></param>
        private void RemoveInefficientIntersections( List<List<TupleArg>> primaryAxis, List<List<TupleArg>> secondaryAxis, List<TupleArg> whereElements, string cubeName, HashSet<string> allTupleKeys )
        {
            // A row needs this many hits to survive; e.g. 8 secondary items at 25 percent give
            // ceil(2.0) = 2, and a threshold of 0 gives 0, so nothing is removed.
            int maxPrimaryHitsRequired = (int)Math.Ceiling( secondaryAxis.Count * ( this.EFFICIENCY_THRESHOLD / 100.0d ) );
            // Iterates over a copy because items are removed from primaryAxis inside the loop.
            foreach( List<TupleArg> primaryItem in primaryAxis.ToList() )
            {
                IEnumerable<string> elements = whereElements.Select( e => e.QualifiedName ).Concat( primaryItem.Select( e => e.QualifiedName ) );

                // Each key is built from the slicer members, then the primary item, then one
                // secondary item, in that order, and is then looked up in allTupleKeys.
                IEnumerable<string> primaryTupleKeys = secondaryAxis
                    .Select( col => Tm1Tuple.CreateTupleKey( cubeName, elements.Concat( col.Select( e => e.QualifiedName ) ) ) );

                int primaryHits = 0;
                foreach( string tupleKey in primaryTupleKeys )
                {
                    if( allTupleKeys.Contains( tupleKey ) )
                        primaryHits++;

                    // Counting stops once the threshold is reached, since only pass or fail
                    // matters here.
                    if( primaryHits >= maxPrimaryHitsRequired )
                        break;
                }

                if( primaryHits < maxPrimaryHitsRequired )
                {
                    primaryAxis.Remove( primaryItem );
                }
            }
        }

        /// <summary>
        /// Counts every intersection of the given rows and columns whose rebuilt key is a real
        /// tuple, without stopping early; the total feeds a page's efficiency figures.
        /// </summary>
        private static int GetHits( List<List<TupleArg>> primaryAxis, List<List<TupleArg>> secondaryAxis, List<TupleArg> whereElements, string cubeName, HashSet<string> allTupleKeys )
        {
            int hits = 0;
            foreach( List<TupleArg> primaryItem in primaryAxis.ToList() )
            {
                IEnumerable<TupleArg> elements = whereElements.Concat( primaryItem );

                IEnumerable<string> primaryTupleKeys = secondaryAxis.Select( col =>
                    Tm1Tuple.CreateTupleKey( cubeName, elements.Select( e => e.QualifiedName ).Concat( col.Select( e => e.QualifiedName ) ) )
                );

                hits += primaryTupleKeys.Count( allTupleKeys.Contains );
            }
            return hits;
        }

        private string GetElementReferenceForMdxQuery( TupleArg item )
        {
            // Subset members are referenced by their WITH member id, which the WITH clause
            // defines, while plain elements use their qualified name.
            if( item.Type == ElneNia.TM1.REST.Server.CellTupleItemType.Subset )
                return item.WithMemberUniqueId;

            return item.QualifiedName;
        }

        /// <summary>
        /// Collects each distinct subset member across rows, columns and slicer, keyed by
        /// WithMemberUniqueId so a subset used in several places is declared once; the first
        /// occurrence is kept.
        /// </summary>
        private Dictionary<string, TupleArg> GetWithMemberSubsetTupleItems( List<List<TupleArg>> rowAxis, List<List<TupleArg>> columnAxis, List<TupleArg> filterAxis )
        {
            var subsetTupleArgs = new Dictionary<string, TupleArg>();
            foreach( List<TupleArg> rowAxisItems in rowAxis )
            {
                foreach( TupleArg rowItem in rowAxisItems.Where( x => x.Type == ElneNia.TM1.REST.Server.CellTupleItemType.Subset ).ToList() )
                {
                    if( !subsetTupleArgs.ContainsKey( rowItem.WithMemberUniqueId ) )
                        subsetTupleArgs.Add( rowItem.WithMemberUniqueId, rowItem );
                }
            }

            foreach( List<TupleArg> colAxisItems in columnAxis )
            {
                foreach( TupleArg colItem in colAxisItems.Where( x => x.Type == ElneNia.TM1.REST.Server.CellTupleItemType.Subset ).ToList() )
                {
                    if( !subsetTupleArgs.ContainsKey( colItem.WithMemberUniqueId ) )
                        subsetTupleArgs.Add( colItem.WithMemberUniqueId, colItem );
                }
            }

            foreach( TupleArg filterItem in filterAxis.Where( x => x.Type == ElneNia.TM1.REST.Server.CellTupleItemType.Subset ).ToList() )
            {
                if( !subsetTupleArgs.ContainsKey( filterItem.WithMemberUniqueId ) )
                    subsetTupleArgs.Add( filterItem.WithMemberUniqueId, filterItem );
            }

            return subsetTupleArgs;
        }

        private List<TupleArg> GetTupleItemsForDimension( int dimIdx )
        {
            // Keeps the first TupleArg seen for each distinct qualified name in that member
            // position, so duplicates across tuples collapse to one axis item.
            List<TupleArg> tupleItems = this._tuplesMap.Values.Select( x => x.Members[dimIdx] ).ToList();
            List<string> members = tupleItems.Select( x => x.QualifiedName ).Distinct().ToList();

            var tupleArgs = new List<TupleArg>( members.Count );
            foreach( string elementMun in members )
            {
                TupleArg tupleArg = tupleItems.FirstOrDefault( e => e.QualifiedName == elementMun );
                if( tupleArg != null )
                {
                    tupleArgs.Add( tupleArg );
                }
            }
            return tupleArgs;
        }

        // columnAxis, rowAxis: set:(tuple),{(element)}, {[element]}
        private string FormatAxisItemsForMdx( List<List<TupleArg>> args )
        {
            // Only the first item's size is checked, so every item on an axis must have the same
            // size: one-item lists give a plain member list, two-item lists give parenthesised
            // tuples, and any other size gives an empty string. First throws on an empty list,
            // which the caller guards against.
            if( args.First().Count == 1 )
            {
                return string.Join( ",", args.Select( x => this.GetElementReferenceForMdxQuery( x[0] ) ) );
            }
            else if( args.First().Count == 2 )
            {
                return string.Join( ",", args.Select( x => "(" + string.Join( ",", x.Select( this.GetElementReferenceForMdxQuery ) ) + ")" ) );
            }

            return "";
        }

        public Tm1Tuple RemoveTuple( string key )
        {
            // Returns null when the key is absent, because TryRemove leaves the out value at its
            // default.
            this._tuplesMap.TryRemove( key, out Tm1Tuple removedTuple );
            return removedTuple;
        }

        public List<Tm1Tuple> GetTuples()
        {
            // Copies the current values into a new list, so later removals do not change the
            // result.
            return [.. this._tuplesMap.Values];
        }

        public int TupleCount() => this._tuplesMap.Count;
    }
}

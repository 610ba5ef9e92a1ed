using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    /// <summary>
    /// The address of one cube cell: the cube and one element per dimension, added in the cube's
    /// dimension order. Result holds the value read for it, or the exception that stopped it.
    /// </summary>
    public class Tm1Tuple
    {
        public Tm1Tuple(string cubeName, bool paCalcMode)
        {
            CubeName = cubeName;
            IsPACalcMode = paCalcMode;
        }

        public string CubeName { get; }

        public bool IsPACalcMode { get; }

        public List<TupleArg> Members { get; } = new List<TupleArg>();

        public object Result { get; set; }

        /// <summary>
        /// Number of cube dimensions, known once the first element is added.
        /// </summary>
        public int DimensionCount { get; private set; } = -1;

        /// <summary>
        /// True once every dimension of the cube has its element.
        /// </summary>
        public bool IsReady => DimensionCount > 0 && Members.Count == DimensionCount;

        /// <summary>
        /// A cell is a string cell when the element of the last dimension is a string element.
        /// </summary>
        public bool TupleIsString => Members.Count > 0 && Members.Last().ElementType == ElementType.String;

        public bool TupleHasConsolidations => Members.Any(x => x.ElementType == ElementType.Consolidated);

        public string QualifiedKey => CreateTupleKey(CubeName, Members.Select(x => x.QualifiedName));

        /// <summary>
        /// Adds the element for the next dimension of the cube. A name that is no element but a
        /// subset of the dimension adds the subset, whose members a crosstab query aggregates; any
        /// other name throws the provider's InvalidElementException.
        /// </summary>
        public void AddItem(ITM1ProviderRw server, List<string> dimensions, string element)
        {
            DimensionCount = dimensions.Count;
            if (Members.Count >= dimensions.Count)
                throw new ArgumentException($"The cube {CubeName} has only {dimensions.Count} dimensions.");

            var dimension = dimensions[Members.Count];
            Element found;
            try
            {
                found = server.GetElementByName(dimension, element);
            }
            catch (InvalidElementException) when (SubsetExists(server, dimension, element))
            {
                Members.Add(new TupleArg(dimension, dimension, element, $"[{dimension}].[{dimension}].[{element}]", ElementType.Consolidated, CellTupleItemType.Subset));
                return;
            }
            var uniqueName = string.IsNullOrEmpty(found.UniqueName) ? $"[{dimension}].[{dimension}].[{found.Name}]" : found.UniqueName;
            Members.Add(new TupleArg(dimension, dimension, found.Name, uniqueName, found.Type));
        }

        private bool SubsetExists(ITM1ProviderRw server, string dimension, string subset)
        {
            try
            {
                return server.GetSubsetInfo(dimension, subset, IsPACalcMode) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The key of a cell: the cube and its members' qualified names. The names are taken in
        /// sorted order, because callers list them in cube order, in crosstab axis order or as
        /// the server returns a cell's members, and each name carries its dimension.
        /// </summary>
        public static string CreateTupleKey(string cubeName, IEnumerable<string> qualifiedNames)
        {
            return cubeName + "|" + string.Join("|", qualifiedNames.OrderBy(x => x.Replace(" ", "").ToLowerInvariant(), StringComparer.Ordinal));
        }

        /// <summary>
        /// A workbook for the report log: one row per requested tuple with the batch that took it.
        /// </summary>
        public static Workbook SaveToTupleFile(List<Tm1Tuple> tuples, List<TupleBatch> batches)
        {
            var batchOfTuple = new Dictionary<string, int>();
            foreach (var batch in batches)
                foreach (var tuple in batch.GetTuples())
                    batchOfTuple[tuple.QualifiedKey] = batch.BatchId;

            var workbook = new Workbook();
            var cells = workbook.Worksheets[0].Cells;
            cells[0, 0].PutValue("Batch");
            cells[0, 1].PutValue("Cube");
            var row = 1;
            foreach (var tuple in tuples)
            {
                cells[row, 0].PutValue(batchOfTuple.TryGetValue(tuple.QualifiedKey, out var id) ? id : -1);
                cells[row, 1].PutValue(tuple.CubeName);
                for (var i = 0; i < tuple.Members.Count; i++)
                    cells[row, i + 2].PutValue(tuple.Members[i].Name);
                row++;
            }
            return workbook;
        }

        public override string ToString() => QualifiedKey;
    }
}

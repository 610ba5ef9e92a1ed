using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    /// <summary>
    /// How cube values are fetched in bulk: batching of tuples into crosstab queries and paging of
    /// the remaining tuple lists. The connection's metadata supplies the values
    /// (TM1StoredConnection.GetDefaultCubeValueSettings).
    /// </summary>
    public class CubeValueSettings
    {
        public int CubeBatchSize { get; set; } = 500;
        public int MaxDimensionsOnRows { get; set; } = 3;
        public int MinBatchSize { get; set; } = 10;
        public int BatchThreadCount { get; set; } = 4;
        public int MaxCrosstabCells { get; set; } = 3000;
        public int MaxCrosstabCellsLastPage { get; set; } = 4500;
        public int CrossTabRowEfficiency { get; set; } = 30;

        /// <summary>
        /// Takes the settings that the workbook's evaluation holds. The evaluator holds none of
        /// these today, so the connection's values stand.
        /// </summary>
        public void Load(IEvaluatorService evaluatorService)
        {
        }
    }
}

/*
 * Holds five view-calculation values typed dynamic, each null until set; nothing here checks their
 * type or range.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    public class Viewcalculation
    {
        public dynamic MagnitudeDifferenceToBeZero { get; set; }
        public dynamic CheckFeedersMaximumCells { get; set; }
        public dynamic CalculationThresholdForStorage { get; set; }
        public dynamic ViewConsolidationOptimization { get; set; }
        public dynamic ViewConsolidationOptimizationMethod { get; set; }
    }
}

/*
 * Holds three Stargate values typed dynamic, each null until set and never type-checked here.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    public class Stargate
    {
        public dynamic ZeroWeightOptimization { get; set; }
        public dynamic AllRuleCalcStargateOptimization { get; set; }
        public dynamic UseStargateForRules { get; set; }
    }
}

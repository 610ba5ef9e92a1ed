/*
 * Returns the number of elements in a subset, or in the whole dimension when the subset is blank
 * or "all".
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class SUBSIZEFormula : BaseTypes.ServerDimensionSubsetFormula
    {
        public override string FormulaNames => "SUBSIZ";

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();
            // Passed on to the subset count call; the dimension count path does not use it.
            var isPAModeOn = TM1.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);

            if (string.IsNullOrWhiteSpace(Subset) || Tm1FormulaUtils.TM1Equals(Subset, "all"))
            {
                var dimensionSize = TM1.GetDimensionElementCount(Dimension);
                SetValue(dimensionSize);
                return;
            }

            try
            {
                var size = TM1.GetSubsetElementCount(Dimension, Subset, isPAModeOn);
                SetValue(size);
            }
            catch (InvalidSubsetException invSubEx)
            {
                AddWarningAndStopEvaluation(invSubEx);
            }
            catch (Exception exception)
            {
                // Any other failure is wrapped in an InvalidSubsetException naming the dimension
                // and subset, so both catch paths end in the same kind of warning.
                AddWarningAndStopEvaluation(new InvalidSubsetException(Dimension, Subset, exception));
            }
        }
    }
}

/*
 * Sets up an EvaluatorService with caching turned off and four custom formula types registered, so
 * RW_TITLE, RW_FORM, RW_INPUT and RW_CHECK are recognised when expressions are evaluated.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation;

public class DataCollectionCalcEngine : EvaluatorService
{
    public DataCollectionCalcEngine(ISettingsRepositoryService settingsService) : base(null)
    {
        EnableCaching = false;
        RegisterCustomFormula<RWDTITLEFormula>();
        RegisterCustomFormula<RWDFORMFormula>();
        RegisterCustomFormula<RWINPUTFormula>();
        RegisterCustomFormula<RWDVALIDATEFormula>();
    }
}

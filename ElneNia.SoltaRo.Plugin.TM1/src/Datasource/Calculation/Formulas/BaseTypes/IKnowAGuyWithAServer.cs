using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

/// <summary>
/// Retrieves a server name, given a formula request object
/// </summary>
interface IKnowAGuyWithAServer
{
    /// <summary>
    /// Resolves the server name for the provided request
    /// </summary>
    public string GetServerName(IFormulaRequest formula);
}

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

/// <summary>
/// Denotes that a formula requires a server name to use
/// </summary>
public interface IHaveServer
{
    /// <summary>
    /// The server name to use.
    /// </summary>
    public string Server { get; }
}

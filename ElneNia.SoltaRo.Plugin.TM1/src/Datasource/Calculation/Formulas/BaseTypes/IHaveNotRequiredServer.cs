namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

/// <summary>
/// Denotes that a formula reads from a server, if optional, if not it skips the server to read from the local model
/// </summary>
public interface IHaveNotRequiredServer
{
    /// <summary>
    /// The server name to use
    /// </summary>
    public string Server { get; }
}

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when the server is missing.
/// </summary>
public class MissingServerException : Exception
{
    /// <summary>
    /// Gets the server name.
    /// </summary>
    public string ServerName { get; }

    /// <summary>
    /// Initialises a new instance of the <see cref="MissingServerException"/> class.
    /// </summary>
    /// <param name="serverName">The name of the missing server.</param>
    public MissingServerException(string serverName)
        : base($"Invalid or missing server: '{serverName}'.")
    {
        // Kept apart from the message so IsMissingServer and MissingServerName in FormulaRequest
        // can read it back.
        ServerName = serverName;
    }
}

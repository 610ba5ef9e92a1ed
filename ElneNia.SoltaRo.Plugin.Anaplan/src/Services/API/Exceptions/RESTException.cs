namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Exceptions;

/// <summary>
/// A failed call to the planning service; the cause, when there is one, is the inner exception.
/// </summary>
public class RESTException : Exception
{
    public RESTException(string message) : base(message)
    {
    }

    public RESTException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Exceptions
{
    /// <summary>
    /// A failed call to the Pigment REST API; the cause, if any, is the inner exception.
    /// </summary>
    public class RESTException : Exception
    {
        public RESTException(string message) : base(message) { }

        public RESTException(string message, Exception innerException) : base(message, innerException) { }
    }
}

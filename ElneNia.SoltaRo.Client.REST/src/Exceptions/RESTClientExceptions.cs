using System;

namespace ElneNia.SoltaRo.Client.REST.Exceptions
{
    /// <summary>
    /// A REST task was run without a connection.
    /// </summary>
    public class NullConnectionException : Exception
    {
        public NullConnectionException(string message) : base(message) { }
    }

    /// <summary>
    /// No login credentials are set for the server the connection points at.
    /// </summary>
    public class NullLoginCredentialsException : Exception
    {
        public NullLoginCredentialsException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Logging in to the app server failed: it refused the credentials or could not be reached.
    /// </summary>
    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(string message) : base(message) { }
        public ConnectionFailedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A request body could not be built from its data transfer object.
    /// </summary>
    public class RequestPackagingException : Exception
    {
        public RequestPackagingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A response failed validation or its body could not be read.
    /// </summary>
    public class ResponseParseException : Exception
    {
        public ResponseParseException(string message) : base(message) { }
        public ResponseParseException(string message, Exception innerException) : base(message, innerException) { }
    }
}

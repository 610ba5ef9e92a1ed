using System;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A failure of a REST call to the server.
/// </summary>
public class RESTException : Exception
{
    public RESTException() { }
    public RESTException(string message) : base(message) { }
    public RESTException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
///     The server answered with an error, or with a response that could not be read.
/// </summary>
public class RESTResponseException : RESTException
{
    public RESTResponseException() : base("The server returned an error response.") { }
    public RESTResponseException(string message) : base(message) { }
    public RESTResponseException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
///     The connection is not (or no longer) logged in to the server.
/// </summary>
public class RESTNotLoggedInException : RESTException
{
    public RESTNotLoggedInException() : base("The connection is not logged in to the server.") { }
    public RESTNotLoggedInException(string message) : base(message) { }
    public RESTNotLoggedInException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
///     Logging in as another user (impersonation) was refused.
/// </summary>
public class RESTImpersonationFailedException : RESTException
{
    public RESTImpersonationFailedException() : base("Impersonation failed.") { }
    public RESTImpersonationFailedException(string message) : base(message) { }
    public RESTImpersonationFailedException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
///     An object to be created already exists on the server.
/// </summary>
public class ObjectAlreadyExistsException : Exception
{
    public ObjectAlreadyExistsException() { }
    public ObjectAlreadyExistsException(string message) : base(message) { }
    public ObjectAlreadyExistsException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
///     A batch of cube value requests is not valid (e.g. wrong number of elements).
/// </summary>
public class CubeValueBatchRequestInvalidException : Exception
{
    public CubeValueBatchRequestInvalidException() { }
    public CubeValueBatchRequestInvalidException(string message) : base(message) { }
    public CubeValueBatchRequestInvalidException(string message, Exception innerException) : base(message, innerException) { }
}

namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Interface implemented by any task's done implementing IRESTTask, that allows insight into a Parse exception that
///     occurred. This allows a caller to see the exception for the
///     ParseResponse function with being aware of an IResponseParseable
///     object at the time of the call - so not able to see the ResponseParseException property.
/// </summary>
internal interface IHasResponseParseException
{
    /// <summary>
    /// Null when parsing succeeded or has not run; callers can check it without knowing the parsed
    /// type.
    /// </summary>
    Exception? ResponseParseException { get; }
}

namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Interface that implementors of IRESTTask should use when they want to have a more fluid interface to create a
///     ResponseString from an IRESTTask. We assume that this is a JSON string typically, and also implore Task implementors
///     to then use that string to create a Type T.
/// </summary>
internal interface IResponseParseable<T> : IHasResponseParseException
{
    /// <summary>
    /// Parses ResponseContent into the value; any failure is stored in ResponseParseException.
    /// </summary>
    void ParseResponse();
    T? ParsedResponseValue { get; }
    /// <summary>
    /// Completion is separate from success, so ParsedResponseValue may be null after a failed
    /// parse.
    /// </summary>
    bool ResponseParsingIsComplete { get; }
    void ClearResponseParsedCache();
}

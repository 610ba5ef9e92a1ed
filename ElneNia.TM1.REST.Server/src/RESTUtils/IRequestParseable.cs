namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Interface that implementors of IRESTTask should use when they want to have more fluid interface to create the
///     request content stream and data types of an HTTP request.
/// </summary>
internal interface IRequestParseable<T>
{
    T? RequestContent { get; set; }
    /// <summary>
    /// Turns RequestContent into the HTTP body; any failure is stored in RequestParseException
    /// rather than thrown.
    /// </summary>
    void ParseToRequestBody();
    string? RequestParsedContent { get; }
    bool RequestParsingIsComplete { get; }
    Exception? RequestParseException { get; }
    void ClearRequestParsedCache();
}

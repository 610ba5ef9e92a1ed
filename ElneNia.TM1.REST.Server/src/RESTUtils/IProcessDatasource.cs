namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A data source to be used as part of a TM1 Process.
/// </summary>
public interface IProcessDatasource
{
    /// <summary>
    /// The Ascii members apply only to text sources and the credentials only to sources that sign
    /// in.
    /// </summary>
    string? DatasourceType { get; set; }
    string? DataSourceNameForServer { get; set; }
    string? DataSourceNameForClient { get; set; }
    string? AsciiDecimalSeparator { get; set; }
    string? AsciiDelimiterChar { get; set; }
    string? AsciiDelimiterType { get; set; }
    /// <summary>
    /// The count of header lines to skip at the start of a text source.
    /// </summary>
    long AsciiHeaderRecords { get; set; }
    string? AsciiQuoteCharacter { get; set; }
    string? AsciiThousandSeparator { get; set; }
    string? Query { get; set; }
    string? UserName { get; set; }
    string? Password { get; set; }
}

/*
 * Plain data holder for a process data source that implements IProcessDatasource with settable
 * properties: the source type, the server and client names, the ASCII file options, the query and
 * the credentials. It has no logic and no validation.
 */
using ElneNia.TM1.REST.Server.Enums;
using ElneNia.TM1.REST.Server.Interfaces;
using ElneNia.Toolkit.Extensions;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    public class ProcessDatasource : IProcessDatasource
    {
        public string DatasourceType { set; get; }
        public string DataSourceNameForServer { set; get; }
        public string DataSourceNameForClient { set; get; }
        public string AsciiDecimalSeparator { set; get; }
        public string AsciiDelimiterChar { set; get; }
        public string AsciiDelimiterType { get; set; }
        /// <summary>
        /// Stored as a long, with no range check applied here.
        /// </summary>
        public long AsciiHeaderRecords { set; get; }
        public string AsciiQuoteCharacter { set; get; }
        public string AsciiThousandSeparator { set; get; }
        public string Query { set; get; }
        public string UserName { set; get; }
        public string Password { set; get; }
    }
}

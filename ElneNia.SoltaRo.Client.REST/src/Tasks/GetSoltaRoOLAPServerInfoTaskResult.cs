/*
 * Turns the OLAP server discovery reply into one OLAPServerConfigDto. Both constructors set the
 * same parser, so a result built with an exception still carries one.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Discovery;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoOLAPServerInfoTaskResult : RESTTaskResultBase, IResponseParseable<OLAPServerConfigDto>
    {
        public GetSoltaRoOLAPServerInfoTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoOLAPServerInfoResponseParser(logger);
        }

        public GetSoltaRoOLAPServerInfoTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoOLAPServerInfoResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<OLAPServerConfigDto> ResponseParser { get; }
    }
}

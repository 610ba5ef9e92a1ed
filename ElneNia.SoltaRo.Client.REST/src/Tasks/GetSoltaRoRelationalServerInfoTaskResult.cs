/*
 * Turns the relational server discovery reply into one RelationalServerConfigDto. Both
 * constructors create the same parser, so a result built from an exception exposes a parser just
 * like one built from a plain response.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Discovery;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoRelationalServerInfoTaskResult : RESTTaskResultBase, IResponseParseable<RelationalServerConfigDto>
    {
        public GetSoltaRoRelationalServerInfoTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoRelationalServerInfoResponseParser(logger);
        }

        public GetSoltaRoRelationalServerInfoTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoRelationalServerInfoResponseParser(logger);
        }

        /// <summary>
        /// Get-only, so the parser set in the constructor cannot be swapped later.
        /// </summary>
        public IResponseParser<RelationalServerConfigDto> ResponseParser { get; }
    }
}

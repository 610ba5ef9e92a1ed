/*
 * Turns the application server discovery reply into one AppServerConfigDto. Both constructors set
 * the same parser, so it exists whether the result was built with or without an exception.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using System.Net.Http;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoAppServerInfoTaskResult : RESTTaskResultBase, IResponseParseable<AppServerConfigDto>
    {
        public GetSoltaRoAppServerInfoTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAppServerInfoResponseParser(logger);
        }

        public GetSoltaRoAppServerInfoTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoAppServerInfoResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<AppServerConfigDto> ResponseParser { get; }
    }
}

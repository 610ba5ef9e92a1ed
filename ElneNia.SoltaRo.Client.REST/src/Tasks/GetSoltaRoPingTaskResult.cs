/*
 * Turns the reply to the ping request into a string. Both constructors set the same parser, so
 * ResponseParser is there whether or not an exception was recorded.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoPingTaskResult : RESTTaskResultBase, IResponseParseable<string>
    {
        public GetSoltaRoPingTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoPingResponseParser(logger);
        }

        public GetSoltaRoPingTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoPingResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<string> ResponseParser { get; }
    }
}

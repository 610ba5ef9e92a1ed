/*
 * Turns the reply to the who-am-I request into a string. Both constructors set the same parser, so
 * ResponseParser is present whether or not the result carries an exception.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoWhoAmITaskResult : RESTTaskResultBase, IResponseParseable<string>
    {
        public GetSoltaRoWhoAmITaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoWhoAmIResponseParser(logger);
        }

        public GetSoltaRoWhoAmITaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoWhoAmIResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<string> ResponseParser { get; }
    }
}

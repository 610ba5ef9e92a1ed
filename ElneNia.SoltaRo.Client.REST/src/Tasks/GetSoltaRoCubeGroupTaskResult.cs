/*
 * Turns a single entry-group reply into one EntryGroupDto. Both constructors set the same parser,
 * so a result created with an exception still exposes a parser.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using System.Net.Http;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoCubeGroupTaskResult : RESTTaskResultBase, IResponseParseable<EntryGroupDto>
    {
        public GetSoltaRoCubeGroupTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoCubeGroupResponseParser(logger);
        }

        public GetSoltaRoCubeGroupTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoCubeGroupResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<EntryGroupDto> ResponseParser { get; }
    }
}

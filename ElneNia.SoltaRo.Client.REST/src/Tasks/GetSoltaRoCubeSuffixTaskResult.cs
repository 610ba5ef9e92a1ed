/*
 * Turns a single entry-suffix reply into one EntrySuffixDto. Both constructors set the same
 * parser, so ResponseParser is present even when the result was built with an exception.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using System.Net.Http;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoCubeSuffixTaskResult : RESTTaskResultBase, IResponseParseable<EntrySuffixDto>
    {
        public GetSoltaRoCubeSuffixTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoCubeSuffixResponseParser(logger);
        }

        public GetSoltaRoCubeSuffixTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoCubeSuffixResponseParser(logger);
        }

        /// <summary>
        /// Get-only; fixed at construction.
        /// </summary>
        public IResponseParser<EntrySuffixDto> ResponseParser { get; }
    }
}

using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using System.Net.Http;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    /// <summary>
    /// Parses a single SoltaRoCubeDto. Both constructors set the same parser, so a result built
    /// from an exception still exposes one.
    /// </summary>
    public class GetSoltaRoCubeTaskResult : RESTTaskResultBase, IResponseParseable<SoltaRoCubeDto>
    {
        public GetSoltaRoCubeTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoCubeResponseParser(logger);
        }

        public GetSoltaRoCubeTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoCubeResponseParser(logger);
        }

        public IResponseParser<SoltaRoCubeDto> ResponseParser { get; }

    }
}

using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    /// <summary>
    /// Parses a single SoltaRoUserDto. Both constructors set the same parser, so a result built
    /// from an exception still exposes one.
    /// </summary>
    public class GetSoltaRoUserTaskResult : RESTTaskResultBase, IResponseParseable<SoltaRoUserDto>
    {
        public GetSoltaRoUserTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoUserResponseParser(logger);
        }

        public GetSoltaRoUserTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
            ResponseParser = new SoltaRoUserResponseParser(logger);
        }

        public IResponseParser<SoltaRoUserDto> ResponseParser { get; }
    }
}

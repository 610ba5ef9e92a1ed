using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    /// <summary>
    /// Parses a list of SoltaRoUserDto. Both constructors set the same parser, so a result
    /// built from an exception still exposes one.
    /// </summary>
    public class GetAllSoltaRoUsersTaskResult : RESTTaskResultBase, IResponseParseable<List<SoltaRoUserDto>>
    {
        public GetAllSoltaRoUsersTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAllUsersResponseParser(logger);
        }

        public GetAllSoltaRoUsersTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoAllUsersResponseParser(logger);
        }

        public IResponseParser<List<SoltaRoUserDto>> ResponseParser { get; }
    }
}

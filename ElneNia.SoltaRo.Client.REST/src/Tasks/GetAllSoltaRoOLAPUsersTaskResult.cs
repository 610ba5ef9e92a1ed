/*
 * Turns the reply to the OLAP user request into a list of OLAPUserDto. Both constructors set the
 * same parser, so ResponseParser exists whether or not an exception came with the response.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoOLAPUsersTaskResult : RESTTaskResultBase, IResponseParseable<List<OLAPUserDto>>
    {
        public GetAllSoltaRoOLAPUsersTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAllOLAPUsersResponseParser(logger);
        }

        public GetAllSoltaRoOLAPUsersTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoAllOLAPUsersResponseParser(logger);
        }

        /// <summary>
        /// Get-only, so the parser chosen at construction cannot be changed later.
        /// </summary>
        public IResponseParser<List<OLAPUserDto>> ResponseParser { get; }
    }
}

/*
 * Turns the reply to the OLAP cube-name request into a plain list of strings. Both constructors
 * create the same parser, so a result built with an exception exposes one just as a normal result
 * does.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoOLAPCubeNamesTaskResult : RESTTaskResultBase, IResponseParseable<List<string>>
    {
        public GetAllSoltaRoOLAPCubeNamesTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAllOLAPCubeNamesResponseParser(logger);
        }

        public GetAllSoltaRoOLAPCubeNamesTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoAllOLAPCubeNamesResponseParser(logger);
        }

        /// <summary>
        /// Get-only; assigned once in either constructor and never replaced.
        /// </summary>
        public IResponseParser<List<string>> ResponseParser { get; }
    }
}

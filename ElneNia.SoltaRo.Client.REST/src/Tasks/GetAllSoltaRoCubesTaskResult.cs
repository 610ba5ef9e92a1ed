/*
 * Turns the reply to the cube listing into a list of CubeDefinitionDto through its parser. Both
 * constructors create the same parser, whether the result holds only a response or a response with
 * an exception.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoCubesTaskResult : RESTTaskResultBase, IResponseParseable<List<CubeDefinitionDto>>
    {
        public GetAllSoltaRoCubesTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAllCubesResponseParser(logger);
        }

        public GetAllSoltaRoCubesTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoAllCubesResponseParser(logger);
        }

        /// <summary>
        /// Get-only, so the parser set in the constructor stays fixed for the life of the result.
        /// </summary>
        public IResponseParser<List<CubeDefinitionDto>> ResponseParser { get; }
    }
}

/*
 * Turns the reply to the entry-group listing into a list of EntryGroupDto through its parser. Both
 * constructors create the same parser, whether they are built from a received response or from one
 * that failed with an exception.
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
    public class GetAllSoltaRoCubeGroupsTaskResult : RESTTaskResultBase, IResponseParseable<List<EntryGroupDto>>
    {
        public GetAllSoltaRoCubeGroupsTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception)
            : base(logger, response, exception)
        {
            ResponseParser = new SoltaRoAllCubeGroupsResponseParser(logger);
        }

        public GetAllSoltaRoCubeGroupsTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new SoltaRoAllCubeGroupsResponseParser(logger);
        }

        /// <summary>
        /// Get-only, so the parser chosen in the constructor cannot be replaced afterwards, and it
        /// is never null after construction.
        /// </summary>
        public IResponseParser<List<EntryGroupDto>> ResponseParser { get; }
    }
}

/*
 * Requests the cube definitions with a GET on the fixed relative path configuration/cubes. The
 * path takes no arguments, so nothing needs encoding.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoCubesTask : RESTGetTaskBase
    {
        public GetAllSoltaRoCubesTask(ILogger logger, IConnection connection, string id) : base(logger, connection, id, "configuration/cubes")
        {
        }
    }
}

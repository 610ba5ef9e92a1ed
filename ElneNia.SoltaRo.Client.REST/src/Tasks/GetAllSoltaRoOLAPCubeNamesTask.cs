/*
 * Requests the OLAP cube names with a GET on the fixed path configuration/olapcubes. No argument
 * goes into the path, so no encoding is applied.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoOLAPCubeNamesTask : RESTGetTaskBase
    {
        public GetAllSoltaRoOLAPCubeNamesTask(ILogger logger, IConnection connection, string id)
            : base(logger, connection, id, "configuration/olapcubes")
        {
        }
    }
}

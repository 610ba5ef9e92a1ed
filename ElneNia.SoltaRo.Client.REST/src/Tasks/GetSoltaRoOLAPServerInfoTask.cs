/*
 * Fetches the OLAP server information with a GET on the fixed path discovery/olap. No caller value
 * enters the path, so nothing is encoded.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using ElneNia.SoltaRo.Client.Services;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoOLAPServerInfoTask : RESTGetTaskBase
    {
        public GetSoltaRoOLAPServerInfoTask(ILogger logger, IConnection connection, string id) : base(logger, connection, id, "discovery/olap")
        {
        }
    }
}

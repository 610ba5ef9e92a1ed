/*
 * Fetches the relational database server information with a GET on the fixed path discovery/rdb.
 * Nothing from the caller goes into the path, so no encoding happens.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Discovery;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoRelationalServerInfoTask : RESTGetTaskBase
    {
        public GetSoltaRoRelationalServerInfoTask(ILogger logger, IConnection connection, string id)
            : base(logger, connection, id, "discovery/rdb")
        {
        }
    }
}

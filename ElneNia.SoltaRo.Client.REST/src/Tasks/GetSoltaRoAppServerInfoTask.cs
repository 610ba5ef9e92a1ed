/*
 * Fetches the application server information with a GET on the fixed path discovery/app, with no
 * parameters.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoAppServerInfoTask : RESTGetTaskBase
    {
        public GetSoltaRoAppServerInfoTask(ILogger logger, IConnection connection, string id) : base(logger, connection, id, "discovery/app")
        {
        }
    }
}

/*
 * Sends a GET to the fixed path security/whoami. It takes no parameters, so nothing is encoded.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoWhoAmITask : RESTGetTaskBase
    {
        public GetSoltaRoWhoAmITask(ILogger logger, IConnection connection, string id) : base(logger, connection, id, "security/whoami")
        {
        }
    }
}

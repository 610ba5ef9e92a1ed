/*
 * Requests the OLAP user list with a GET on the fixed path security/olapusers. The path carries no
 * parameters, so nothing needs encoding.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoOLAPUsersTask : RESTGetTaskBase
    {
        public GetAllSoltaRoOLAPUsersTask(ILogger logger, IConnection connection, string id)
            : base(logger, connection, id, "security/olapusers")
        {
        }
    }
}

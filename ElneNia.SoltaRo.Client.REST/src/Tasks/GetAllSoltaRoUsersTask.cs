/*
 * Requests the user list with a GET on the fixed path security/users. No caller value is placed in
 * the path.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoUsersTask : RESTGetTaskBase
    {
        public GetAllSoltaRoUsersTask(ILogger logger, IConnection connection, string id)
            : base(logger, connection, id, "security/users")
        {
        }
    }
}

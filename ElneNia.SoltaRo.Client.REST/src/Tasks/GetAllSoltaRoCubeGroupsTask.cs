/*
 * Requests all entry groups of one cube with a GET. The cube name is placed in the path as '='
 * plus URL-safe Base64 by EncodeForUrlString.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Utils;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoCubeGroupsTask : RESTGetTaskBase
    {
        public GetAllSoltaRoCubeGroupsTask(ILogger logger, IConnection connection, string id, string cubeName) : base(logger, connection, id, $@"configuration/cubes/{cubeName.EncodeForUrlString()}/entrygroups")
        {
        }
    }
}

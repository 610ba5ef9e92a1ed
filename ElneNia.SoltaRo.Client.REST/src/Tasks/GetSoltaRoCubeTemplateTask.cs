/*
 * Requests the template for one cube with a GET. The cube name is encoded by EncodeForUrlString
 * into '=' plus URL-safe Base64.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoCubeTemplateTask : RESTGetTaskBase
    {
        public GetSoltaRoCubeTemplateTask(ILogger logger, IConnection connection, string id, string cubeName) : base(logger, connection, id, $@"configuration/cubetemplate/{cubeName.EncodeForUrlString()}")
        {
        }
    }
}

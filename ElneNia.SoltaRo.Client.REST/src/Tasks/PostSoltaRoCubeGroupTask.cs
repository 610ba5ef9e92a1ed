/*
 * Defines the POST task that creates an entry group in a cube's configuration.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoCubeGroupTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Posts to configuration/cubes/{cube}/entrygroups; the cube name is encoded, and the body
        /// comes from the caller.
        /// </summary>
        public PostSoltaRoCubeGroupTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"configuration/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/entrygroups", request)
        {
        }
    }
}

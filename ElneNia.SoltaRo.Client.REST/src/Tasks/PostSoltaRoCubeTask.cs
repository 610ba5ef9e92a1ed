/*
 * Defines the POST task that creates a cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoCubeTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Uses the fixed route configuration/cubes; unlike the per-cube tasks it takes no cube
        /// name, since nothing is inserted into the path.
        /// </summary>
        public PostSoltaRoCubeTask(
            ILogger logger,
            IConnection connection,
            string id,
            HttpContent request
        )
            : base(logger, connection, id, $"configuration/cubes", request)
        {
        }
    }
}

/*
 * Defines the POST task that creates an entry suffix for a cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoCubeSuffixTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// The route is configuration/cubes/{cube}/entrysuffixes with the encoded cube name; the
        /// reset task adds a suffix id segment to this path.
        /// </summary>
        public PostSoltaRoCubeSuffixTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"configuration/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/entrysuffixes", request)
        {
        }
    }
}

/*
 * Defines the POST task that creates a user.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoUserTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Targets the fixed route security/users, so the only variable part of the request is its
        /// content.
        /// </summary>
        public PostSoltaRoUserTask(
            ILogger logger,
            IConnection connection,
            string id,
            HttpContent request
        )
            : base(logger, connection, id, $"security/users", request)
        {
        }
    }
}

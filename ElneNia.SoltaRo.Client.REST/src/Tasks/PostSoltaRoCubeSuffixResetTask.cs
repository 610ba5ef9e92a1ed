/*
 * Defines the POST task that resets one entry suffix of a cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoCubeSuffixResetTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Both the cube name and the suffix id are encoded into
        /// configuration/cubes/{cube}/entrysuffixes/{suffix}/reset, and the body is a fixed empty
        /// JSON object, so no request object is needed.
        /// </summary>
        public PostSoltaRoCubeSuffixResetTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            string suffixId
        )
            : base(logger, connection, id, $"configuration/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/entrysuffixes/{RESTUtils.EncodeForUrlString(suffixId)}/reset", new StringContent("{}"))
        {
        }
    }
}

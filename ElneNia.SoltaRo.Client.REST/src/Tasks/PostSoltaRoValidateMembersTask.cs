/*
 * Defines the POST task that validates members of a cube, with two flags carried in the query
 * string.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostSoltaRoValidateMembersTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// The flags are formatted by bool.ToString, so includeAttributes true and
        /// validateAgainstConfig false give includeAttributes=True&amp;validateAgainstConfig=False;
        /// the flags are not passed through the encoder.
        /// </summary>
        public PostSoltaRoValidateMembersTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            bool includeAttributes,
            bool validateAgainstConfig,
            HttpContent request
        )
            : base(logger, connection, id, $"data/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/members/validate?includeAttributes={includeAttributes}&validateAgainstConfig={validateAgainstConfig}", request)
        {
        }
    }
}

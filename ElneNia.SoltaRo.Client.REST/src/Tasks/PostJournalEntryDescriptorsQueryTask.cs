/*
 * Defines the POST task that queries the journal entry descriptors of one cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostJournalEntryDescriptorsQueryTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Targets journals/cubes/{cube}/query/descriptors; only the cube name is encoded, and the
        /// rest of the path is fixed.
        /// </summary>
        public PostJournalEntryDescriptorsQueryTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"journals/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/query/descriptors", request)
        {
        }
    }
}

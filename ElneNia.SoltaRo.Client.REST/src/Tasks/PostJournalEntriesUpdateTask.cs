/*
 * Defines the POST task that sends a batch of journal entry updates for one cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostJournalEntriesUpdateTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// Builds the route journals/cubes/{cube}/batchupdate from the encoded cube name and hands
        /// it, with the caller's content, to RESTPostTaskBase.
        /// </summary>
        public PostJournalEntriesUpdateTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"journals/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/batchupdate", request)
        {
        }
    }
}

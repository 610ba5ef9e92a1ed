/*
 * Defines the POST task that runs a journal entries query against one cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostJournalEntriesQueryTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// The route is journals/cubes/{cube}/query/entries, with the cube name passed through
        /// RESTUtils.EncodeForUrlString before it goes into the path; the body is the caller's
        /// prepared content.
        /// </summary>
        public PostJournalEntriesQueryTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"journals/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/query/entries", request)
        {
        }
    }
}

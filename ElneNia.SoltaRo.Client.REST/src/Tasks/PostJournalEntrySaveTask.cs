/*
 * Defines the POST task that saves one journal entry into a cube.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class PostJournalEntrySaveTask
        : RESTPostTaskBase
    {
        /// <summary>
        /// The route is journals/cubes/{cube}/saveentry, built from the encoded cube name; the
        /// content is used as given.
        /// </summary>
        public PostJournalEntrySaveTask(
            ILogger logger,
            IConnection connection,
            string id,
            string cubeName,
            HttpContent request
        )
            : base(logger, connection, id, $"journals/cubes/{RESTUtils.EncodeForUrlString(cubeName)}/saveentry", request)
        {
        }
    }
}

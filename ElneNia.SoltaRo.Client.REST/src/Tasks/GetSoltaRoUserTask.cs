/*
 * Sends a GET on a relative path that the caller supplies whole. Unlike the other tasks, it
 * encodes nothing, so any names inside query must already be URL-safe.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;


using ElneNia.SoltaRo.Client.REST.Connections;

using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetSoltaRoUserTask : RESTGetTaskBase
    {
        public GetSoltaRoUserTask(ILogger logger, IConnection connection, string id, string query) : base(logger, connection, id, query)
        {
        }
    }
}

/*
 * Requests all entry suffixes of one cube with a GET. The cube name goes into the path as '=' plus
 * URL-safe Base64, or as an empty segment when it is null.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Utils;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetAllSoltaRoCubeSuffixesTask : RESTGetTaskBase
    {
        public GetAllSoltaRoCubeSuffixesTask(ILogger logger, IConnection connection, string id, string cubeName) : base(logger, connection, id, $@"configuration/cubes/{cubeName.EncodeForUrlString()}/entrysuffixes")
        {
        }
    }
}

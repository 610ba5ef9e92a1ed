/*
 * Deletes one entry group of a cube through the base delete task. The cube name and the group name
 * each go into the path as '=' plus URL-safe Base64, so spaces, slashes or quotes in them cannot
 * break the URL.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Client.REST.Utils;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class DeleteSoltaRoCubeGroupTask : RESTDeleteTaskBase
    {
        public DeleteSoltaRoCubeGroupTask(ILogger logger, IConnection connection, string id, string cubeName, string groupName) : base(logger, connection, id, $@"configuration/cubes/{cubeName.EncodeForUrlString()}/entrygroups/{groupName.EncodeForUrlString()}")
        {
        }
    }
}

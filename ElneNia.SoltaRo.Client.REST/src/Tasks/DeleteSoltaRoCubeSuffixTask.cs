/*
 * Deletes one entry suffix of a cube through the base delete task. The cube name and the suffix id
 * are each encoded by EncodeForUrlString, so a null value becomes an empty path segment rather
 * than an exception.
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
    public class DeleteSoltaRoCubeSuffixTask : RESTDeleteTaskBase
    {
        public DeleteSoltaRoCubeSuffixTask(ILogger logger, IConnection connection, string id, string cubeName, string suffixId) : base(logger, connection, id, $@"configuration/cubes/{cubeName.EncodeForUrlString()}/entrysuffixes/{suffixId.EncodeForUrlString()}")
        {
        }
    }
}

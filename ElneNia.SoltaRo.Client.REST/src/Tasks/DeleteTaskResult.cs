/*
 * Wraps the response of a delete request, or the exception it failed with, in the shared result
 * base. Unlike the read results, it attaches no response parser, since nothing is read back.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Connections;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class DeleteTaskResult : RESTTaskResultBase
    {
        public DeleteTaskResult(ILogger logger, HttpResponseMessage response, System.Exception exception) : base(logger, response, exception)
        {
        }

        public DeleteTaskResult(ILogger logger, HttpResponseMessage response) : base(logger, response)
        {
        }
    }
}

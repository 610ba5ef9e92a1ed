/*
 * Deletes one journal entry through the base delete task. The cube name and the entry number each
 * become a path segment of '=' plus URL-safe Base64, made by EncodeForUrlString.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Utils;
using Microsoft.Extensions.Logging;


namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class DeleteJournalEntryTask : RESTDeleteTaskBase
    {
        public DeleteJournalEntryTask(ILogger logger, IConnection connection, string id, string cubeName, string entryNumber) 
            : base(logger, connection, id, $@"journals/cubes/{cubeName.EncodeForUrlString()}/entries/{entryNumber.EncodeForUrlString()}")
        {
        }
    }
}

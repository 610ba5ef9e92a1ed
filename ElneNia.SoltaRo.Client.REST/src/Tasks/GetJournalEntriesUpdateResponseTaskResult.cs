/*
 * Holds the response of a journal batch update, passing the response and any exception to
 * RESTTaskResultBase, and supplies a parser that reads the body as a list of update result DTOs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetJournalEntriesUpdateResponseTaskResult
        : RESTTaskResultBase,
            IResponseParseable<List<JournalEntryUpdateResultDto>>
    {
        public GetJournalEntriesUpdateResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response,
            Exception exception
        )
            : base(logger, response, exception)
        {
            ResponseParser = new JournalEntriesUpdateResponseParser(logger);
        }

        public GetJournalEntriesUpdateResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response
        )
            : base(logger, response)
        {
            // Uses the same parser type as the exception-taking constructor, so callers parse the
            // result the same way whichever constructor was used.
            ResponseParser = new JournalEntriesUpdateResponseParser(logger);
        }

        public IResponseParser<List<JournalEntryUpdateResultDto>> ResponseParser { get; }
    }
}

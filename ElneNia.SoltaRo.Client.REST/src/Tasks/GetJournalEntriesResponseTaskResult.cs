/*
 * Wraps a journal entries query response, with or without a failure exception, and exposes a
 * parser that reads the body as a list of journal entry DTOs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetJournalEntriesResponseTaskResult
        : RESTTaskResultBase,
            IResponseParseable<List<JournalEntryDto>>
    {
        public GetJournalEntriesResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response,
            Exception exception
        )
            : base(logger, response, exception)
        {
            // The parser is built in each constructor and only there, so it exists even when an
            // exception was passed in.
            ResponseParser = new JournalEntriesQueryResponseParser(logger);
        }

        public GetJournalEntriesResponseTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new JournalEntriesQueryResponseParser(logger);
        }

        public IResponseParser<List<JournalEntryDto>> ResponseParser { get; }
    }
}

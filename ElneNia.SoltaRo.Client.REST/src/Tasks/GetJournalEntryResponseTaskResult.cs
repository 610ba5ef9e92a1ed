/*
 * Wraps the response for a single journal entry and offers a parser that reads the body as one
 * JournalEntryDto rather than a list.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetJournalEntryResponseTaskResult
        : RESTTaskResultBase,
            IResponseParseable<JournalEntryDto>
    {
        public GetJournalEntryResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response,
            Exception exception
        )
            : base(logger, response, exception)
        {
            ResponseParser = new JournalEntryResponseParser(logger);
        }

        public GetJournalEntryResponseTaskResult(ILogger logger, HttpResponseMessage response)
            : base(logger, response)
        {
            ResponseParser = new JournalEntryResponseParser(logger);
        }

        /// <summary>
        /// Get-only and assigned in both constructors, so each result object holds its own new
        /// parser.
        /// </summary>
        public IResponseParser<JournalEntryDto> ResponseParser { get; }
    }
}

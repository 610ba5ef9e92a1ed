/*
 * Pairs a raw HTTP response, and optionally the exception raised while getting it, with a parser
 * that turns the body into a list of journal entry descriptor DTOs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Parsers;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public class GetJournalDescriptorsResponseTaskResult
        : RESTTaskResultBase,
            IResponseParseable<List<JournalEntryDescriptorDto>>
    {
        public GetJournalDescriptorsResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response,
            Exception exception
        )
            : base(logger, response, exception)
        {
            // Both constructors create their own parser from the same logger as the base, so
            // ResponseParser is set whichever constructor built the object and cannot be replaced
            // later.
            ResponseParser = new JournalEntryDescriptorsQueryResponseParser(logger);
        }

        public GetJournalDescriptorsResponseTaskResult(
            ILogger logger,
            HttpResponseMessage response
        )
            : base(logger, response)
        {
            ResponseParser = new JournalEntryDescriptorsQueryResponseParser(logger);
        }

        public IResponseParser<List<JournalEntryDescriptorDto>> ResponseParser { get; }
    }
}

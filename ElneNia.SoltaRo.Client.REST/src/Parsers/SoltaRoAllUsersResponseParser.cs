/*
 * Turns the JSON body of a validated REST result into a list of user DTOs, logging at debug level
 * before and after deserialization. Any exception while reading or mapping the body is rethrown as
 * ResponseParseException. A failed validation throws one with no inner exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    using Microsoft.Extensions.Logging;

    public class SoltaRoAllUsersResponseParser : IResponseParser<List<SoltaRoUserDto>>
    {
        private readonly ILogger _logger;
        
        private SoltaRoAllUsersResponseParser() { }
        public SoltaRoAllUsersResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<List<SoltaRoUserDto>> ParseResponse(IRESTTaskResult result)
        {
            // This call is awaited without ConfigureAwait(false), unlike the body read below, so
            // its continuation resumes on the captured context if one exists.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Users json response.");

                    // The entire body is read into memory as one string before deserializing.
                    var allUsers = JsonConvert.DeserializeObject<List<SoltaRoUserDto>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Users json response complete.");

                    return allUsers;
                }
                catch (Exception exception)
                {
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}

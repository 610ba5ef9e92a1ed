/*
 * Turns a REST result into a list of entry-group DTOs. It first asks the result to validate
 * itself, then reads the body as a string and deserializes it with Json.NET. A validation failure
 * and any read or deserialize exception both surface as ResponseParseException, so callers catch
 * one type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoAllCubeGroupsResponseParser : IResponseParser<List<EntryGroupDto>>
    {
        private readonly ILogger _logger;
        
        private SoltaRoAllCubeGroupsResponseParser() { }
        public SoltaRoAllCubeGroupsResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<List<EntryGroupDto>> ParseResponse(IRESTTaskResult result)
        {
            // Validation runs before the body is read, so a non-success response never reaches the
            // deserializer.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cube Entry Groups json response.");

                    // A body holding the JSON literal null deserializes to a null list rather than
                    // throwing.
                    var allGroups = JsonConvert.DeserializeObject<List<EntryGroupDto>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cube Entry Groups json response complete.");

                    return allGroups;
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

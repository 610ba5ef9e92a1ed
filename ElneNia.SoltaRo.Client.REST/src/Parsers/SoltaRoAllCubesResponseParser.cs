/*
 * Parses the body of a REST result into a list of cube definitions. ValidateResult gates the work,
 * and when it passes the raw string content is read and handed to Json.NET. The two debug messages
 * bracket the read and deserialize step, so a missing "complete" entry points at a read or JSON
 * failure.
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
    public class SoltaRoAllCubesResponseParser : IResponseParser<List<CubeDefinitionDto>>
    {
        private readonly ILogger _logger;
        
        private SoltaRoAllCubesResponseParser() { }

        public SoltaRoAllCubesResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<List<CubeDefinitionDto>> ParseResponse(IRESTTaskResult result)
        {
            // For results derived from RESTTaskResultBase the verdict is cached, so an earlier
            // check makes this call cheap.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cubes json response.");

                    var allCubes = JsonConvert.DeserializeObject<List<CubeDefinitionDto>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cubes json response complete.");

                    return allCubes;
                }
                catch (Exception exception)
                {
                    // Catching Exception turns a malformed body, a read failure and a null
                    // ResponseMessage into the same exception type.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}

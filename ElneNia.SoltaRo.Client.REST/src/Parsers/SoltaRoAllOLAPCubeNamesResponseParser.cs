/*
 * Parses a validated REST result whose body is a JSON array of strings into a list of cube names.
 * Unlike the DTO parsers it needs no data-contract namespace, because the element type is plain
 * string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoAllOLAPCubeNamesResponseParser : IResponseParser<List<string>>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Being private, this constructor forces outside code through the logger-taking
        /// constructor.
        /// </summary>
        private SoltaRoAllOLAPCubeNamesResponseParser() { }

        public SoltaRoAllOLAPCubeNamesResponseParser(ILogger logger)
        {
            
            _logger = logger;
        }
        public async Task<List<string>> ParseResponse(IRESTTaskResult result)
        {
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing OLAP cube names json response.");

                    // A body of ["A","B"] yields a two-element list. An object element makes
                    // Json.NET throw, and the catch below wraps that error.
                    var allCubes = JsonConvert.DeserializeObject<List<string>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing OLAP cube names json response complete.");

                    return allCubes;
                }
                catch (Exception exception)
                {
                    // The inner exception keeps the Json.NET or I/O error for diagnosis.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}

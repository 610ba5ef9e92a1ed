/*
 * Deserializes a validated REST result into a list of OLAP user DTOs. If validation fails, the
 * method throws without reading the body. Otherwise the whole content is buffered into a string
 * before Json.NET maps it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoAllOLAPUsersResponseParser : IResponseParser<List<OLAPUserDto>>
    {
        private readonly ILogger _logger;

        private SoltaRoAllOLAPUsersResponseParser() { }

        public SoltaRoAllOLAPUsersResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<List<OLAPUserDto>> ParseResponse(IRESTTaskResult result)
        {
            // For results built on RESTTaskResultBase, false covers both a non-success status and
            // a stored transport exception.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing OLAP Users json response.");

                    var allUsers = JsonConvert.DeserializeObject<List<OLAPUserDto>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing OLAP Users json response complete.");

                    return allUsers;
                }
                catch (Exception exception)
                {
                    // Any failure after validation leaves this method only as
                    // ResponseParseException.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}

using System.Net.Http;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Client.REST.Tasks;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Response parser to package the error response from the server into a
    /// SoltaRo rest error message data transfer object.
    /// </summary>
    public class RESTErrorResponseParser : IResponseParser<RESTErrorMessage>
    {
        /// <summary>
        /// Deserializes the result from the http response message and returns the error message
        /// contained in the serialized response.
        /// </summary>
        /// <param name="response">The http response message that contains the response to parse.</param>
        /// <returns>The rest error message Dto that was returned</returns>
        public async Task<RESTErrorMessage> ParseResponse(HttpResponseMessage response)
        {
            // The body is taken verbatim as the message, with no JSON parsing and no validation
            // first, so any error format is accepted.
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty or whitespace-only body gives null rather than an error object, so callers
            // must handle null.
            if(!string.IsNullOrWhiteSpace(responseBody))
                return new RESTErrorMessage()
                    {ErrorCode = (int) response.StatusCode, ErrorMessage = responseBody};

            return null;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the error message
        /// contained in the serialized response.
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The rest error message Dto that was returned</returns>
        public async Task<RESTErrorMessage> ParseResponse(IRESTTaskResult result)
        {
            // This behaves the same as the overload above, but reads the response held by the task
            // result.
            var responseBody = await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body of only whitespace counts as no error details and returns null.
            if(!string.IsNullOrWhiteSpace(responseBody))
                return new RESTErrorMessage()
                {
                    ErrorCode = (int) result.ResponseMessage.StatusCode, ErrorMessage = responseBody
                };

            return null;
        }
    }
}

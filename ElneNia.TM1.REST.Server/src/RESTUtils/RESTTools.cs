/*
 * Shared helpers for the REST layer. They build and send HTTP requests with optional async and
 * no-metadata headers, read async results, turn failed tasks into exceptions, and escape names for
 * URLs, JSON and MDX. The list count path runs a SimpleListCountGetTask, parses it, checks it with
 * CheckForAndThrowRestResponseException and then disposes it. The Parse and Clear helpers target
 * task interfaces whose generic argument is unknown at compile time, so they find the interface by
 * reflection and call it through dynamic.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.RESTTasks.GetTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    public static class RESTTools
    {
        /// <summary>
        /// Both names go through StripSpacesFromString and then ToLowerInvariant before comparing,
        /// so case never matters: "Sales" equals "SALES".
        /// </summary>
        public static bool TM1Equals(this string objectName1, string objectName2)
        {
            //Neither TM1 nor REST API seems to trim spaces on key entry, so trimming spaces before comparison
            string trimmedObjectName1 = StringHelperFunctions.StripSpacesFromString(objectName1).ToLowerInvariant();
            string trimmedObjectName2 = StringHelperFunctions.StripSpacesFromString(objectName2).ToLowerInvariant();
            return trimmedObjectName1.Equals(trimmedObjectName2);
        }

        //Use this method for a multi-use connection
        public static async Task<uint> GetListCountAsync(RESTConnection connection, string id, string query)
        {
            // GetListCountTask executes and parses the request, then GetListCountTaskCountAsync
            // checks the task for failure, reads the count and disposes the task.
            return await GetListCountTaskCountAsync(GetListCountTask(connection, id, query)).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks the calling thread until the count is ready. A failure from the check surfaces as
        /// its own exception, because GetResult does not wrap it in AggregateException.
        /// </summary>
        public static uint GetListCount(RESTConnection connection, string id, string query)
        {
            return GetListCountAsync(connection, id, query).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs with no cancellation token and parses without checking for failure;
        /// GetListCountTaskCountAsync does that check.
        /// </summary>
        internal static async Task<SimpleListCountGetTask> GetListCountTask(RESTConnection connection, string id, string query)
        {
            var count = new SimpleListCountGetTask()
            {
                Id = id,
                RESTQuery = query,
            };

            await count.ExecuteTask(connection).ConfigureAwait(false);

            count.ParseResponse();

            return count;
        }

        internal static async Task<uint> GetListCountTaskCountAsync(Task<SimpleListCountGetTask> getListCountResultTask)
        {
            var taskResult = await getListCountResultTask.ConfigureAwait(false);
            RESTTools.CheckForAndThrowRestResponseException(taskResult);

            // A missing parsed value yields 0 instead of an exception.
            uint result = taskResult.ParsedResponseValue.GetValueOrDefault();

            // The empty using block disposes the task right after its value is copied out. It is
            // reached only when the check above did not throw.
            using (taskResult) { };

            return result;
        }

        internal static uint GetListCountTaskCount(Task<SimpleListCountGetTask> getListCountResultTask)
        {
            return GetListCountTaskCountAsync(getListCountResultTask).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Example: a Location of "/api/v1/_async('ID1')" returns "ID1", and the lazy group stops
        /// at the first "')". A missing header, or a location without the pattern, returns null.
        /// </summary>
        public static string ExtractAsyncToken(HttpResponseMessage message)
        {
            // Retrieve token from message
            string location = message.Headers.Location?.OriginalString;

            // Exit on absent token
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }

            // Parse token from string
            Match tokenMatch = Regex.Match(location, @"_async\('(.*?)'\)");
            if (tokenMatch.Success)
            {
                return tokenMatch.Groups[1].Value;
            }

            // Return null if pattern was not found
            return null;
        }

        /// <summary>
        /// Does nothing for tasks that implement no IResponseParseable&lt;&gt; of any type
        /// argument. For the others, dynamic dispatch finds ParseResponse on the concrete task at
        /// run time.
        /// </summary>
        internal static void ParseTaskResponse(IRESTTask task)
        {
            if (task.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IResponseParseable<>)))
            {
                dynamic taskDim = task;

                taskDim.ParseResponse();
            }
        }

        /// <summary>
        /// Uses the same detection as ParseTaskResponse but calls ClearResponseParsedCache.
        /// </summary>
        internal static void ClearTaskResponseParsedCache(IRESTTask task)
        {
            if (task.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IResponseParseable<>)))
            {
                dynamic taskDim = task;

                taskDim.ClearResponseParsedCache();
            }
        }

        /// <summary>
        /// Uses the same detection against IRequestParseable&lt;&gt;. RESTFactory's PATCH path
        /// calls it after RequestContent has been set.
        /// </summary>
        internal static void ParseTaskRequestBody(IRESTTask task)
        {
            if (task.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IRequestParseable<>)))
            {
                dynamic taskDim = task;

                taskDim.ParseToRequestBody();
            }
        }

        internal static void ClearTaskRequestParsedCache(IRESTTask task)
        {
            if (task.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IRequestParseable<>)))
            {
                dynamic taskDim = task;

                taskDim.ClearRequestParsedCache();
            }
        }


        /// <summary>
        /// Returns null for blank input, for text that is not a JSON object, and for an object
        /// without an "error" property. Parse and conversion errors are caught here and also give
        /// null.
        /// </summary>
        public static RestErrorMessage ToErrorMessage(this string responseJson)
        {
            //Cycle through the props of the response string
            //In theory, only error responses should be cast to this type
            // These will be in the form
            //{
            //    "error": {
            //        "code": "494",
            //        "message": "Dimension 'ASDSS' does not exist."
            //    }
            //}

            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                try
                {
                    JObject responseJObject = JObject.Parse(responseJson);
                    if (responseJObject["error"] != null)
                    {
                        return responseJObject["error"].ToObject<RestErrorMessage>();
                    }
                }
                catch { /* Can't do much if it didn't work */ }
            }

            return null;
        }


        /// <summary>
        /// The checks run in a fixed order and the first failure throws: null task, failed
        /// ValidateTask, a captured response exception, then a parse exception reported through
        /// IHasResponseParseException. A task that passes all four returns normally.
        /// </summary>
        internal static void CheckForAndThrowRestResponseException(IRESTTask task)
        {
            if (task == null)
            {
                throw new RESTResponseException("No response was received from the server.");
            }

            // Check to see if task result itself has failure
            if (!task.ValidateTask())
            {
                Exception innerException = task.ResponseException;

                // could contain custom error response - load and assess!
                RestErrorMessage restErrorMessage = task.ResponseErrorMessage;
                // Example: code "494" with message "Dimension 'X' does not exist." gives "494:
                // Dimension 'X' does not exist.". A null code drops the colon and leaves only the
                // message.
                string customErrorMessage = restErrorMessage == null ? null : $"{restErrorMessage.ErrorCode}{( restErrorMessage.ErrorCode != null ? ": " : "" )}{restErrorMessage.ErrorMessage}";

                // A 401 with no server-supplied text becomes RESTNotLoggedInException. A 401 that
                // carries text becomes UnauthorizedAccessException with that text. Every other
                // failure becomes RESTResponseException, with the default text when no message was
                // found.
                if (task.ResponseMessage?.StatusCode == HttpStatusCode.Unauthorized && string.IsNullOrWhiteSpace(customErrorMessage))
                {
                    throw new RESTNotLoggedInException();
                }
                    
                else if (task.ResponseMessage?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw PackageRESTException<UnauthorizedAccessException>(customErrorMessage, innerException);
                }
                else
                {
                    throw PackageRESTException<RESTResponseException>(customErrorMessage, innerException);
                }
            }

            // Check to see if capturing the response had a problem
            if (task.ResponseException != null)
            {
                // Reached only when ValidateTask passed, so this covers a problem recorded while
                // reading a response that otherwise looked valid.
                throw PackageRESTException<RESTResponseException>("Failure capturing REST API response.", task.ResponseException);
            }

            // Check to see if parsing the response had a problem
            if (task is IHasResponseParseException parseNotifier)
            {
                if (parseNotifier.ResponseParseException != null)
                {
                    throw PackageRESTException<RESTResponseException>("Failure parsing REST API response.", parseNotifier.ResponseParseException);
                }
            }
        }

        /// <summary>
        /// Builds the exception through Activator, using a (string, Exception) constructor or a
        /// (string) constructor. If the type lacks the matching constructor, the call throws, and
        /// the fallback parameterless instance loses both the message and the inner exception. A
        /// null message becomes the generic default text.
        /// </summary>
        private static Exception PackageRESTException<TExceptionType>(string errorMessage, Exception innerException) where TExceptionType : Exception, new()
        {
            string customErrorOrDefault = errorMessage ?? "An unexpected REST API error occurred.";

            try
            {
                if (innerException != null)
                {
                    return Activator.CreateInstance(typeof(TExceptionType), customErrorOrDefault, innerException) as TExceptionType;
                }
                else
                {
                    return Activator.CreateInstance(typeof(TExceptionType), customErrorOrDefault) as TExceptionType;
                }
            }
            catch
            {
                return new TExceptionType();
            }
        }

        /// <summary>
        /// With ResponseHeadersRead, SendAsync completes as soon as headers arrive, so the body is
        /// still unread and the caller is left with the response and its disposal.
        /// </summary>
        public static async Task<HttpResponseMessage> ExecuteGetQuery(this HttpClient client, string query, CancellationToken cancelToken, bool disableETags = true, bool sendAsync = false)
        {
            HttpRequestMessage getMessage = GetQueryRequestMessage(HttpMethod.Get, query, disableETags, sendAsync);

            return await client.SendAsync(getMessage, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> ExecutePostQuery(HttpClient client, string query, HttpContent requestBody, CancellationToken cancelToken, bool disableETags = true, bool sendAsync = false)
        {
            HttpRequestMessage postMessage = GetQueryRequestMessage(HttpMethod.Post, requestBody, query, disableETags, sendAsync);

            return await client.SendAsync(postMessage, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> ExecutePatchQuery(HttpClient client, string query, HttpContent requestBody, CancellationToken cancelToken, bool disableETags = true, bool sendAsync = false)
        {
            HttpRequestMessage patchMessage = GetQueryRequestMessage(new HttpMethod("PATCH"), requestBody, query, disableETags, sendAsync);

            return await client.SendAsync(patchMessage, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> ExecuteDeleteQuery(this HttpClient client, string query, CancellationToken cancelToken, bool disableETags = true, bool sendAsync = false)
        {
            // Create Initial DELETE Request
            HttpRequestMessage deleteMessage = GetQueryRequestMessage(HttpMethod.Delete, query, disableETags, sendAsync);

            // Request Response for DELETE Request
            return await client.SendAsync(deleteMessage, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Headers come from the bodiless overload, and the content, which may be null, is attached
        /// last.
        /// </summary>
        private static HttpRequestMessage GetQueryRequestMessage(HttpMethod method, HttpContent body, string query, bool disableETags, bool sendAsync)
        {
            HttpRequestMessage message = GetQueryRequestMessage(method, query, disableETags, sendAsync);
            message.Content = body;
            return message;
        }

        private static HttpRequestMessage GetQueryRequestMessage(HttpMethod method, string query, bool disableETags, bool sendAsync)
        {
            // Create Query Request
            HttpRequestMessage queryMessage = new HttpRequestMessage(method, query);

            // Under the OData Prefer header, respond-async lets the server accept the request and
            // deliver the result later. The Location of such a reply is what ExtractAsyncToken
            // reads.
            if (sendAsync)
            {
                // Add Header for Asynchronous Execution ("Prefer: respond - async")
                queryMessage.Headers.Add("Prefer", "respond-async");
            }
            // odata.metadata=none asks the server to leave control information such as @odata.etag
            // out of the JSON.
            if (disableETags)
            {
                // Don't request eTags in responses
                queryMessage.Headers.Add("Accept", "application/json;odata.metadata=none");
            }

            return queryMessage;
        }

        /// <summary>
        /// Reads the first AsyncResult header value and takes its first three characters as a
        /// status code. Example: "201 Created" gives 201, HttpStatusCode.Created. A missing header,
        /// a value shorter than three characters, non-digits, or a number with no HttpStatusCode
        /// member such as 299 all give OK.
        /// </summary>
        public static HttpStatusCode ExtractAsyncResponseStatus(this HttpResponseMessage response)
        {
            response.Headers.TryGetValues("AsyncResult", out IEnumerable<string> asyncStatusList);
            string asyncStatus = asyncStatusList?.FirstOrDefault();

            // Try to process
            string statusCodeString = !string.IsNullOrEmpty(asyncStatus) && asyncStatus.Length >= 3 ? asyncStatus.Substring(0, 3) : "200";
            HttpStatusCode returnStatus = HttpStatusCode.OK;
            if (int.TryParse(statusCodeString, out int statusCodeValue) && Enum.IsDefined(typeof(HttpStatusCode), statusCodeValue))
            {
                returnStatus = (HttpStatusCode)statusCodeValue;
            }

            return returnStatus;
        }

        /// <summary>
        /// An async result body can hold a whole HTTP response as text. When the body starts with
        /// "HTTP/" it is parsed as a response message and only that inner body is returned;
        /// otherwise the text is returned as read.
        /// </summary>
        public static async Task<string> GetAsyncResponseContent(this HttpResponseMessage response, CancellationToken cancelToken)
        {
            string requestString = await response.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);

            if (requestString.StartsWith("HTTP/"))
            {
                HttpResponseMessage message = await response.Content.ReadAsHttpResponseMessageAsync(cancelToken).ConfigureAwait(false);
                requestString = await message.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);
            }

            return requestString;
        }

        /// <summary>
        /// Single quotes are doubled first, as OData string literals require, and then the whole
        /// value is percent-encoded. Example: "Q1 Plan's" becomes "Q1 Plan''s" before escaping, and
        /// its space becomes %20. Null stays null.
        /// </summary>
        public static string EncodeEntityNameForUrlString(this string valueToConvert)
        {
            return valueToConvert == null ? null : Uri.EscapeDataString(valueToConvert.Replace("'", "''"));
        }

        /// <summary>
        /// JsonConvert.ToString returns a quoted, escaped JSON literal, and without includeQuotes
        /// the outer quotes are cut off. Example: a"b becomes a\"b. The empty string converts to a
        /// two-character literal and so returns empty.
        /// </summary>
        public static string ToJsonString(this string valueToConvert, bool includeQuotes = false)
        {
            string convertedString = JsonConvert.ToString(valueToConvert);

            if (includeQuotes) return convertedString;

            return (!string.IsNullOrWhiteSpace(convertedString) && convertedString.Length > 2)
                            ? convertedString.Substring(1, (convertedString.Length - 2))
                            : "";
        }

        /// <summary>
        /// The first character must be a letter, a letter number or an underscore, followed by at
        /// most 127 characters from the wider set, so names over 128 characters fail. Example:
        /// "_Sales1" passes, while "1Sales" and "Sales Cube" fail. A null name makes IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public static bool IsEntityNameOdataCompliant(string nameToCheck)
        {
            // See from OData standards, at https://docs.oasis-open.org/odata/odata-json-format/v4.01/odata-json-format-v4.01.html#_Toc38457829
            var regex = new Regex(@"^(?" + @"<ODataIdentifier>)([_\p{L}\p{Nl}][_\p{L}\p{Nl}\p{Nd}\p{Mn}\p{Mc}\p{Pc}\p{Cf}]{0,127})$");
            return regex.IsMatch(nameToCheck);
        }

        /// <summary>
        /// Reverses EncodeBracketedObjectNameForMdx: "A]]B" becomes "A]B". A null name throws
        /// NullReferenceException.
        /// </summary>
        public static string DecodeBracketedObjectNameForMdx(this string objectName)
        {
            return objectName.Replace("]]", "]");
        }

        /// <summary>
        /// Inside MDX brackets a closing bracket is written twice, so "A]B" becomes "A]]B" and can
        /// then be wrapped as [A]]B].
        /// </summary>
        public static string EncodeBracketedObjectNameForMdx(this string objectName)
        {
            return objectName.Replace("]", "]]");
        }

        //This method is used to ensure that certain characters, like "." and "/", are not unescaped by the Uri.ToString().
        public static void DontUnescapePathDotsAndSlashes(this Uri uri)
        {
            // The null check comes first and throws before any reflection runs.
            if (uri == null)
                throw new ArgumentNullException("uri");
            // Reads the Uri's private m_Syntax parser and clears one bit of that parser's private
            // m_Flags. If either field does not exist on the running framework, the method returns
            // with nothing changed, and any exception during the reflection is swallowed.
            try
            {
                //Dotnet Core interprets the dots and slashes as segment separators, so need to bypass unescaping by
                // disabling the UnEscapeDotsAndSlashes flag
                // See https://stackoverflow.com/questions/1957458/making-uri-unescapedatastring-not-un-escape-the-encoded-slashes-or-the-percent-s

                FieldInfo fieldInfo = uri.GetType().GetField("m_Syntax", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fieldInfo == null)
                {
                    return;
                }
                object instanceVal = fieldInfo.GetValue(uri);
                fieldInfo = typeof(UriParser).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fieldInfo == null)
                {
                    return;
                }
                var cachedFlags = (int)fieldInfo.GetValue(instanceVal);
                var newCachedFlags = cachedFlags & ~0x2000000;
                // The write happens only when the bit was set, so a parser whose bit is already
                // clear is left alone.
                if (cachedFlags != newCachedFlags)
                    fieldInfo.SetValue(instanceVal, newCachedFlags);
            }
            catch (Exception)
            {
                // Don't do anything if it doesn't work.  URI escape is a "safe" behavior that doesn't violate standards
                // so if it doesn't work, it doesn't work.
            }
        }
    }
}

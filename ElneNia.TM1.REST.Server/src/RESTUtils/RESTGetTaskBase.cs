/*
 * Runs one GET query against a REST connection's HTTP client and keeps the response message, its
 * body text, any parsed error message and any exception. ExecuteTask sends the request only while
 * ResponseIsComplete is false. Its finally block sets that flag whether the call succeeded or
 * threw, so later calls do nothing until Reset is called. ValidateTask reads the stored state, and
 * Reset or Dispose release the response.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
namespace ElneNia.TM1.REST.Server.RESTUtils
{

    internal abstract class RESTGetTaskBase : IRESTGetTask
    {

        /// <summary>
        /// Cached success flag of the response status. It stays null until ValidateTask sees a
        /// response and is cleared again by Reset.
        /// </summary>
        private bool? _responseCodeIsSuccess;

        protected RESTGetTaskBase()
        {
            // Starts every task incomplete, with no response, content, error or exception.
            Reset();
        }

        protected internal RESTGetTaskBase(string id, string query)
            : this()
        {
            Id = id;
            RESTQuery = query;
        }

        #region Properties

        public RESTConnection Connection { get; private set; }

        public string Id { get; set; }

        public string RESTQuery { get; set; }

        public bool DisableETags { get; set; }

        public HttpResponseMessage ResponseMessage { get; private set; }

        public string ResponseContent { get; private set; }

        public System.Exception ResponseException { get; private set; }

        public RestErrorMessage ResponseErrorMessage { get; private set; }

        public bool ResponseIsComplete { get; private set; }

        public virtual bool ValidateTask()
        {
            // Assigned only while still null, so a cached result survives later changes to
            // ResponseMessage until Reset. With no response it stays null and the task fails
            // validation.
            _responseCodeIsSuccess ??= ResponseMessage?.IsSuccessStatusCode;
            return ResponseIsComplete && (_responseCodeIsSuccess ?? false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Executes the task using the specified client connection.
        /// </summary>
        /// <param name="connection">The client connection used to execute the GET request.
        /// If <see langword="null"/>, no request is sent.</param>
        /// <param name="cancelToken">A cancellation token that can be used to cancel the operation.</param>
        /// <returns>A task that represents the asynchronous execution of the GET request. The response
        /// is stored in <see cref="ResponseMessage"/> and <see cref="ResponseContent"/>.</returns>
        public async Task ExecuteTask(RESTConnection connection, CancellationToken cancelToken = default)
        {
            Connection = connection;

            var authZClient = connection?.GetHttpClient();

            // Execute the get request
            if (!ResponseIsComplete && authZClient != null)
            {
                try
                {
                    if (SendAsync)
                    {
                        // Thrown inside the try, so it is stored in ResponseException and the task
                        // is still marked complete instead of the exception reaching the caller.
                        throw new NotImplementedException("Async requests aren't supported yet for Get operations.");
                    }

                    var fullURI = new Uri(authZClient.BaseAddress?.ToString() + RESTQuery);
                    RESTTools.DontUnescapePathDotsAndSlashes(fullURI);

                    ResponseMessage = await RESTTools.ExecuteGetQuery(authZClient, RESTQuery, cancelToken, DisableETags, false).ConfigureAwait(false);
                    //This is a workaround for incorrect charset definition returned by the server
                    if (ResponseMessage?.Content?.Headers?.ContentType?.CharSet?.ToLower().Contains("utf8") ?? false)
                        ResponseMessage.Content.Headers.ContentType.CharSet = "utf-8";

                    // ReadAsStringAsync decodes using the declared charset, so the charset rewrite
                    // above must run before this read.
                    ResponseContent = await ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The error message is parsed from any non-null body, whatever the status code
                    // was.
                    ResponseErrorMessage = ResponseContent switch { null => null, _ => RESTTools.ToErrorMessage(ResponseContent) };
                }
                catch (Exception e)
                {
                    ResponseException = e;
                }
                finally
                {
                    // Runs even after an exception or cancellation, so a failed attempt also
                    // counts as complete.
                    ResponseIsComplete = true;
                }
            }
        }

        public void Reset()
        {
            ResponseIsComplete = false;
            _responseCodeIsSuccess = default;
            ResponseException = null;
            ResponseErrorMessage = null;
            ClearResponseCache();
        }

        public void ClearResponseCache()
        {
            // Disposed before being dropped so the response content is released.
            ResponseMessage?.Dispose();
            ResponseMessage = null;
            ResponseContent = null;
            Connection = null;
        }

        #endregion

        #region IDisposable interface implementation

        public void Dispose()
        {
            // Releases only the response and connection; the completion flag, exception and error
            // message are kept.
            ClearResponseCache();
        }

        #endregion

        #region IPreferAsyncAware interface impelemntation

        public bool SendAsync { get; set; }

        public TimeSpan AsyncPollingInterval { get; set; }

        #endregion

    }


}

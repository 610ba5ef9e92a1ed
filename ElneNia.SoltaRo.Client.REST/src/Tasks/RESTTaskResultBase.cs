/*
 * Wraps an HTTP response, and optionally an exception from making the request, and decides once
 * whether the call succeeded. ValidateResult computes and caches that verdict, trying to parse the
 * error body on failure. The response parsers call it before they read content, and Dispose
 * releases the response message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Parsers;

namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public abstract class RESTTaskResultBase : IRESTTaskResult, IDisposable
    {
        #region Fields

        private bool _responseCodeIsSuccess;
        /// <summary>
        /// Once set, ValidateResult returns the cached verdict without rechecking, even if
        /// ResponseException changes later.
        /// </summary>
        private bool _responseParsingIsComplete;
        private readonly ILogger _logger;

        #endregion

        #region Properties

        public HttpResponseMessage ResponseMessage { get; private set; }
        public Exception ResponseException { get; internal set; }
        public IRESTError ResponseErrorMessage { get; internal set; }

        #endregion

        #region Construction

        protected RESTTaskResultBase(ILogger logger, HttpResponseMessage response, Exception exception) : this(logger,response)
        {
            ResponseException = exception;
        }

        protected RESTTaskResultBase(ILogger logger, HttpResponseMessage response)
        {
            _logger = logger;
            ResponseMessage = response;
        }

        #endregion
        
        #region Methods
        
        public virtual async Task<bool> ValidateResult()
        {
            if (!_responseParsingIsComplete)
            {
                // A 2xx status with no stored exception gives true. A 404 gives false, and so does
                // a null ResponseMessage, because the lifted comparison with true fails.
                _responseCodeIsSuccess = ResponseException == null && ResponseMessage?.IsSuccessStatusCode == true;

                if (!_responseCodeIsSuccess)
                {
                    //Attempt to parse error message if we can.
                    try
                    {
                        var parser = new RESTErrorResponseParser();
                        ResponseErrorMessage = await parser.ParseResponse(ResponseMessage);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogDebug(exception,$"Exception parsing Http response error message: '{exception}");
                        // This overwrites any exception passed to the constructor.
                        ResponseException = new ResponseParseException("Problem parsing Http response error message.", exception);
                    }
                }

                _responseParsingIsComplete = true;
            }

            return _responseCodeIsSuccess;
        }

        public void Dispose()
        {
            ResponseMessage?.Dispose();
            // After this, a first ValidateResult call returns false, and parsers reading Content
            // hit a null reference.
            ResponseMessage = null;
        }

        #endregion
    }
}

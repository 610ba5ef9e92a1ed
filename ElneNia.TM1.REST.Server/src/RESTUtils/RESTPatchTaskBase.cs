using Newtonsoft.Json;
using ElneNia.TM1.REST.AdminHost.RESTUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
	/// <summary>
	/// Shared run loop for PATCH requests: sends once, or for async sends starts the job and polls
	/// its status route until it stops answering 202.
	/// </summary>
	internal abstract class RESTPatchTaskBase : IRESTPatchTask
	{
		/// <summary>
		/// Cached by ValidateTask on first call; Reset clears it so a rerun is judged on its own
		/// response.
		/// </summary>
		private bool? _responseCodeIsSuccess;
		#region IRESTTask Implementation
		protected RESTPatchTaskBase()
		{
			Reset();
			SendAsync = false;
			AsyncPollingInterval = new TimeSpan(0, 0, 1);
			// Default empty JSON body so a task with no content still sends a valid request;
			// derived tasks replace it.
			RequestBody = new StringContent("");
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        protected internal RESTPatchTaskBase(string id, string query, bool sendAsync = false) : this()
        {
            Id = id;
            RESTQuery = query;
            SendAsync = sendAsync;
        }
        
        public RESTConnection Connection { get; private set; }
        public string Id { get; set; }
		public string RESTQuery { get; set; }
		public bool SendAsync { get; set; }
		public TimeSpan AsyncPollingInterval { get; set; }
		public bool DisableETags { get; set; }
		public HttpContent RequestBody { get; internal set; }
		public HttpResponseMessage ResponseMessage { get; private set; }
		public string ResponseContent { get; private set; }
		public Exception ResponseException { get; private set; }
		public RestErrorMessage ResponseErrorMessage { get; private set; }
		public bool ResponseIsComplete { get; private set; }

		/// <summary>
		/// This function can be overridden to support special validation requirements, but still using the default run-loop structure
		/// <para />
		/// However, for changing how the RESTBatch runs the task, ExecuteTask(RESTConnection connection, CancellationToken cancelToken) should be used instead
		/// </summary>
		/// <returns></returns>
		public virtual bool ValidateTask()
		{
			// Checked before ResponseIsComplete, so calling this before the response arrives
			// caches null, which later reads as failure until Reset.
			if (_responseCodeIsSuccess == null)
				_responseCodeIsSuccess = ResponseMessage?.IsSuccessStatusCode;

			return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
		}

		/// <summary>
		/// This function is called by RESTBatch to execute the task.
		/// <para/>
		/// This is not needed for defining new validation (see ValidateTask()), or defining request bodies (RequestBody).
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="cancelToken"></param>
		/// <returns></returns>
		public async Task ExecuteTask(RESTConnection connection, CancellationToken cancelToken)
        {
            this.Connection = connection;
            HttpClient client = Connection.GetHttpClient();
            // A task that already completed is skipped; Reset is needed to send it again.
            if (!ResponseIsComplete && client != null)
			{
				try
				{
					if (SendAsync)
					{
						// Applied to the full URI so dots and slashes in object names stay in the
						// path and are not collapsed.
						RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + RESTQuery));

						//For Send-Async requests, SDI.AdminHost executes the job in a task thread, pre-appends (PA 2.0.5-) or responds back with (PA 2.0.5+) a Result-Content-Location or Content-Location header with a route to a status polling action -- so it requests that in 2 steps: Assign the process to be run as a task, then request the status of that task.
						HttpResponseMessage startResponse = await RESTTools.ExecutePatchQuery(client, RESTQuery, RequestBody, cancelToken, DisableETags, true).ConfigureAwait(false);

						// A failed start falls through to the finally block with no
						// ResponseMessage, so ValidateTask reports failure with no error details.
						if (startResponse.IsSuccessStatusCode)
						{
							string asyncToken = RESTTools.ExtractAsyncToken(startResponse);
							string tokenQuery = "_async('" + asyncToken + "')";

							// Disposed before polling; only the extracted token route is kept.
							startResponse.Dispose();

							bool actionCompleted = false;

							// Waiting on a handle that is never set blocks the thread for the full
							// interval; cancellation only takes effect at the next GET.
							EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

							do
							{
								RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + tokenQuery));

								HttpResponseMessage currentResponse = await RESTTools.ExecuteGetQuery(client, tokenQuery, cancelToken, DisableETags, false).ConfigureAwait(false);

                                // 202 means the job is still running; any other code ends the
                                // loop, including errors from the status route itself.
                                if (currentResponse.StatusCode != HttpStatusCode.Accepted)
								{
                                    actionCompleted = true;

                                    // after the operation has completed we need to extract the status code in order to determine if an error has occurred.
                                    // currentResponse.Status = 200 in most cases, but = 400 if the operation return a 400-error code (and we otherwise
                                    // would not be able to distinguish, which according to the functional spec means we incorrectly return
                                    //  a SUCCESS to the user)
                                    System.Net.HttpStatusCode asyncResp = RESTTools.ExtractAsyncResponseStatus(currentResponse);
                                    string respString = await RESTTools.GetAsyncResponseContent(currentResponse, cancelToken);
                                    // The polling reply is normally 200 even when the job failed,
                                    // so its status is overwritten with the job's own code so
                                    // ValidateTask sees the failure.
                                    currentResponse.StatusCode = asyncResp;

                                    ResponseMessage = currentResponse;
                                    ResponseContent = respString;
                                    ResponseErrorMessage = ResponseContent == null ? null : RESTTools.ToErrorMessage(ResponseContent);
                                }

								//We've gotten an Accepted response, likely meaning that the task is still processing; wait for the polling interval and then try again
								if (!actionCompleted)
									waitHandle.WaitOne(AsyncPollingInterval);

							} while (!actionCompleted);

							return;
						}
					}
					else
					{
						RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + RESTQuery));

						var rawResponse = await RESTTools.ExecutePatchQuery(client, RESTQuery, RequestBody, cancelToken, DisableETags, false).ConfigureAwait(false);

						this.ResponseMessage = rawResponse;
						this.ResponseContent = await ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                        ResponseErrorMessage = ResponseContent == null ? null : RESTTools.ToErrorMessage(ResponseContent);
					}
				}
				catch (Exception ex)
				{
					ResponseException = ex;
				}
				finally
				{
					// Set even on exceptions so callers and ValidateTask can tell the attempt is
					// over.
					ResponseIsComplete = true;
				}
			}
		}

		//Resets only the values that must be re-fetched from a new request (e.g. does not clear the request body)
		public void Reset()
		{
			ResponseIsComplete = false;
			_responseCodeIsSuccess = null;
			ResponseException = null;
			ResponseErrorMessage = null;
            ClearResponseCache();
        }

		//Clears only response-based values
		public void ClearResponseCache()
		{
			// Disposes the reply but leaves ResponseErrorMessage and ResponseException in place.
			ResponseMessage?.Dispose();
			ResponseMessage = null;
			ResponseContent = null;
            Connection = null;
		}

		public void Dispose()
		{
			ClearResponseCache();
		}
		#endregion IRESTTask Implementation
	}


	/// <summary>
	/// Holds POST tasks and runs them together against one connection and cancellation token.
	/// </summary>
	internal abstract class RESTPostBatchBase : IRESTPostBatch
	{
		private readonly RESTConnection _connection;
		private readonly CancellationToken _cancelToken;
		private readonly List<IRESTPostTask> _internalTaskList;
		#region IRESTBatch Implementation
		protected RESTPostBatchBase()
		{
			_internalTaskList = new List<IRESTPostTask>();
		}

		protected internal RESTPostBatchBase(RESTConnection connection, CancellationToken cancelToken) : this()
		{
            this._connection = connection;
			_cancelToken = cancelToken;
		}

		/// <summary>
		/// Returns the task with the id specified from the internal task list
		/// </summary>
		public IRESTPostTask this[string id] { get { return _internalTaskList?.Find(result => result.Id == id); } }

		public void Add(IRESTPostTask newTask)
		{
			_internalTaskList.Add(newTask);
		}

		public void Remove(string id)
		{
			// Removes every task with that id.
			_internalTaskList?.RemoveAll(result => result.Id == id);
		}


		/// <summary>
		/// Executes all tasks concurrently and waits for all of them to complete
		/// </summary>
		/// <returns></returns>
        public virtual async Task<IEnumerable<IRESTPostTask>> ExecuteAllTasks()
        {
            List<Task<IRESTPostTask>> tasks = new List<Task<IRESTPostTask>>(_internalTaskList?.Count ?? 0);

            if (_internalTaskList != null)
            {
                tasks.AddRange(_internalTaskList.Select(GetRequestTask));
            }

            // Results come back in the order the tasks were added, not the order they finished.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

		/// <summary>
		/// Needed before running the batch again, since completed tasks and parsed results are
		/// otherwise skipped.
		/// </summary>
		public void ResetAllTasks()
        {
			foreach (var task in _internalTaskList)
            {
                task.Reset();
                RESTTools.ClearTaskResponseParsedCache(task);
                RESTTools.ClearTaskRequestParsedCache(task);
            }
		}

		//Parses the request, executes the task and parses its response
		private async Task<IRESTPostTask> GetRequestTask(IRESTPostTask task)
		{
			//Start execution of the REST call; we want all of the messages to be sent at roughly the same time and then wait for the responses (rather than doing one task of request, then wait, then another request, then wait, etc.)
			RESTTools.ParseTaskRequestBody(task);
            // Tasks start as soon as Select is enumerated, so all requests go out before any reply
            // is awaited.
            await task.ExecuteTask(_connection, _cancelToken).ConfigureAwait(false);
			RESTTools.ParseTaskResponse(task);

			return task;
		}
		#endregion IRESTBatch Implementation
	}


	internal abstract class RESTPostTaskBase : IRESTPostTask
	{
		private bool? _responseCodeIsSuccess;
        /// <summary>
        /// Marks the task as a successful completed reply without any HTTP call, so parsing can run
        /// on the given text.
        /// </summary>
        internal void DebugSetResponseContent(string value)
        {
            ResponseIsComplete = true;
            _responseCodeIsSuccess = true;
            ResponseContent = value;
        }

        #region IRESTTask Implementation
        protected RESTPostTaskBase()
		{
			Reset();
			SendAsync = false;
			AsyncPollingInterval = new TimeSpan(0, 0, 1);
			RequestBody = new StringContent("");
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        protected internal RESTPostTaskBase(string id, string query, bool sendAsync = false) : this()
        {
            Id = id;
            RESTQuery = query;
            SendAsync = sendAsync;
        }
        
        public RESTConnection Connection { get; private set; }
        public string Id { get; set; }
		public string RESTQuery { get; set; }
		public bool SendAsync { get; set; }
		public TimeSpan AsyncPollingInterval { get; set; }
		public bool DisableETags { get; set; }
		public HttpContent RequestBody { get; internal set; }
		public HttpResponseMessage ResponseMessage { get; private set; }
		public string ResponseContent { get; private set; }
		public Exception ResponseException { get; private set; }
		public RestErrorMessage ResponseErrorMessage { get; private set; }
		public bool ResponseIsComplete { get; private set; }

		/// <summary>
		/// This function can be overridden to support special validation requirements, but still using the default run-loop structure
		/// <para />
		/// However, for changing how the RESTBatch runs the task, ExecuteTask(RESTConnection connection, CancellationToken cancelToken) should be used instead
		/// </summary>
		/// <returns></returns>
		public virtual bool ValidateTask()
		{
			if (_responseCodeIsSuccess == null)
				_responseCodeIsSuccess = ResponseMessage?.IsSuccessStatusCode;

			return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
		}

		/// <summary>
		/// This function is called by RESTBatch to execute the task.
		/// <para/>
		/// This is not needed for defining new validation (see ValidateTask()), or defining request bodies (RequestBody).
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="cancelToken"></param>
		/// <returns></returns>
		public async Task ExecuteTask(RESTConnection connection, CancellationToken cancelToken)
        {
            this.Connection = connection;
			HttpClient client = Connection.GetHttpClient();

            if (!ResponseIsComplete && client != null)
			{
				try
				{
                    HttpResponseMessage rawPostResp;

                    if (SendAsync)
					{
						RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + RESTQuery));
						//For Send-Async requests, SDI.AdminHost executes the job in a task thread, pre-appends (PA 2.0.5-) or responds back with (PA 2.0.5+) a Result-Content-Location or Content-Location header with a route to a status polling action -- so it requests that in 2 steps: Assign the process to be run as a task, then request the status of that task.
						rawPostResp = await RESTTools.ExecutePostQuery(client, RESTQuery, RequestBody, cancelToken, DisableETags, true).ConfigureAwait(false);

						if (rawPostResp.IsSuccessStatusCode)

						{
							string asyncToken = RESTTools.ExtractAsyncToken(rawPostResp);

							//If the result of SendAsync is null then the operation never returned an async url (i.e. it responded with an immediate error page)
							if (string.IsNullOrEmpty(asyncToken))
							{
								ResponseMessage = rawPostResp;
								this.ResponseContent = await ResponseMessage.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);
                                ResponseErrorMessage = ResponseContent == null ? null : RESTTools.ToErrorMessage(ResponseContent);
                                ResponseException = new Exception("No async token was returned from the server.");
								
								return;
							}

							// Example: token abc gives the route _async('abc'), relative to the
							// client base address.
							string tokenQuery = "_async('" + asyncToken + "')";

							rawPostResp.Dispose();

							bool actionCompleted = false;

							EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

							// Short pause before the first poll so quick jobs are often done on
							// the first status check.
							waitHandle.WaitOne(10);

							do
							{
								RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + tokenQuery));

								HttpResponseMessage currentResponse = await RESTTools.ExecuteGetQuery(client, tokenQuery, cancelToken, DisableETags, false).ConfigureAwait(false);

                                if (currentResponse.StatusCode != HttpStatusCode.Accepted)
								{
                                    actionCompleted = true;

                                    // after the operation has completed we need to extract the status code in order to determine if an error has occurred.
                                    // currentResponse.Status = 200 in most cases, but = 400 if the operation return a 400-error code (and we otherwise
                                    // would not be able to distinguish, which according to the functional spec means we incorrectly return
                                    //  a SUCCESS to the user)
                                    System.Net.HttpStatusCode asyncResp = RESTTools.ExtractAsyncResponseStatus(currentResponse);
                                    string respString = await RESTTools.GetAsyncResponseContent(currentResponse, cancelToken);
									// Replaces the usual 200 with the job's own status so a failed
									// job is not reported as a success.
									currentResponse.StatusCode = asyncResp;

									ResponseMessage = currentResponse;
									ResponseContent = respString;
                                    ResponseErrorMessage = ResponseContent == null ? null : RESTTools.ToErrorMessage(ResponseContent);
                                }

								//We've gotten an Accepted response, likely meaning that the task is still processing; wait for the polling interval and then try again
								if (!actionCompleted)
                                    waitHandle.WaitOne(AsyncPollingInterval);

							} while (!actionCompleted);

							return;
						}
					}
					else
					{
						RESTTools.DontUnescapePathDotsAndSlashes(new Uri(client.BaseAddress?.ToString() + RESTQuery));

						rawPostResp = await RESTTools.ExecutePostQuery(client, RESTQuery, RequestBody, cancelToken, DisableETags, false).ConfigureAwait(false);

						this.ResponseMessage = rawPostResp;
						this.ResponseContent = await ResponseMessage.Content.ReadAsStringAsync(cancelToken).ConfigureAwait(false);
                        this.ResponseErrorMessage = ResponseContent == null ? null : RESTTools.ToErrorMessage(ResponseContent);
                    }
				}
				catch (Exception ex)
				{
					ResponseException = ex;
				}
				finally
				{
					ResponseIsComplete = true;
				}
			}
		}

		//Resets only the values that must be re-fetched from a new request (e.g. does not clear the request body)
		public void Reset()
		{
			ResponseIsComplete = false;
			_responseCodeIsSuccess = null;
			ResponseException = null;
			ResponseErrorMessage = null;
			ClearResponseCache();
        }

		//Clears only response-based values
		public void ClearResponseCache()
		{
			ResponseMessage?.Dispose();
			ResponseMessage = null;
			ResponseContent = null;
            Connection = null;
		}

		public void Dispose()
		{
			ClearResponseCache();
		}
		#endregion IRESTTask Implementation
	}
}

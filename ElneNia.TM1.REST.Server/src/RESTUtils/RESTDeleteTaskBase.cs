using System.Net;
using ElneNia.TM1.REST.Server;
namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
/// Base class for REST DELETE tasks.
/// </summary>
internal abstract class RESTDeleteTaskBase : IRESTDeleteTask, IRESTTask, IPreferAsyncAware, IDisposable
{
   /// <summary>
   /// Cached by ValidateTask; Reset clears it so a new response is evaluated again.
   /// </summary>
   private bool? _responseCodeIsSuccess = null;

   /// <summary>
   /// Protected constructor.
   /// </summary>
   protected RESTDeleteTaskBase()
      : base()
   {
      // Reset runs first so the task starts incomplete with no cached response.
      Reset();
      SendAsync = false;
      // By default the status is polled once per second while an async delete runs.
      AsyncPollingInterval = new TimeSpan(seconds: 1, minutes: 0, hours: 0);
   }

   /// <summary>
   /// Internal constructor.
   /// </summary>
   /// <param name="id">ID of the task.</param>
   /// <param name="query">The DELETE query string.</param>
   /// <param name="sendAsync">Indicates if the request should be sent asynchronously. Default is false.</param>
   protected internal RESTDeleteTaskBase(string id, string query, bool sendAsync = false)
   : this()
   {
      Id = id;
      RESTQuery = query;
      SendAsync = sendAsync;
   }

   /// <summary>
   /// The connection that should be used to make the request.
   /// </summary>
   public RESTConnection Connection { get; private set; }

   /// <summary>
   /// The ID of the task.
   /// </summary>
   public string Id { get; set; }

   /// <summary>
   /// The REST query string.
   /// </summary>
   public string RESTQuery { get; set; }

   /// <summary>
   /// Determines whether the request should be sent asynchronously.
   /// </summary>
   public bool SendAsync { get; set; }

   /// <summary>
   /// The polling interval to check async response was done, only used when <see cref="SendAsync"/> is true.
   /// </summary>
   public TimeSpan AsyncPollingInterval { get; set; }

   /// <summary>
   /// Disables concurrence check using ETags. Do not set to true, unless you understand what you are
   /// doing.
   /// </summary>
   public bool DisableETags { get; set; }

   /// <summary>
   /// The RESTDeleteTask response.
   /// </summary>
   public HttpResponseMessage ResponseMessage { get; private set; }

   /// <summary>
   /// The content of the response message.
   /// </summary>
   public string ResponseContent { get; private set; }

   /// <summary>
   /// The exception that occurred while sending the request. May be null.
   /// </summary>
   public Exception ResponseException { get; private set; }

   /// <summary>
   /// The response error message.
   /// </summary>
   public RestErrorMessage ResponseErrorMessage { get; private set; }

   /// <summary>
   /// States whether the task is completed (success or otherwise) or not.
   /// </summary>
   public bool ResponseIsComplete { get; private set; }
   /// <summary>
   /// Implements mechanism to allow deriving classes to test the validity of the response.
   /// </summary>
   /// <returns>Returns true if the response is valid.</returns>
   public virtual bool ValidateTask()
   {
      if (_responseCodeIsSuccess == null)
      {
         // Only 204 No Content counts as success, so a 200 with a body fails validation.
         _responseCodeIsSuccess = (ResponseMessage?.StatusCode == HttpStatusCode.NoContent);
      }
      return ResponseIsComplete && _responseCodeIsSuccess.Value;
   }

   /// <summary>
   /// Executes the DELETE query.
   /// </summary>
   /// <param name="connection">The connection to use to process the task.</param>
   /// <param name="cancelToken">The CancellationToken to support cancellation of requests if needed.</param>
   public async Task ExecuteTask(RESTConnection connection, CancellationToken cancelToken)
   {
      Connection = connection;
      var client = Connection.GetHttpClient();
      // A task runs once; call Reset before executing it again.
      if (ResponseIsComplete == false && client != null)
      {
         try
         {
            if (SendAsync)
            {
               HttpResponseMessage asyncCallResponse;
               HttpResponseMessage currentResponse;
               var uriToRetrieveTask =
                  new Uri(
                     $"{client.BaseAddress?.ToString()}{RESTQuery}");
               uriToRetrieveTask.DontUnescapePathDotsAndSlashes();
               asyncCallResponse =
                  await client.ExecuteDeleteQuery(RESTQuery, cancelToken, DisableETags, true)
                     .ConfigureAwait(continueOnCapturedContext: false);
               if (asyncCallResponse.IsSuccessStatusCode)
               {
                  // The Location header gives the status query that is polled until the server
                  // stops returning 202 Accepted.
                  var tokenQuery = ExtractAsyncToken(asyncCallResponse);
                  asyncCallResponse.Dispose();
                  var testComplete = false;
                  // This blocks the pool thread for each interval instead of awaiting;
                  // cancellation is noticed only at the next GET.
                  var waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
                  do
                  {
                     var uriToCheckTask =
                        new Uri(
                           $"{client.BaseAddress?.ToString()}{tokenQuery}");
                     uriToCheckTask.DontUnescapePathDotsAndSlashes();
                     currentResponse =
                        await client.ExecuteGetQuery(tokenQuery, cancelToken, DisableETags, false)
                           .ConfigureAwait(continueOnCapturedContext: false);
                     switch (currentResponse.StatusCode)
                     {
                        case HttpStatusCode.Accepted:
                           break;
                        default:
                           testComplete = true;
                           // The polling response code reports only the poll, so it is replaced
                           // with the status of the deleted operation before validation.
                           var asyncResponseStatusCode = currentResponse.ExtractAsyncResponseStatus();
                           var asyncResponseContent = await currentResponse.GetAsyncResponseContent(cancelToken);
                           currentResponse.StatusCode = asyncResponseStatusCode;
                           ResponseMessage = currentResponse;
                           ResponseContent = asyncResponseContent;
                           ResponseErrorMessage = ResponseContent?.ToErrorMessage();
                           break;
                     }
                     if (!testComplete)
                     {
                        waitHandle.WaitOne(AsyncPollingInterval);
                     }
                  } while (!testComplete);
               }
            }
            else
            {
               var uriToRetrieveTask =
                  new Uri(
                     $"{client.BaseAddress?.ToString()}{RESTQuery}");
               uriToRetrieveTask.DontUnescapePathDotsAndSlashes();
               ResponseMessage =
                  await client.ExecuteDeleteQuery(RESTQuery, cancelToken, DisableETags, false)
                     .ConfigureAwait(continueOnCapturedContext: false);
               ResponseContent = await ResponseMessage.Content.ReadAsStringAsync()
                  .ConfigureAwait(continueOnCapturedContext: false);
               ResponseErrorMessage = ResponseContent?.ToErrorMessage();
            }
         }
         catch (Exception ex)
         {
            ResponseException = ex;
         }
         finally
         {
            // Always set, even when an exception was stored, so callers must check
            // ResponseException as well as ValidateTask.
            ResponseIsComplete = true;
         }
      }
   }

   /// <summary>
   /// Reset the Response properties.
   /// </summary>
   public void Reset()
   {
      ResponseIsComplete = false;
      _responseCodeIsSuccess = null;
      ClearResponseCache();
   }

   /// <summary>
   /// Clear response properties for ensuing ExecuteTask calls.
   /// </summary>
   public void ClearResponseCache()
   {
      ResponseMessage?.Dispose();
      ResponseMessage = null;
      ResponseContent = null;
      ResponseException = null;
      ResponseErrorMessage = null;
      // Dropping the connection means a later ExecuteTask has to supply it again.
      Connection = null;
   }

   /// <summary>
   /// Dispose of the object, specifically the HttpResponseMessage.
   /// </summary>
   public void Dispose() => ClearResponseCache();

   private string ExtractAsyncToken(HttpResponseMessage message)
         => message?.Headers.Location.OriginalString.Substring(3);
}

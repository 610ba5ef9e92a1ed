/*
 * Creates a REST task of the requested type, fills in its id, query and send options, runs it
 * against a RESTConnection and parses its response before returning it. Every full Run method
 * keeps the same order: construct the task, attach any request body, execute, then call
 * RESTTools.ParseTaskResponse, which does nothing for tasks that do not parse responses. No
 * response status is checked here, so callers inspect the returned task themselves, for example
 * with RESTTools.CheckForAndThrowRestResponseException. The short overloads at the end only
 * reorder parameters and forward to the full methods.
 */
using ElneNia.TM1.REST.Server.RESTTasks.GetTasks;
using ElneNia.TM1.REST.Server.RESTTasks.PatchTasks;
using ElneNia.TM1.REST.Server.RESTTasks.PostTasks;
using ElneNia.TM1.REST.Server.RESTTasks.DeleteTasks;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal static class RESTFactory
    {
        public static SimpleGetBatch CreateSimpleGetBatch(RESTConnection connection, CancellationToken cancelToken)
        {
            return new SimpleGetBatch(connection, cancelToken);
        }


        public static async Task<T> RunSingleGetQuery<T>(RESTConnection connection, CancellationToken cancel, string id, string query, RESTCallPreflightCheckLevel preflightCheckLevel = RESTCallPreflightCheckLevel.CheckConnectionAndAuth, bool sendAsync = false, bool disableETags = true) where T : IRESTGetTask, new()
        {
            var task = new T()
            {
                Id = id,
                RESTQuery = query,
                SendAsync = sendAsync,
                DisableETags = disableETags
            };

            // Of the Run methods here, only the GET path checks the connection before sending.
            // None skips the check, CheckConnectionAndAuth also requires authentication, and any
            // other level checks state without requiring it.
            if (preflightCheckLevel != RESTCallPreflightCheckLevel.None)
                connection.ValidateStateBeforeCall(authRequired: preflightCheckLevel == RESTCallPreflightCheckLevel.CheckConnectionAndAuth);

            await task.ExecuteTask(connection, cancel).ConfigureAwait(false);

            // Parsing runs straight after execution, so a task that implements IResponseParseable
            // comes back with its parsed result already in place.
            RESTTools.ParseTaskResponse(task);

            return task;
        }


        /// <summary>
        /// The body arrives as object. If the task's IRequestParseable type cannot take the passed
        /// value, the dynamic assignment throws RuntimeBinderException. A task without
        /// IRequestParseable is sent with no body.
        /// </summary>
        public static async Task<T> RunSinglePatchQuery<T>(RESTConnection connection, CancellationToken cancelToken, string id, string query, object requestContent, bool sendAsync = false, bool disableETags = true) where T : IRESTPatchTask, new()
        {
            var task = new T()
            {
                Id = id,
                RESTQuery = query,
                SendAsync = sendAsync,
                DisableETags = disableETags
            };

            // A task's body type is known only at run time here, so the content is set through
            // IRequestParseable of whatever type the task takes.
            if (task.GetType().GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IRequestParseable<>)))
            {
                ((dynamic)task).RequestContent = (dynamic)requestContent;
                // RequestContent is assigned before this call so the parse step sees it, and both
                // steps happen before ExecuteTask sends the request.
                RESTTools.ParseTaskRequestBody(task);
            }

            await task.ExecuteTask(connection, cancelToken).ConfigureAwait(false);

            RESTTools.ParseTaskResponse(task);

            return task;
        }


        /// <summary>
        /// Sends a POST with no request body; the &lt;T, U&gt; overload is the one that attaches
        /// content.
        /// </summary>
        public static async Task<T> RunSinglePostQuery<T>(RESTConnection connection, CancellationToken cancelToken, string id, string query, bool sendAsync = false, bool disableETags = true) where T : IRESTPostTask, new()
        {
            var task = new T()
            {
                Id = id,
                RESTQuery = query,
                SendAsync = sendAsync,
                DisableETags = disableETags
            };

            await task.ExecuteTask(connection, cancelToken).ConfigureAwait(false);

            RESTTools.ParseTaskResponse(task);

            return task;
        }


        public static async Task<U> RunSinglePostQuery<T, U>(RESTConnection connection, CancellationToken cancelToken, string id, string query, T requestContent, bool sendAsyncRequest = false, bool disableETags = true) where U : IRESTPostTask, new()
        {
            var task = new U()
            {
                Id = id,
                RESTQuery = query,
                SendAsync = sendAsyncRequest,
                DisableETags = disableETags
            };

            // If the task does not implement IRequestParseable<T> for this T, requestContent is
            // not attached and the POST goes out without a body.
            if(task is IRequestParseable<T> reqParseTask)
            {
                reqParseTask.RequestContent = requestContent;
                reqParseTask.ParseToRequestBody();
            }            

            await task.ExecuteTask(connection, cancelToken).ConfigureAwait(false);

            RESTTools.ParseTaskResponse(task);

            return task;
        }


        /// <summary>
        /// Same flow as the bodiless POST: build the task, execute it, then parse the response.
        /// </summary>
        public static async Task<T> RunSingleDeleteQuery<T>(RESTConnection connection, CancellationToken cancelToken, string id, string query, object requestContent = null, bool sendAsync = false, bool disableETags = true) where T : IRESTDeleteTask, new()
        {
            var task = new T()
            {
                Id = id,
                RESTQuery = query,
                SendAsync = sendAsync,
                DisableETags = disableETags
            };

            await task.ExecuteTask(connection, cancelToken).ConfigureAwait(false);

            RESTTools.ParseTaskResponse(task);

            return task;
        }

        // The forms below are the same calls under the parameter names that other callers use:
        // (requestLabel, escapedResourcePath, requestValue) and (cancellationToken, taskId,
        // requestUrl, requestData).

        public static Task<T> RunSingleGetQuery<T>(RESTConnection connection, string requestLabel, string escapedResourcePath, CancellationToken cancellationToken = default) where T : IRESTGetTask, new()
            => RunSingleGetQuery<T>(connection, cancellationToken, requestLabel, escapedResourcePath);

        /// <summary>
        /// The preflight level is passed explicitly so that this call binds to the full overload. A
        /// plain four-argument call would match this same method and recurse without end.
        /// </summary>
        public static Task<T> RunSingleGetQuery<T>(RESTConnection connection, CancellationToken cancellationToken, string taskId, string requestUrl) where T : IRESTGetTask, new()
            => RunSingleGetQuery<T>(connection, cancellationToken, taskId, requestUrl, RESTCallPreflightCheckLevel.CheckConnectionAndAuth);

        /// <summary>
        /// This overload only reorders arguments: here the preflight level comes before the token,
        /// while the full overload takes it after the id and URL.
        /// </summary>
        public static Task<T> RunSingleGetQuery<T>(RESTConnection connection, RESTCallPreflightCheckLevel preFlightCheckLevel, CancellationToken cancellationToken, string taskId, string requestUrl) where T : IRESTGetTask, new()
            => RunSingleGetQuery<T>(connection, cancellationToken, taskId, requestUrl, preFlightCheckLevel);

        /// <summary>
        /// Forwards to the five-argument overload below, which in turn reaches the full method.
        /// </summary>
        public static Task<U> RunSinglePostQuery<T, U>(RESTConnection connection, string requestLabel, string escapedResourcePath, T requestValue, CancellationToken cancellationToken = default) where U : IRESTPostTask, new()
            => RunSinglePostQuery<T, U>(connection, cancellationToken, requestLabel, escapedResourcePath, requestValue);

        /// <summary>
        /// The explicit false for sendAsyncRequest makes this call bind to the full overload
        /// instead of to this method itself.
        /// </summary>
        public static Task<U> RunSinglePostQuery<T, U>(RESTConnection connection, CancellationToken cancellationToken, string taskId, string requestUrl, T requestData) where U : IRESTPostTask, new()
            => RunSinglePostQuery<T, U>(connection, cancellationToken, taskId, requestUrl, requestData, false);

        /// <summary>
        /// Forwards with requestContent left null and the default send options.
        /// </summary>
        public static Task<T> RunSingleDeleteQuery<T>(RESTConnection connection, string requestLabel, string escapedResourcePath, CancellationToken cancellationToken = default) where T : IRESTDeleteTask, new()
            => RunSingleDeleteQuery<T>(connection, cancellationToken, requestLabel, escapedResourcePath);
    }
}

/*
 * Wraps a PigmentRestConnection in synchronous calls that check the connection, read workspace
 * metadata, dimension lists and their display elements, fetch table-view data for a query, and
 * write single cell values. Each method blocks on the connection's async call with
 * GetAwaiter().GetResult() and then checks the response. Failures reach the caller as
 * RESTException, with the response body or the caught exception as the inner exception.
 * GetDimensions builds on GetWorkspace and then issues one list request per application. GetData
 * hands the same JSON text first to Newtonsoft deserialization and then to
 * PigmentDataResult.ParseArraysStoredAsObjects, which rebuilds some properties by hand.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API
{

    public class PigmentAPI : IPigmentAPI, IDisposable
    {
        private readonly PigmentRestConnection _connection;

        private readonly ILogger _logger;

        public PigmentAPI(PigmentRestConnection connection, ILogger logger)
        {
            _connection = connection;
            _logger = logger;
        }

        public void TestConnection()
        {
            try
            {
                // The response is discarded, so the test passes whenever the request completes
                // without throwing.
                _connection.ExecuteGetCommandAsync("users/UserManagement/AccountInfo").ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing connection to Pigment");
                // A bare throw rethrows the original exception with its stack trace after it has
                // been logged.
                throw;
            }
        }

        /// <summary> Get the workspaces and models. </summary>
        /// <returns> Workspaces and Models. </returns>
        public PigmentWorkspace GetWorkspace(string? workspaceId = null)
        {
            try
            {
                // The optional workspace id is passed through unchanged, and the connection
                // decides what null selects.
                var workspace = _connection.GetWorkspace(workspaceId).ConfigureAwait(false).GetAwaiter().GetResult();
                if (workspace != null)
                    return workspace;
                throw new RESTException("Unable to execute query for workspace.");
            }
            catch (Exception ex)
            {
                // This catch also catches the RESTException thrown just above, so a null workspace
                // reaches the caller as a RESTException nested inside another one.
                throw new RESTException("Unable to execute query for workspace because the following error occurred.", ex);
            }
        }

        public Calculation.PigmentDataResult GetData(Calculation.PigmentQuery query)
        {
            try
            {
                // The route takes the application id from the report's connection and the view id
                // from the report spec, and the body is the JSON built by
                // PigmentQuery.GetDataRequest, sent as UTF-8.
                var response = _connection.ExecutePostCommandAsync($"api/workspace/{query.ReportSpec.Connection.applicationId}/view/GetTableViewData/{query.ReportSpec.ViewId}",
                                                                   new StringContent(query.GetDataRequest(), System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().Result;
                    var model = Newtonsoft.Json.JsonConvert.DeserializeObject<Calculation.PigmentDataResult>(content);
                    // The same content string is parsed a second time so that
                    // ModalityIdsByDimensionId and ValueColumns are replaced with versions read
                    // from the raw JSON.
                    model.ParseArraysStoredAsObjects(content);
                    return model;
                }
                else
                {
                    // The body of a failed response becomes the message of a plain Exception used
                    // as the inner exception.
                    var responseError = new Exception(response.Content.ReadAsStringAsync().Result);
                    throw new RESTException($"Unable to execute query for view '{query.ReportSpec.Connection.viewId}' for workspace '{query.ReportSpec.Connection.applicationId}' and sheet '{query.ReportSpec.SheetId}' because the following error occurred.", responseError);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the RESTException thrown above, is wrapped again, so a
                // non-success response ends up two RESTException levels deep.
                throw new RESTException($"Unable to execute query for view '{query.ReportSpec.Connection.viewId}' for workspace '{query.ReportSpec.Connection.applicationId}' and sheet '{query.ReportSpec.SheetId}' because the following error occurred.", ex);
            }
        }

        /// <summary>
        /// The dimensions are the lists of the workspace's applications that are dimensions.
        /// </summary>
        public List<string> GetDimensions()
        {
            var workspace = GetWorkspace();
            // One lists request is made per application, and only lists flagged as dimensions are
            // kept. Distinct keeps one copy of an id returned by several applications, so
            // applications A and B that both return list X yield X once.
            return workspace.Applications
                .SelectMany(x => _connection.GetApplicationLists(x.Id).ConfigureAwait(false).GetAwaiter().GetResult())
                .Where(x => x.IsDimension)
                .Select(x => x.Id)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The elements of a dimension list: the display value of each of its items.
        /// </summary>
        public List<string> GetElements(string dimension)
        {
            var response = _connection.ExecuteGetCommandAsync($"api/list/{dimension}/FindDisplayData").ConfigureAwait(false).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new RESTException($"Unable to read the elements of dimension '{dimension}'.", new Exception(response.Content.ReadAsStringAsync().Result));
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<REST.FindDisplayData.FindDisplayData>(response.Content.ReadAsStringAsync().Result);
            // Only the first entry of each item's values is read. An item with an empty values
            // array makes First throw InvalidOperationException.
            return data.data.Select(x => x.values.First().stringValue).ToList();
        }

        /// <summary>
        /// Posts the value and the member of each dimension to the metric's cell write endpoint.
        /// </summary>
        public void SaveData(Calculation.PigmentInputTuple input, object value)
        {
            // Newtonsoft names the properties after the anonymous members, so the body has the
            // form {"viewId":…,"coordinates":…,"value":…}.
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { viewId = input.ViewId, coordinates = input.Tuple, value });
            var response = _connection.ExecutePostCommandAsync($"api/workspace/{input.ApplicationId}/metric/{input.MetricId}/SetCellValue",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
            // A success returns nothing, and a failure throws with the response body as the inner
            // exception's message.
            if (!response.IsSuccessStatusCode)
                throw new RESTException($"Unable to write to metric '{input.MetricId}'.", new Exception(response.Content.ReadAsStringAsync().Result));
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Wraps a connection object in REST calls. The constructor builds the connection and gives it the
 * credentials. Two generic runners send a GET or a JSON POST with retries and return the response
 * body as text. The typed methods build a resource path, call a runner and deserialize the JSON
 * into model types. Every typed call passes CancellationToken.None, so its retries and waits
 * cannot be cancelled, and the test method only checks the connection's Connected flag without
 * sending a request.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetApplications;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetData;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetDimensions;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements;
using ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    public class OracleAPI : IOracleAPI
    {
        private readonly ILogger _logger;
        private readonly OracleEpmCloudGen2Connection _connection;

        public OracleAPI(string host, string server, string username, string password, ILogger logger,
            ICWHarLoggingFactory harLoggingFactory)
        {
            _logger = logger;
            // Credentials are set immediately after the connection is created, before any command
            // can be issued through it.
            _connection = new OracleEpmCloudGen2Connection(host, server, logger, harLoggingFactory);
            _connection.SetCredentials(username, password);
        }


        public async Task<string> RunGetCommand(string command, CancellationToken cancellationToken)
        {
            // Three attempts in total: the first failure logs remaining=3 and waits, the second
            // logs 2 and waits, and the third logs 1, reaches 0 and rethrows, so a call that keeps
            // failing takes at least 20 seconds.
            var retries = 3;

            while (true)
                try
                {
                    var oracleApiResponse =
                        await _connection.ExecuteGetCommandAsync(command, cancellationToken);

                    // A non-success status is thrown inside the try, so it is retried exactly like
                    // a transport failure.
                    if (!oracleApiResponse.IsSuccessStatusCode)
                        throw new Exception($"Oracle command failed {oracleApiResponse.StatusCode}");

                    return await oracleApiResponse.Content.ReadAsStringAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Execute RunGetCommand Failed. retries remaining={retries}");

                    retries--;
                    // A cancelled token makes Task.Delay throw from inside the catch block, which
                    // ends the loop instead of waiting for the next attempt.
                    if (retries > 0)
                        await Task.Delay(10000, cancellationToken);
                    else
                        throw;
                }
        }


        public async Task<string> RunPostCommand(string command, string requestJson, CancellationToken cancellationToken)
        {
            var retries = 3;

            while (true)
                try
                {
                    // A new content object is built on every attempt, so no retry reuses the
                    // content sent by the previous attempt.
                    var content = new StringContent(requestJson);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");


                    var response =
                        await _connection.ExecutePostCommandAsync(command, content, cancellationToken);
                      
                    // The body is read before the status check so that the error text can be put
                    // into the exception message.
                    var responseData = await response.Content.ReadAsStringAsync(cancellationToken);
                    
                    if (!response.IsSuccessStatusCode) throw new Exception($"Oracle command failed {response.StatusCode} - {GetErrorMessage(responseData)}");
                    
                    return responseData;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Execute PostAsync Failed. retries remaining={retries}");

                    retries--;
                    if (retries > 0)
                        await Task.Delay(10000, cancellationToken);
                    else
                        throw;
                }
        }

        /// <summary>
        /// Returns the Message field of a JSON error body, or the raw body when it is not valid
        /// JSON. If deserialization yields null, the result is null.
        /// </summary>
        private string GetErrorMessage(string responseData)
        {
            try
            {
                var errorResponse = JsonConvert.DeserializeObject<OracleErrorResponse>(responseData);
                return errorResponse?.Message;
            }
            catch (Exception)
            {
                return responseData;
            }
        }
        public void RunTestCommand()
        {
            // Only the connection's Connected flag is checked here; no request is sent to the
            // server.
            if (!_connection.Connected)
            {
                throw new Exception("The Oracle server does not appear to be available: " + _connection.Url);
            }
        }
        

        public async Task<GetApplicationsResponse> GetApplications()
        {
            var command = "/HyperionPlanning/rest/v3/applications";
            var responseData = await RunGetCommand(command, CancellationToken.None);
            return JsonConvert.DeserializeObject<GetApplicationsResponse>(responseData,
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }
        

        public async Task<GetDataResponse> IssueDataQuery(string application, string cube, OracleDataQuery dataQuery)
        {
            // Property names are written in camelCase, so a query property named Foo is sent as
            // foo.
            var json = JsonConvert.SerializeObject(dataQuery,
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            var command = $"/HyperionPlanning/rest/v3/applications/{application}/plantypes/{cube}/exportdataslice";
            var responseData = await RunPostCommand(command, json, CancellationToken.None);

            return JsonConvert.DeserializeObject<GetDataResponse>(responseData,
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        public async Task<OracleGetDimensionsResponse> GetDimensions(string application)
        {
            // Dimensions come from a different REST service path than the planning calls, and it
            // is versioned as V1 rather than v3.
            var command = "/aif/rest/V1/applications/" + application;
            var responseData = await RunGetCommand(command, CancellationToken.None);

            return JsonConvert.DeserializeObject<OracleGetDimensionsResponse>(responseData,
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        public async Task<GetDimensionsResponse> GetElements(string application, string dimension)
        {
            // The dimension name is used twice, once as the dimension and once as the member to
            // fetch, for example dimensions/Account/members/Account.
            var command =
                $"/HyperionPlanning/rest/v3/applications/{application}/dimensions/{dimension}/members/{dimension}";
            var responseData = await RunGetCommand(command, CancellationToken.None);

            return JsonConvert.DeserializeObject<GetDimensionsResponse>(responseData,
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }
    }
} 

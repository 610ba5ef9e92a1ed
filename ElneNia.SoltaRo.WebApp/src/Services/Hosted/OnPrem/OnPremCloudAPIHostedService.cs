/*
 * Connects the cloud API channel to the local job API. ExecuteAsync attaches two handlers to the
 * injected cloud API service: a closed connection forces the registered timer task to run at once,
 * and each incoming message is dispatched as a command. The timer task, registered with the
 * interval value 60, checks the connection of the cloud API service resolved from each workspace's
 * provider in turn. Its shutdown delegate force-disconnects each of those services. A command
 * picks its workspace from the query string and runs on that workspace's API service. Its result
 * or error is sent back under the same message id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.WebApp.Services.Logging;
using ElneNia.Utils.Static.Logging;
using Serilog.Context;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremCloudAPIHostedService : BackgroundService
    {
        private readonly ICloudAPIService _cloudAPIService;
        private readonly IWorkspaceRepositoryService _workspaceRepositoryService;
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly ITimerTaskService _timerTaskService;
        private readonly ILogger _logger;
        /// <summary>
        /// Kept so the connection-closed handler can trigger an immediate run outside the normal
        /// interval.
        /// </summary>
        private TimerTaskItem _timerTask;

        public OnPremCloudAPIHostedService(ICloudAPIService cloudAPIService, IWorkspaceRepositoryService workspaceRepositoryService, 
                                            IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, ITimerTaskService timerTaskService, 
                                            ILogger<OnPremCloudAPIHostedService> logger)
        {
            _cloudAPIService = cloudAPIService;
            _workspaceRepositoryService = workspaceRepositoryService;
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();

            using var logScope = _logger.CreateHostedScope(this);

            _cloudAPIService.OnConnectionClosed += () =>
            {
                // The field is assigned only after both handlers are attached, so a close event
                // raised before registration returns finds null and forces nothing.
                _timerTask?.ForceRun();
            };

            // Handlers are attached only to the injected instance here; the per-workspace
            // instances used by the timer delegates are resolved separately.
            _cloudAPIService.OnMessageReceived += (msgid, cmdRaw, data, querystring) =>
            {
                ProcessApiRequest(_cloudAPIService, msgid, cmdRaw, data, querystring);
            };

            _timerTask = _timerTaskService.RegisterService("OnPremCloudAPIHostedService", "PollingInterval", "Check the cloud api connection status", 60, DoWorkDelegate, ShutDownDelegate);
        }

        private async Task DoWorkDelegate()
        {            
            // Workspaces are checked one after another, so a slow connection check delays the rest
            // of the pass and an exception ends it.
            foreach (var workspaceServiceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                var cloudAPIService = workspaceServiceProvider.GetRequiredService<ICloudAPIService>();

                await cloudAPIService.CheckConnection();
            }
        }

        private Task ShutDownDelegate()
        {
            foreach (var workspaceServiceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                var cloudAPIService = workspaceServiceProvider.GetRequiredService<ICloudAPIService>();

                cloudAPIService.ForceDisconnect();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs synchronously on the event callback. Exceptions raised before the try block, while
        /// resolving the workspace or trimming the command, are not sent back as errors and leave
        /// the handler.
        /// </summary>
        private void ProcessApiRequest(ICloudAPIService cloudApiService, string msgid, string cmdRaw, string data, string querystring)
        {
            _logger.LogDebug("Incoming Cloud Command: " + cmdRaw);

            var workspaces = _workspaceRepositoryService.GetAllWorkspaceSettings();
            var queryString = HttpUtility.ParseQueryString(querystring);
            var workspaceName = queryString.Get("workspace");

            // Matching lowercases both sides, so workspace=Sales matches a workspace named sales;
            // a missing or unknown name yields null.
            var workspaceId = workspaces.FirstOrDefault(x => x.Name.ToLower() == workspaceName?.ToLower())?.Id;

            if (workspaceId == null)
            {
                // With more than one workspace no fallback is chosen. With exactly one, that
                // workspace is used even if the supplied name did not match, and with none, First
                // throws.
                if (workspaces.Count > 1)
                {
                    throw new Exception("A workspaceId must be supplied in the querystring");
                }

                workspaceId = workspaces.First().Id;
            }            

            var serviceProvider = _workspaceServiceScopeProvider.GetWorkspaceServiceProviderById(workspaceId);
            var soltaRoAPI = serviceProvider.GetRequiredService<ISoltaRoAPI>();

            // Commands are compared after trimming and lowercasing, so " LIST " runs the list
            // command.
            var cmd = cmdRaw.Trim().ToLower();

            try
            {
                if (cmd == "list")
                {
                    var listResult = soltaRoAPI.RunListCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(listResult));
                }
                else if (cmd == "debugstart")
                {
                    var debugStartResult = soltaRoAPI.RunStartCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(debugStartResult));
                }
                else if (cmd == "debugstop")
                {
                    var debugStopResult = soltaRoAPI.RunStopCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(debugStopResult));
                }
                else if (cmd == "info")
                {
                    cloudApiService.SendError(msgid, "The 'info' v1 API method has been deprecated in SoltaRo 5.0.");
                }
                else if (cmd == "run")
                {
                    // The handler is synchronous, so it blocks on the asynchronous run command
                    // until its result is ready.
                    var runResult = soltaRoAPI.RunRunCommand(data, querystring).ConfigureAwait(false).GetAwaiter().GetResult();
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(runResult));
                }
                else if (cmd == "status")
                {
                    var statusResults = soltaRoAPI.RunStatusCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(statusResults));
                }
                else if (cmd == "cancel")
                {
                    var cancelResults = soltaRoAPI.RunCancelCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(cancelResults));
                }
                else if (cmd == "history")
                {
                    cloudApiService.SendError(msgid, "The 'history' v1 API method has been deprecated in SoltaRo 5.0.");
                }
                else if (cmd == "egg")
                {
                    var eggResults = soltaRoAPI.RunEggCommand();
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(eggResults));
                }
                else if (cmd.Contains("ty") || cmd.Contains("thank"))
                {
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(new { Success = "You're welcome." }));
                }
                else if (cmd == "ping")
                {
                    var pingResults = soltaRoAPI.RunPingCommand(data, querystring);
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(pingResults));
                }
                else if (cmd == "test")
                {
                    cloudApiService.SendResult(msgid, SerializeJsonCamelCase(new { Success = "It Works!." }));
                }
                else
                {
                    // Unmatched commands are answered with an error rather than ignored, so the
                    // caller still gets a reply for that message id.
                    cloudApiService.SendError(msgid, "Invalid Command");
                }
            }
            catch (Exception e)
            {
                // Failures from a command or from serialising its result are logged, and the
                // exception message is returned to the cloud caller as the error.
                _logger.LogError(e, "Error running job from Cloud Connector");
                cloudApiService.SendError(msgid, e.Message);
            }
        }

        private string SerializeJsonCamelCase(object result)
        {
            // Fresh settings are built on each call. Camel-case naming turns new { Success = "It
            // Works!." } into {"success":"It Works!."}.
            return JsonConvert.SerializeObject(result, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }        
    }
}

/*
 * Polls the web app's internal job queue over HTTP for the next job header for this instance, and
 * keeps a rolling log of the attempts. DequeueJobInfo reads the host from settings and sends the
 * instance id as a request header. It stamps this instance's load balancer ping on any HTTP
 * response and deserializes a non-empty body into a JobInfoConfigurationHeader. Each outcome,
 * including errors and the missing-host case, adds one history entry; the list is then trimmed to
 * the newest 20 and OnHistoryUpdated fires. GetRecentHistory hands out a copy of that list.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

public class OnPremJobRigPendingJobQueue : IPendingJobQueue, IDisposable
{
    private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
    private readonly ILoadBalancerRepositoryService _loadBalancerRepositoryService;
    private readonly ISettingsRepositoryService _settingsRepositoryService;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    private readonly ILogger<IPendingJobQueue> _logger;

    /// <summary>
    /// Rolling log of dequeue attempts, oldest first; once it passes 20 entries the field is
    /// replaced with a trimmed copy, so readers should go through GetRecentHistory.
    /// </summary>
    private List<JobDequeueCallHistoryItem> _history = new List<JobDequeueCallHistoryItem>();
    /// <summary>
    /// Raised at the end of every DequeueJobInfo call, whatever its outcome, after the history has
    /// been trimmed.
    /// </summary>
    public event Action? OnHistoryUpdated;

    public OnPremJobRigPendingJobQueue(IBootstrapperSettingsService bootstrapperSettingsService,
        ILoadBalancerRepositoryService loadBalancerRepositoryService, 
        ISettingsRepositoryService settingsRepositoryService,
       ICWHarLoggingFactory harLoggingFactory, 
        ILogger<IPendingJobQueue>? logger = null)
    {
        _bootstrapperSettingsService = bootstrapperSettingsService;
        _loadBalancerRepositoryService = loadBalancerRepositoryService;
        _settingsRepositoryService = settingsRepositoryService;
        _harLoggingFactory = harLoggingFactory;
        _logger = logger.GetLoggerOrDefault<IPendingJobQueue>();
    }

    public List<JobDequeueCallHistoryItem> GetRecentHistory()
    {
        // Returns a new list, so callers can enumerate it while later dequeue calls add to the
        // field or replace it.
        return _history.ToList();
    }
    
    public void EnqueueJobInfo(JobInfoConfiguration jobConfiguration)
    {
        throw new NotImplementedException();
    }

    public async Task<JobInfoConfigurationHeader?> DequeueJobInfo()
    {
        // Declared outside the try so the catch block can log the address; it stays empty if the
        // failure came before the URL was built.
        var url = string.Empty;

        try
        {
            var settings = _settingsRepositoryService.GetSettings();
            // With no host there is nothing to call; the attempt is logged with Success true and
            // DequeuedAnItem false, and the message carries the error text.
            if (string.IsNullOrEmpty(settings.WebAppHost ))
            {
                _logger.LogDebug("Unable to check queue because Web App Host has not been configured");
                _history.Add(new JobDequeueCallHistoryItem()
                {
                    DateCreated = DateTime.Now,
                    Success = true,
                    DequeuedAnItem = false,
                    Message = "Error - Web App Host has not been configured"
                });

                return null;
            }
            
            url = settings.CreateUrl("internal/jobqueue/dequeue");
            _logger.LogDebug($"Calling WebApp at '{url}'");

            // The name is set on the shared factory before GetDelegatingHandler is called, so this
            // client's handler is created after the name is in place.
            _harLoggingFactory.LoggerName = "JobRigQueueCaller";

            // A new client is made for each call and disposed when the try block ends.
            using var client = new HttpClient(_harLoggingFactory.GetDelegatingHandler());
            client.DefaultRequestHeaders.Add("RW_INSTANCE_ID", _bootstrapperSettingsService.Settings.InstanceId);
            // GetStringAsync throws on a non-success status code, which lands in the catch block
            // and records Success false.
            var response = await client.GetStringAsync(new Uri(url));
            // Reached only after the web app has answered, so the ping is stamped whether or not a
            // job was returned.
            UpdatePingTime();

            // An empty body means the queue had nothing for this instance.
            if (string.IsNullOrEmpty(response))
            {
                _logger.LogDebug("Response - Success - Nothing to dequeue");
                _history.Add(new JobDequeueCallHistoryItem()
                {
                    DateCreated = DateTime.Now,
                    Success = true,
                    DequeuedAnItem = false,
                    Message = $"Success - Nothing to dequeue"
                });
                return null;
            }

            var jobInfoConfigurationHeader = JsonConvert.DeserializeObject<JobInfoConfigurationHeader>(response, KnownTypesBinder.JsonSettings);

            _logger.LogDebug($"Response - Success - Job '{jobInfoConfigurationHeader!.Name}' with id '{jobInfoConfigurationHeader!.ExecutionId}' was dequeued.");
            _history.Add(new JobDequeueCallHistoryItem()
            {
                DateCreated = DateTime.Now,
                Success = true,
                DequeuedAnItem = true,
                Message = $"Success - Job '{jobInfoConfigurationHeader!.Name}' with id '{jobInfoConfigurationHeader!.ExecutionId}' was dequeued."
            });
            return jobInfoConfigurationHeader;
        }
        catch (Exception ex)
        {
            // Any failure, from the settings read to deserialization, ends here; the caller gets
            // null just as when nothing was queued, and only the Success false entry and the error
            // log tell the two apart.
            _history.Add(new JobDequeueCallHistoryItem()
            {
                DateCreated = DateTime.Now,
                Success = false,
                DequeuedAnItem = false,
                Message = "Error - " + ex.Message
            });
            _logger.LogError(ex, $"Error calling Web App Queue Controller '{url}'");
            return null;
        }
        finally
        {
            // Runs after every return path. Example: with 21 entries, GetRange(1, 20) drops the
            // oldest and keeps the newest 20.
            if (_history.Count > 20)
            {
                _history = _history.GetRange(_history.Count - 20, 20);
            }
            OnHistoryUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Stamps LastPing on this instance's load balancer entry by reading, changing and writing it
    /// back; failures are logged and swallowed, so they never change the dequeue result.
    /// </summary>
    private void UpdatePingTime()
    {
        try
        {
            var loadBalancerEntry = _loadBalancerRepositoryService.GetEntry(_bootstrapperSettingsService.Settings.InstanceId);
            loadBalancerEntry.LastPing = DateTime.Now;
            _loadBalancerRepositoryService.WriteEntry(loadBalancerEntry);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calling Web App Queue Controller");
        }
    }

    public void Dispose()
    {
    }
}

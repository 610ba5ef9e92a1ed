/*
 * Runs customer-specific periodic work for every tenant account. ExecuteAsync registers
 * DoWorkDelegate with the timer task service under the "PollingInterval" setting name with the
 * value 60. Each callback fetches all customer accounts. When more than 60 minutes have passed
 * since the last rebuild, it disposes the per-customer polling services and replaces them with one
 * new instance per account. It then runs each instance's tasks in turn, and one customer's
 * exception is logged without stopping the rest.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.Cloud
{
    /// <summary>
    /// This service handles customer tasks in the cloud in the context of databases, it handles polling cubes for a customer
    /// </summary>
    public class CloudCustomerTasksHostedService : BackgroundService
    {
        private readonly ILogger _logger;
        private readonly IApplicationDataService _applicationDataService;
        private readonly ITimerTaskService _timerTaskService;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Only DoWorkDelegate reads or replaces this list. Between rebuilds the same instances are
        /// reused on every tick, so an account added after a rebuild is not polled until the next
        /// one.
        /// </summary>
        private readonly List<CustomerPollingTaskService> _customerInstances = new List<CustomerPollingTaskService>();
        /// <summary>
        /// Starting at MinValue makes the first tick always rebuild, because now minus MinValue is
        /// far above 60 minutes.
        /// </summary>
        private DateTime _lastInit = DateTime.MinValue;

        public CloudCustomerTasksHostedService(IApplicationDataService applicationDataService, 
            ITimerTaskService timerTaskService,
            IServiceProvider serviceProvider,
            ILogger<CloudCustomerTasksHostedService> logger)
        {

            _applicationDataService = applicationDataService;
            _timerTaskService = timerTaskService;
            _serviceProvider = serviceProvider;
            _logger = logger.GetLoggerOrDefault<CloudCustomerTasksHostedService>();

            _logger.LogConstruction(this);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding first lets ExecuteAsync hand control back to the host before the
            // registration runs.
            await Task.Yield();

            using var scope = _logger.CreateHostedScope(this);
            // ExecuteAsync ends right after this call. From then on the work happens only through
            // the callback held by the timer service, and the stopping token is not passed on.
            _timerTaskService.RegisterService(nameof(CloudCustomerTasksHostedService), "PollingInterval", "Runs customer specific tasks such as scheduling, cube polling and history retention", 60, DoWorkDelegate);
        }

        private async Task DoWorkDelegate()
        {
            var tenants = await _applicationDataService.GetAllCustomerAccounts();
            _logger.LogDebug("Checking Polling Cubes for {tenants}", tenants.Select(x => x.CustomerId).ToList());

            // Uses local time. Example: after a rebuild at 10:00, a tick at 10:59 reuses the
            // instances, and a tick at 11:01 (61 minutes) rebuilds them.
            if ((DateTime.Now - _lastInit).TotalMinutes > 60)
            {
                _customerInstances.ForEach(x =>
                {
                    // Old instances are disposed before the list is cleared, so none is dropped
                    // while still holding resources.
                    x.SafeDispose();
                });
                _customerInstances.Clear();
                _customerInstances.AddRange(tenants.Select(x => new CustomerPollingTaskService(x.CustomerId, _serviceProvider, _logger)));
                _lastInit = DateTime.Now;
            }
            foreach (var customerInstance in _customerInstances)
            {
                try
                {
                    // Instances are awaited one after another, not in parallel.
                    await customerInstance.RunTasks();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to check polling cubes for '{customerId}'", customerInstance.CustomerId);
                }
            }
        }
    }
}

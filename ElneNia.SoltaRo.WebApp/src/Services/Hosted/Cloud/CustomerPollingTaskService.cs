/*
 * Builds a separate dependency-injection container for one customer and runs that customer's
 * periodic work against it. The container shares a few application-level instances (disk storage,
 * events, cloud configuration, secure tokens, audit) but registers its own repositories, data
 * service and job services. The customer id is captured in the customer info provider, so services
 * resolved there work for that customer alone. CustomerPollingTaskService owns the container: it
 * runs cube polling, schedule checks and history retention in turn, and disposes the container
 * when it is itself disposed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.CubePolling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.Cloud;

public static class CustomerPollingTaskServiceProvider
{
	/// <summary>
	/// The caller owns the returned provider and must dispose it. CustomerPollingTaskService does
	/// this in Dispose.
	/// </summary>
	public static ServiceProvider CreateServiceProvider
	(
		IServiceProvider appServiceProvider,
		string customerId,
		ILogger logger
	)
	{
		// These five are resolved once from the application container and added below as
		// ready-made instances. Both containers therefore use the same objects, and disposing this
		// container does not dispose them.
		var localDiskStorage = appServiceProvider.GetRequiredService<ILocalDiskStorage>();
		var eventService = appServiceProvider.GetRequiredService<IEventService>();
		var cloudConfiguration = appServiceProvider.GetRequiredService<ICloudConfiguration>();
		var secureTokenService = appServiceProvider.GetRequiredService<ISecureTokenService>();
		var auditService = appServiceProvider.GetRequiredService<IAuditService>();

		var services = new ServiceCollection();

		services.AddSingleton(logger);
		// Maps each ILogger<T> request to TypedLogger<T>, so typed loggers can be resolved in this
		// container even though only the untyped logger is registered.
		services.AddSingleton(typeof(ILogger<>), typeof(TypedLogger<>));

		// GetConnectionStringToken will give us database from customerId without creating a ServiceLayer since
		// that's not multitenant safe and can cause us to always have customersId = first user loaded
		services.AddSingleton(cloudConfiguration);
		services.AddSingleton(secureTokenService);
		services.AddSingleton<IAuditJobExecutionService, NullAuditJobExecutionService>();

		services.AddSingleton<ICustomerSecureTokenService, CustomerSecureTokenService>();
		// The factory runs on first resolution and fixes CustomerId to this container's customer.
		// It also needs IApplicationDataService, which is registered below; registration order
		// does not matter because resolution is deferred.
		services.AddSingleton<ICustomerInfoProvider>
		(
			provider =>
			{
				var appDataService = provider.GetRequiredService<IApplicationDataService>();
				var typedLogger = LogUtils.GetTypedLogger<ICustomerInfoProvider>(logger);
				return new CloudStaticCustomerInfoProvider(appDataService, typedLogger)
				{
					CustomerId = customerId
				};
			}
		);

		services.AddSingleton<IApplicationDataService>
		(
			provider =>
			{
				// Resolves the shared ISecureTokenService registered above and reads the
				// application database connection string from it. The ApplicationDbContext is
				// built from that string and lives as long as this singleton.
				var customerSecureTokenService = provider.GetRequiredService<ISecureTokenService>();
				var appDatabaseConnectionString = customerSecureTokenService.GetToken(SecureTokenService.AppDatabaseConnectionString);
				var context = new ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.ApplicationDbContext(appDatabaseConnectionString);
				return new ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Services.ApplicationDataService(context, provider.GetRequiredService<ICloudConfiguration>());
			}
		);

		services.AddSingleton<IRepositoryCacheService, RepositoryCacheService>();
		// Repository services are registered as singletons here, so each customer container gets
		// its own instances that are separate from other customers' containers.
		services.AddSingleton<ElneNia.SoltaRo.Plugin.Common.Application.Storage.IRepositoryStorageService, ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.AzureRepositoryStorageService>();
		services.AddSingleton<ISettingsRepositoryService, SettingsRepositoryService>();
		services.AddSingleton<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
		services.AddSingleton<IRemoteJobRepositoryService, RemoteJobRepositoryService>();
		services.AddSingleton<Plugin.Common.Plugin.Datasource.IDatasourceRepositoryService, DatasourceRepositoryService>();
		services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
		services.AddSingleton<IOffice365OAuthRepositoryService, Office365OAuthRepositoryService>();
		services.AddSingleton<Plugin.Common.Plugin.SourceReportProvider.Storage.ISourceReportRepositoryService, SourceReportRepositoryService>();
		services.AddSingleton<IAuthenticationRepositoryService, AuthenticationRepositoryService>();
		services.AddSingleton<IMachineHashServiceFactory, MachineHashServiceFactoryWithRepository>();
		services.AddSingleton<ILicenseStorageServiceFactory, LicenseStorageServiceFactoryWithRepository>();

		services.AddSingleton<ElneNia.SoltaRo.Plugin.Common.Application.Storage.IWorkspaceLocator, ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.CloudWorkspaceLocator>();

		services.AddSingleton(auditService);
		services.AddSingleton<ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces.IBaselineService, ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.OnPremBaselineService>();
		// Customer events go through CloudCustomerEventService. The raw IEventService is the
		// shared application instance added on the next line.
		services.AddSingleton<ICustomerEventService, ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.Cloud.CloudCustomerEventService>();
		services.AddSingleton(eventService);
		services.AddSingleton<IGlobalTransientStorageProvider, GlobalTransientStorageProvider>();

		services.AddSingleton(localDiskStorage);

		services.AddSingleton<INotificationService, NotificationServiceV5>();
		services.AddSingleton<IOffice365ServiceFactory, Office365ServiceFactory>();
		services.AddSingleton<IPluginServiceProviderHostRw, PluginServiceProviderHostRw>();

		// Minimal handling for :IServerLicenseProvider
		services.AddSingleton<IServerLicenseProvider, CloudServerLicenseProvider>();

		services.AddSingleton<ISourceReportService, SourceReportService>();
		// Services in this container that ask for a timer task service get NullTimerTaskService
		// instead of the application's timer service.
		services.AddSingleton<ITimerTaskService, NullTimerTaskService>();
		services.AddSingleton<IRuntimeJobCreatorFactory, RuntimeJobCreatorFactory>();

		// Services here that depend on IPendingJobQueue receive CloudPendingJobQueueEnqueueOnly.
		services.AddSingleton<IPendingJobQueue, ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud.CloudPendingJobQueueEnqueueOnly>();
		services.AddSingleton<IJobInfoFactory, JobInfoFactory>();

		services.AddSingleton<ICubeMonitorService, CubeMonitorService>();
		services.AddSingleton<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
		services.AddSingleton<IScheduledJobService, ScheduledJobService>();

		// Building the provider creates no services yet. Each singleton is created on first
		// request and then reused for the container's lifetime.
		return services.BuildServiceProvider();
	}
}

/// <summary>
/// Pairs a customer id with its own container. RunTasks may be called repeatedly, and each call
/// reuses the same singleton instances.
/// </summary>
public class CustomerPollingTaskService
	: IDisposable
{
	private readonly ILogger _logger;
	private readonly ServiceProvider serviceProvider; // handle job exec / collection heaps

	public CustomerPollingTaskService
	(
		string customerId,
		IServiceProvider appServiceProvider,
		ILogger logger
	)
	{
		CustomerId = customerId;
		_logger = logger;
		// The container is built eagerly in the constructor, so every instance of this class owns
		// one until Dispose.
		this.serviceProvider = CustomerPollingTaskServiceProvider.CreateServiceProvider
		(
			appServiceProvider,
			customerId,
			logger
		);
	}

	public string CustomerId { get; }

	/// <summary>
	/// The steps run in a fixed order: polling cubes, then schedules, then history retention. If an
	/// earlier step throws, the later steps do not run in that call.
	/// </summary>
	public async Task RunTasks()
	{
		var cubeMonitorService = serviceProvider.GetRequiredService<ICubeMonitorService>();
		var scheduledJobService = serviceProvider.GetRequiredService<IScheduledJobService>();
		var jobHistoryRepositoryService = serviceProvider.GetRequiredService<IJobHistoryRepositoryService>();

		await cubeMonitorService.CheckPollingCubes();
		await scheduledJobService.CheckSchedules();
		// This step is synchronous and finishes before RunTasks completes.
		jobHistoryRepositoryService.EnforceRetention();
	}

	public void Dispose()
	{
		// Disposing the container also disposes disposable singletons it created itself, but not
		// the shared instances that were passed in.
		this.serviceProvider?.SafeDispose();
	}
}

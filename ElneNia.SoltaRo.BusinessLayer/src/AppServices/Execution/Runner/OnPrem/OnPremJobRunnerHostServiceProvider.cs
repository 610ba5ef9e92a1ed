/*
 * Builds a standalone dependency-injection container for running the jobs of one workspace against
 * one repository path. The caller's settings service and logger go in as ready-made instances, and
 * the workspace id and repo path are captured by factory lambdas. Every other service is built by
 * the container from its registered type. Services are created lazily, so each singleton comes
 * into being the first time something resolves it, usually through the dependency chain of
 * whatever the caller resolves first. The order of registrations between different interfaces has
 * no effect; only a second registration of the same interface would matter, because the container
 * hands out the last one.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.WebApp.Services;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

/// <summary>
/// Builds the service container for one job run of a single workspace. Every service but the HAR
/// logging factory (one per caller, as in the app) is registered as a singleton, so one instance is
/// shared across the whole run and is disposed together with the returned provider.
/// </summary>
public static class OnPremJobRunnerHostServiceProvider
{
    /// <summary>
    /// The caller owns the returned provider and must dispose it to release the singletons the
    /// container created. The bootstrapper settings service and the logger wrapper are registered
    /// as existing instances, and the container does not dispose instances it did not create.
    /// </summary>
    public static ServiceProvider CreateServiceProvider(BootstrapperSettingsService bootstrapperSettingsService,
        string repoPath, string workspaceId, ILogger logger)
    {
        var serviceCollection = new ServiceCollection();

        // Every plain ILogger resolved from this container is this single wrapper built from the
        // caller's logger, so all services share one logging sink.
        var archiveLoggerWrapper = new ArchiveLoggerWrapper(logger);
        serviceCollection.AddSingleton<ILogger>(archiveLoggerWrapper);
        // Open-generic mapping: a request for ILogger<T> yields a TypedLogger<T> for that T, and
        // because it is a singleton it is created once per closed type.
        serviceCollection.AddSingleton(typeof(ILogger<>), typeof(TypedLogger<>));

        serviceCollection.AddSingleton<IBootstrapperSettingsService>(bootstrapperSettingsService);
        // These lambdas capture workspaceId and repoPath, so the locator and path service always
        // report the values passed to this call; each lambda runs once, on first resolve.
        serviceCollection.AddSingleton<IWorkspaceLocator>(provider => new OnPremStaticWorkspaceLocator(workspaceId));
        serviceCollection.AddSingleton<IRepoPathService>(provider => new RepoPathService(repoPath));
        serviceCollection.AddSingleton<IRepositoryStorageService, FileRepositoryStorageService>();
        serviceCollection.AddSingleton<IRepositoryCacheService, RepositoryCacheService>();
        serviceCollection.AddSingleton<ISettingsRepositoryService, SettingsRepositoryService>();
        serviceCollection.AddSingleton<IAuditServiceRepository, OnPremAuditServiceRepository>();
        serviceCollection.AddSingleton<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
        serviceCollection.AddSingleton<IRemoteJobRepositoryService, RemoteJobRepositoryService>();
        serviceCollection.AddSingleton<IDatasourceRepositoryService, DatasourceRepositoryService>();
        serviceCollection.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        serviceCollection.AddSingleton<IOffice365OAuthRepositoryService, Office365OAuthRepositoryService>();
        serviceCollection.AddSingleton<ISourceReportRepositoryService, SourceReportRepositoryService>();
        serviceCollection.AddSingleton<IAuthenticationRepositoryService, AuthenticationRepositoryService>();
        serviceCollection.AddSingleton<IMachineHashServiceFactory, MachineHashServiceFactoryWithRepository>();
        serviceCollection.AddSingleton<ILicenseStorageServiceFactory, LicenseStorageServiceFactoryWithRepository>();

        serviceCollection.AddSingleton<IDataCollectionRepositoryService, DataCollectionRepositoryService>();
        serviceCollection.AddSingleton<ITriggerStorageService, TriggerStorageService>();
        serviceCollection.AddSingleton<ILoadBalancerRepositoryService, LoadBalancerRepositoryService>();

        serviceCollection.AddSingleton<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
        serviceCollection.AddSingleton<IContactRepositoryService, ContactRepositoryService>();

        serviceCollection.AddSingleton<IDebugSettingsService, OnPremDebugSettingsService>();
        serviceCollection.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
        serviceCollection.AddSingleton<IAuditService, OnPremRunnerAuditService>();
        serviceCollection.AddSingleton<IBaselineService, OnPremBaselineService>();

        serviceCollection.AddSingleton<ICustomerEventService, OnPremCustomerEventService>();

        serviceCollection.AddSingleton<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
        serviceCollection.AddSingleton<IDataCollectionDatabaseServiceRw, DataCollectionDatabaseServiceRw>();
        serviceCollection.AddSingleton<IContactService, ContactService>();

        // NullTriggerRoutingService here and NullTimerTaskService further down fill these
        // interfaces, so services that take them as dependencies can still be constructed in this
        // container.
        serviceCollection.AddSingleton<ITriggerRoutingService, NullTriggerRoutingService>();
        serviceCollection.AddSingleton<IDataCollectionService, DataCollectionService>();

        serviceCollection.AddSingleton<IEventService, MqttEventService>();
        serviceCollection.AddSingleton<IGlobalTransientStorageProvider, GlobalTransientStorageProvider>();
        serviceCollection.AddSingleton<ILocalDiskStorage, LocalDiskStorage>();

        serviceCollection.AddSingleton<INotificationService, NotificationServiceV5>();
        serviceCollection.AddSingleton<IOffice365ServiceFactory, Office365ServiceFactory>();
        serviceCollection.AddSingleton<IPluginServiceProviderHostRw, PluginServiceProviderHostRw>();
        // This is the only transient registration, so each resolve returns a new factory instead
        // of a shared one.
        serviceCollection.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();

        serviceCollection.AddSingleton<IServerLicenseProvider, OnPremServerLicenseProvider>();

        serviceCollection.AddSingleton<ISourceReportService, SourceReportService>();

        serviceCollection.AddSingleton<ITimerTaskService, NullTimerTaskService>();
        serviceCollection.AddSingleton<IVariableService, VariableService>();
        serviceCollection.AddSingleton<IJobExecutor, JobExecutor>();

        serviceCollection.AddSingleton<IJobRunner, JobRunner>();

        // BuildServiceProvider without options does not check registrations when it builds. A
        // missing or unresolvable dependency therefore only shows up as an exception when a
        // service that needs it is first resolved, not here.
        return serviceCollection.BuildServiceProvider();
    }
}

/*
 * Builds a standalone dependency-injection container for a job runner that serves one customer in
 * the cloud. It registers every service as a singleton, so each type is created at most once per
 * returned provider and is shared by everything that resolves it. The caller's configuration,
 * customer id, temp folder and logger are captured into instances or factory closures, so the
 * provider stays tied to those values. Factory registrations run only when first resolved, so
 * their dependencies may be registered later in the method. The caller owns the returned
 * ServiceProvider, and disposing it disposes the disposable singletons it created.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.Execution;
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
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;

public static class CloudJobRunnerHostServiceProvider
{
    /// <summary>
    /// Each call starts from an empty ServiceCollection, so providers built for different customers
    /// share no service instances.
    /// </summary>
    public static ServiceProvider CreateServiceProvider(Microsoft.Extensions.Configuration.IConfiguration configuration, string customerId, string localTempFolder, ILogger logger)
    {
        var cloudServiceCollection = new ServiceCollection();

        // Register common dependencies
        var archiveLoggerWrapper = new ArchiveLoggerWrapper(logger);
        // Registered as a ready instance under its concrete type, so it resolves only when
        // ArchiveLoggerWrapper itself is requested, not ILogger.
        cloudServiceCollection.AddSingleton(archiveLoggerWrapper);
        cloudServiceCollection.AddSingleton(typeof(ILogger<>), typeof(TypedLogger<>));
        #pragma warning disable
        // The configuration wrapper is built immediately, before the provider exists, so it is
        // bound to the configuration passed to this call.
        cloudServiceCollection.AddSingleton<ICloudConfiguration>(new CloudConfiguration(configuration,
            LogUtils.GetTypedLogger<ICloudConfiguration>(logger)));
        cloudServiceCollection.AddSingleton<ISecureTokenService, SecureTokenService>();

        cloudServiceCollection.AddSingleton<IAuditJobExecutionService, AuditJobExecutionService>();
        #pragma warning restore
        
        cloudServiceCollection.AddSingleton<ICustomerSecureTokenService, CustomerSecureTokenService>();

        // The customer id is fixed at first resolution by the object initializer; the data service
        // it needs is resolved through the factory registered below.
        cloudServiceCollection.AddSingleton<ICustomerInfoProvider>(provider => new CloudStaticCustomerInfoProvider(
            provider.GetRequiredService<MultiTenant.TenantDatabase.Interfaces.IApplicationDataService>(),
            LogUtils.GetTypedLogger<ICustomerInfoProvider>(logger))
        {
            CustomerId = customerId
        });

        // Builds the tenant data service lazily. The database connection string comes from the
        // secure token service rather than from configuration. Because the registration is a
        // singleton, one ApplicationDbContext is created per provider and shared by every consumer
        // for the provider's lifetime.
        cloudServiceCollection.AddSingleton<MultiTenant.TenantDatabase.Interfaces.IApplicationDataService>(provider =>
        {
            var secureTokenService = provider.GetRequiredService<ISecureTokenService>();
            var appDatabaseConnectionString = secureTokenService.GetToken(SecureTokenService.AppDatabaseConnectionString);
            var dbContext = new MultiTenant.TenantDatabase.ApplicationDbContext(appDatabaseConnectionString);
            var cloudConfiguration = provider.GetRequiredService<ICloudConfiguration>();
            return new MultiTenant.TenantDatabase.Services.ApplicationDataService(dbContext, cloudConfiguration);
        });

        // From here on, type-to-type singletons let the container choose and fill constructors
        // when a service is first requested, so a missing dependency surfaces then, not while
        // registering.
        cloudServiceCollection.AddSingleton<IWorkspaceLocator, AppServices.Storage.CloudWorkspaceLocator>();

        cloudServiceCollection.AddSingleton<AppServices.Storage.Device.Interfaces.IRepositoryCacheService, AppServices.Storage.Device.RepositoryCacheService>();

        // Register the appropriate storage services
        cloudServiceCollection.AddSingleton<IRepositoryStorageService, AppServices.Storage.Device.AzureRepositoryStorageService>();
        cloudServiceCollection.AddSingleton<ISettingsRepositoryService, AppServices.Storage.Repositories.SettingsRepositoryService>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IJobHistoryDatabaseRepositoryService, AppServices.Storage.Repositories.JobHistoryDatabaseRepositoryService>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IRemoteJobRepositoryService, AppServices.Storage.Repositories.RemoteJobRepositoryService>();
        cloudServiceCollection.AddSingleton<IDatasourceRepositoryService, AppServices.Storage.Repositories.DatasourceRepositoryService>();
        cloudServiceCollection.AddSingleton<IDistributorRepositoryService, AppServices.Storage.Repositories.DistributorRepositoryService>();
        cloudServiceCollection.AddSingleton<IOffice365OAuthRepositoryService, AppServices.Storage.Repositories.Office365OAuthRepositoryService>();
        cloudServiceCollection.AddSingleton<ISourceReportRepositoryService, AppServices.Storage.Repositories.SourceReportRepositoryService>();
        cloudServiceCollection.AddSingleton<IAuthenticationRepositoryService, AppServices.Storage.Repositories.AuthenticationRepositoryService>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IMachineHashServiceFactory, AppServices.Storage.Repositories.MachineHashServiceFactoryWithRepository>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.ILicenseStorageServiceFactory, AppServices.Storage.Repositories.LicenseStorageServiceFactoryWithRepository>();
        cloudServiceCollection.AddSingleton<AppServices.DataCollection.Storage.IDataCollectionRepositoryService, AppServices.DataCollection.Storage.DataCollectionRepositoryService>();
        cloudServiceCollection.AddSingleton<ITriggerStorageService, AppServices.DataCollection.Storage.TriggerStorageService>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IDatabaseRepositoryServiceRw, AppServices.Storage.Repositories.DatabaseRepositoryServiceRw>();
        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IContactRepositoryService, AppServices.Storage.Repositories.ContactRepositoryService>();

        // The on-prem implementations of debug settings and baselines are the ones this cloud
        // container hands out.
        cloudServiceCollection.AddSingleton<AppServices.Settings.IDebugSettingsService, AppServices.Settings.OnPremDebugSettingsService>();

        cloudServiceCollection.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
        // Consumers that inject IAuditService directly get the null implementation, while anything
        // that goes through IAuditServiceFactory gets what that factory produces.
        cloudServiceCollection.AddSingleton<IAuditService, NullAuditService>();


        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IBaselineService, AppServices.Storage.Repositories.OnPremBaselineService>();

        cloudServiceCollection.AddSingleton<AppServices.EventHub.ICustomerEventService, AppServices.EventHub.Cloud.CloudCustomerEventService>();

        cloudServiceCollection.AddSingleton<Database.IJobDatabaseServiceRw, Database.JobDatabaseServiceRw>();
        cloudServiceCollection.AddSingleton<Database.IDataCollectionDatabaseServiceRw, Database.DataCollectionDatabaseServiceRw>();

        cloudServiceCollection.AddSingleton<Database.IContactService, Database.ContactService>();

        cloudServiceCollection.AddSingleton<ITriggerRoutingService, AppServices.DataCollection.Automation.TriggerRoutingService>();
        cloudServiceCollection.AddSingleton<AppServices.DataCollection.IDataCollectionService, AppServices.DataCollection.DataCollectionService>();

        cloudServiceCollection.AddSingleton<AppServices.EventHub.IEventService, AppServices.EventHub.Cloud.AzurePubSubEventService>();


        cloudServiceCollection.AddSingleton<AppServices.Storage.Repositories.Interfaces.IGlobalTransientStorageProvider, AppServices.Storage.Repositories.GlobalTransientStorageProvider>();

        // Type-based registration of local disk storage; the factory registration that follows is
        // added after it for the same service type.
        cloudServiceCollection
            .AddSingleton<AppServices.Storage.Device.Interfaces.ILocalDiskStorage, AppServices.Storage.Device.LocalDiskStorage>(); // on Cloud Job Runner 

        // For a single-service request the default container returns the last registration for a
        // type, so consumers of ILocalDiskStorage receive this instance, rooted at localTempFolder
        // through RepoPathService. An IEnumerable<ILocalDiskStorage> request would return both
        // registrations.
        cloudServiceCollection.AddSingleton<AppServices.Storage.Device.Interfaces.ILocalDiskStorage>(provider =>
            new AppServices.Storage.Device.LocalDiskStorage(new AppServices.Storage.Device.RepoPathService(localTempFolder), provider.GetService<ILogger<AppServices.Storage.Device.Interfaces.ILocalDiskStorage>>()));

        cloudServiceCollection.AddSingleton<BusinessLayer.Execution.Notification.INotificationService, BusinessLayer.Execution.Notification.NotificationServiceV5>(); // NOTE: USED ON CLOUD!!!!

        cloudServiceCollection.AddSingleton<IOffice365ServiceFactory, Office365ServiceFactory>();

        cloudServiceCollection.AddSingleton<IPluginServiceProviderHostRw, PluginServiceProviderHostRw>();
        // A shared ready instance is registered, so every consumer gets the same null HAR logging
        // factory.
        cloudServiceCollection.AddSingleton<ICWHarLoggingFactory>(NullHarLoggingFactory.Instance);

        // Register license provider
        cloudServiceCollection.AddSingleton<IServerLicenseProvider, AppServices.License.CloudServerLicenseProvider>(); // USED In CLOUD 

        // Register the source report service
        cloudServiceCollection.AddSingleton<ISourceReportService, SourceReportService>(); // USED ON CLOUD

        cloudServiceCollection.AddSingleton<AppServices.TimerTask.ITimerTaskService, AppServices.TimerTask.TimerTaskService>();

        cloudServiceCollection.AddSingleton<BusinessLayer.Execution.Variables.IVariableService, BusinessLayer.Execution.Variables.VariableService>();

        cloudServiceCollection.AddSingleton<BusinessLayer.Execution.Runner.IJobExecutor, BusinessLayer.Execution.Runner.JobExecutor>(); // USED IN CLOUD


        // The job runner sits at the top of the graph; resolving it pulls in the executor,
        // storage, notification and event services registered above.
        cloudServiceCollection.AddSingleton<IJobRunner, JobRunner>(); // USED IN CLOUD

        // Built with default options, so registrations are not validated here; a service whose
        // dependencies cannot be satisfied fails only when it is first resolved.
        return cloudServiceCollection.BuildServiceProvider();
    }
}

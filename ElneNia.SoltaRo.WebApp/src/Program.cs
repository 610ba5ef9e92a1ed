/*
 * Parses the command line, sets up logging and plugins, then either runs a single job in-process
 * or builds and runs a web host, building it again whenever Restart was called. The requested mode
 * picks a Globals.ApplicationMode group, a Startup class and the extra services registered in
 * ConfigureServices. Static state links the steps: the install folder chosen in Main feeds the log
 * path and the bootstrap settings, the logging switch is shared with the logger, and the restart
 * flags drive the loop in Main while being exposed to other code.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using MQTTnet.AspNetCore;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using System.Security.Cryptography.X509Certificates;
using CommandLine;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ElneNia.SoltaRo.WebApp;

/// <summary>
/// Starts the web app, the job rig or a job runner, by the mode given on the command line.
/// </summary>
public class Program
{
    /// <summary>
    /// Parsed with unknown arguments ignored, so extra flags do not stop startup; every option is
    /// optional.
    /// </summary>
    public class Options
    {
        /// <summary>OnPremWebApp (default), OnPremJobApp, OnPremJobRunner, CloudMultiTenantWebApp, CloudMultiTenantJobApp.</summary>
        [Option("appmode", Required = false)]
        public string? AppMode { get; set; }

        /// <summary>Install folder that holds settings.json; when not given, two levels above the program (install/Versions/&lt;version&gt;), as the job runner reads it.</summary>
        [Option("install", Required = false)]
        public string? InstallDirectory { get; set; }

        /// <summary>
        /// Repo, workspace, id and mode are used only by the job runner; a missing one is passed on
        /// as an empty string.
        /// </summary>
        [Option("repo", Required = false)]
        public string? Repo { get; set; }

        [Option("workspace", Required = false)]
        public string? Workspace { get; set; }

        [Option("id", Required = false)]
        public string? Id { get; set; }

        /// <summary>Job runner mode: writeback or distribution.</summary>
        [Option("mode", Required = false)]
        public string? Mode { get; set; }
    }

    /// <summary>
    /// The logger reads its minimum level from this switch, so changing MinimumLevel at runtime
    /// takes effect without rebuilding the logger.
    /// </summary>
    public static LoggingLevelSwitch LogLevelSwitch { get; } = new(LogEventLevel.Information);

    /// <summary>
    /// Cleared before each host is built.
    /// </summary>
    public static bool AppIsReady { get; set; }

    /// <summary>
    /// True from a Restart call until the next host has been built, so it spans the shutdown of the
    /// old host.
    /// </summary>
    public static bool IsAppRestarting { get; private set; }

    /// <summary>
    /// Checked by the loop in Main after RunAsync returns.
    /// </summary>
    private static bool _restartRequested;
    /// <summary>
    /// Stays null unless --install is given.
    /// </summary>
    private static string? _installDirectory;

    public static string GetInstallDirectory()
    {
        // Without --install, a program in /opt/app/Versions/x/ resolves to /opt/app.
        return _installDirectory ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
    }

    /// <summary>
    /// Asks for the host to be built and run again once the running one stops.
    /// </summary>
    public static void Restart()
    {
        // Only sets the flags; the running host must still stop before the loop in Main builds a
        // new one.
        _restartRequested = true;
        IsAppRestarting = true;
    }

    /// <summary>Outside addresses (Graph, Google) may be pointed elsewhere by configuration.</summary>
    private static void SetOutsideAddresses(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Each address is replaced only when its setting is non-empty, so otherwise the client
        // keeps its own default.
        if (!string.IsNullOrEmpty(configuration["GraphBaseUrl"]))
            Plugin.Office365.Services.Graph.GraphClient.GraphBaseUrl = configuration["GraphBaseUrl"]!;
        if (!string.IsNullOrEmpty(configuration["GraphLoginUrl"]))
            BusinessLayer.AppServices.Office365.Office365Service.LoginBaseUrl = configuration["GraphLoginUrl"]!;
        if (!string.IsNullOrEmpty(configuration["GoogleBaseUrl"]))
            Plugin.Google.Services.SheetsDriveService.BaseUrl = configuration["GoogleBaseUrl"]!;
    }

    public static async Task<int> Main(string[] args)
    {
        // The runner's verbose switch comes with a single dash.
        if (args.Contains("-logging"))
            LogLevelSwitch.MinimumLevel = LogEventLevel.Verbose;

        // '-logging' was handled above and is left out of what the parser sees.
        var parsed = new Parser(s => s.IgnoreUnknownArguments = true)
            .ParseArguments<Options>(args.Where(a => a != "-logging"));
        // Parse errors, including help or version requests, end the process with exit code 1.
        if (parsed is not Parsed<Options> { Value: var options })
            return 1;

        // A relative install path is made absolute against the current directory.
        if (!string.IsNullOrEmpty(options.InstallDirectory))
            _installDirectory = Path.GetFullPath(options.InstallDirectory);

        // Case is ignored, so 'onpremjobapp' works; a missing or unknown mode falls back to
        // OnPremWebApp.
        var appMode = Enum.TryParse<ApplicationModeEnum>(options.AppMode, true, out var m) ? m : ApplicationModeEnum.OnPremWebApp;
        // Globals gets the broad group: both job apps become JobRig, the cloud web app and the
        // cloud job runner become Cloud, and every other mode, OnPremJobRunner included, becomes
        // OnPrem.
        Globals.ApplicationMode = appMode switch
        {
            ApplicationModeEnum.OnPremJobApp or ApplicationModeEnum.CloudMultiTenantJobApp => ApplicationModeEnum.JobRig,
            ApplicationModeEnum.CloudMultiTenantWebApp or ApplicationModeEnum.CloudMultiTenantJobRunner => ApplicationModeEnum.Cloud,
            _ => ApplicationModeEnum.OnPrem
        };

        // The log path depends on the install folder, so the logger is built only after --install
        // has been read; categories under Microsoft log only warnings and above.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LogLevelSwitch)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(GetInstallDirectory(), "Logs", "soltaro-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        try
        {
            // Plugins are registered before any mode runs, the job runner included.
            InitializePlugins();

            // The job runner runs one job and returns 0 without building a host or entering the
            // restart loop.
            if (appMode == ApplicationModeEnum.OnPremJobRunner)
            {
                // A job run started by the web app takes the outside addresses from the environment it inherits.
                SetOutsideAddresses(new Microsoft.Extensions.Configuration.ConfigurationBuilder().AddEnvironmentVariables().Build());
                // The static Serilog logger is wrapped as an ILogger for the runner host.
                var logger = new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger).CreateLogger<Program>();
                await new OnPremJobRunnerHost(logger).Run(options.Repo ?? string.Empty, options.Id ?? string.Empty, options.Mode ?? string.Empty, options.Workspace ?? string.Empty);
                return 0;
            }

            // Each pass builds a new host from a new BootstrapperSettingsService, so after a
            // Restart changed port or certificate settings apply.
            do
            {
                // The flag is cleared before building, so that only a Restart during this run
                // repeats the loop.
                _restartRequested = false;
                AppIsReady = false;
                var host = CreateHostBuilder(args, appMode).Build();
                // IsAppRestarting stays true through Build and turns false just before the new
                // host runs.
                IsAppRestarting = false;
                await host.RunAsync();
            } while (_restartRequested);

            return 0;
        }
        catch (Exception e)
        {
            // Any exception from plugin setup, a job run or the host is logged and ends the
            // process with 1.
            Log.Fatal(e, "SoltaRo stopped on an error");
            return 1;
        }
        finally
        {
            // Flushing in finally keeps the buffered log events, the fatal one included, from
            // being lost at exit.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Hands every plugin's factory to the plugin host.
    /// </summary>
    private static void InitializePlugins()
    {
        // The plugins are handed to PluginFactoryService.Initialize in this order.
        var plugins = new List<IPluginFactory>
        {
            new Plugin.Native.Plugin.NativeFactoryProvider(),
            new Plugin.TM1.Plugin.TM1FactoryProviderRw(),
            new Plugin.TM1.Plugin.TM1FactoryProvider(),
            new Plugin.SQL.Plugin.SQLFactoryProvider(),
            new Plugin.Office365.Plugin.Office365FactoryProvider(),
            new Plugin.Google.Plugin.GoogleFactoryProvider(),
            new Plugin.Adaptive.Plugin.AdaptiveFactoryProvider(),
            new Plugin.Anaplan.Plugin.AnaplanFactoryProvider(),
            new Plugin.Oracle.Plugin.OracleFactoryProvider(),
            new Plugin.Pigment.Plugin.PigmentFactoryProvider(),
        };
        // The binder knows the types of the assemblies loaded by now: the V4 upgrade's saved
        // values (a restored v4 backup's variables) are stored through it too.
        _ = typeof(BusinessLayer.V4.Database.V4RW.SaveModel.SaveVariableValueModel).Assembly;
        // Plugin setup logs through the Serilog logger under the Program category.
        PluginFactoryService.Initialize(plugins, new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger).CreateLogger<Program>());
    }

    private static IHostBuilder CreateHostBuilder(string[] args, ApplicationModeEnum appMode)
    {
        // The settings are read from the install folder and supply the listening port and
        // certificate used below.
        var bootstrapper = new BootstrapperSettingsService(GetInstallDirectory());
        var settings = bootstrapper.Settings;

        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSerilog()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStaticWebAssets();
                webBuilder.ConfigureKestrel(kestrel =>
                {
                    // One endpoint listens on all interfaces at the configured port. It uses HTTPS
                    // only when SSL is on and a certificate file is named, and plain HTTP
                    // otherwise.
                    kestrel.ListenAnyIP(settings.ListenPortNumber, listen =>
                    {
                        if (settings.UseSSL && !string.IsNullOrEmpty(settings.CertificateFile))
                            listen.UseHttps(X509CertificateLoader.LoadPkcs12FromFile(settings.CertificateFile, settings.UnencryptedCertificatePassword));
                    });
                    // The web app hosts the MQTT broker that its job runners and event service
                    // reach on the web app port plus one.
                    if (appMode == ApplicationModeEnum.OnPremWebApp)
                        kestrel.ListenAnyIP(settings.ListenPortNumber + 1, listen => listen.UseMqtt());
                });
                // Every mode not listed, CloudMultiTenantJobRunner included, uses the on-prem web
                // app startup.
                switch (appMode)
                {
                    case ApplicationModeEnum.OnPremJobApp:
                        webBuilder.UseStartup<OnPremJobRigStartup>();
                        break;
                    case ApplicationModeEnum.CloudMultiTenantWebApp:
                        webBuilder.UseStartup<CloudWebAppStartup>();
                        break;
                    case ApplicationModeEnum.CloudMultiTenantJobApp:
                        webBuilder.UseStartup<CloudJobRigStartup>();
                        break;
                    default:
                        webBuilder.UseStartup<OnPremWebAppStartup>();
                        break;
                }
            })
            .ConfigureServices((context, services) =>
            {
                // Here the outside addresses come from the host's configuration, whereas the job
                // runner reads only environment variables.
                SetOutsideAddresses(context.Configuration);

                // Modes not listed here add no services beyond those of their Startup class.
                switch (appMode)
                {
                    case ApplicationModeEnum.OnPremJobApp:
                        // The on-prem job rig gets its hosted services plus the rig page services;
                        // the cloud job app gets only the page services.
                        OnPremJobRigStartup.ConfigureHostedServices(services);
                        AddRigPageServices(services);
                        break;
                    case ApplicationModeEnum.CloudMultiTenantJobApp:
                        AddRigPageServices(services);
                        break;
                    case ApplicationModeEnum.CloudMultiTenantWebApp:
                        AddTabServices(services);
                        break;
                    case ApplicationModeEnum.OnPremWebApp:
                        OnPremWebAppStartup.ConfigureHostedServices(services);
                        // Defined for the web app and registered by no startup, with the job queue,
                        // runner factory, monitor and trigger routing they and the local API use.
                        services.AddSingleton<IPendingJobQueue, OnPremWebAppPendingJobQueue>();
                        services.AddSingleton<IRemoteExecutionRunnerFactory, OnPremRemoteExecutionRunnerFactory>();
                        services.AddSingleton<IJobExecutionMonitor, JobExecutionMonitor>();
                        services.AddSingleton<BusinessLayer.AppServices.LoadBalancer.ILoadBalancerRepositoryService, BusinessLayer.AppServices.LoadBalancer.LoadBalancerRepositoryService>();
                        services.AddSingleton<ITriggerRoutingService, TriggerRoutingService>();
                        // Hosted services start and stop with the host, so a Restart stops them
                        // and creates them anew.
                        services.AddHostedService<OnPremJobQueueConsumerHostedService>();
                        services.AddHostedService<OnPremCubeMonitorHostedService>();
                        services.AddHostedService<OnPremJobHistoryRetentionHostedService>();
                        services.AddHostedService<OnPremTriggerHostedService>();
                        services.AddScoped<BusinessLayer.AppServices.Scheduling.IScheduledJobService, BusinessLayer.AppServices.Scheduling.ScheduledJobService>();
                        services.AddScoped<BusinessLayer.AppServices.API.CubePolling.ICubeMonitorService, BusinessLayer.AppServices.API.CubePolling.CubeMonitorService>();
                        services.AddSingleton<WebHookTriggerService>();
                        services.AddSingleton<IVariableService, VariableService>();
                        services.AddScoped<IJobInfoFactory, JobInfoFactory>();
                        services.AddScoped<ISourceReportService, SourceReportService>();
                        services.AddScoped<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
                        services.AddScoped<IDataCollectionDatabaseServiceRw, DataCollectionDatabaseServiceRw>();
                        services.AddScoped<IContactService, ContactService>();
                        services.AddScoped<IRuntimeJobCreatorFactory, RuntimeJobCreatorFactory>();
                        services.AddScoped<IDatabaseUpgradeServiceRw, DatabaseUpgradeServiceRw>();
                        services.AddScoped<IGlobalVariableRepositoryService, GlobalVariableRepositoryService>();
                        services.AddScoped<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
                        services.AddScoped<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
                        services.AddScoped<IRemoteJobRepositoryService, RemoteJobRepositoryService>();
                        services.AddScoped<ISourceReportRepositoryService, SourceReportRepositoryService>();
                        services.AddScoped<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
                        services.AddScoped<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
                        services.AddScoped<IContactRepositoryService, ContactRepositoryService>();
                        services.AddScoped<IUserJobExecutionDatabaseProvider, UserJobExecutionDatabaseProvider>();
                        services.AddScoped<IBaselineService, OnPremBaselineService>();
                        services.AddScoped<IReportParametersDiscoveryService, ReportParametersDiscoveryService>();
                        services.AddScoped<IPluginServiceProviderHostFactoryRw, PluginServiceProviderHostFactoryRw>();
                        services.AddScoped<IUserScopedPluginServiceProviderHostRw, UserScopedPluginServiceProviderHostRw>();
                        services.AddScoped<IGlobalEditJobService, OnPremGlobalEditJobService>();
                        services.AddScoped<IUserEditJobService, UserEditJobService>();
                        services.AddScoped<IGlobalEditJEService, GlobalEditJEService>();
                        services.AddScoped<IUserEditJEService, UserEditJEService>();
                        // The tab services shared with the cloud web app are added last.
                        AddTabServices(services);
                        break;
                }
            });
    }

    /// <summary>
    /// The services that the web app's tabs inject, registered alike by the on-prem and the cloud
    /// web app; those that read the repository are scoped, as the cloud's repository storage is.
    /// </summary>
    private static void AddTabServices(IServiceCollection services)
    {
        services.AddScoped<IGlobalEditDataCollectionService, OnPremGlobalEditDataCollectionService>();
        services.AddScoped<IUserEditContributionProjectService, UserEditContributionProjectService>();
        services.AddScoped<BusinessLayer.AppServices.DataCollection.Storage.IDataCollectionRepositoryService, BusinessLayer.AppServices.DataCollection.Storage.DataCollectionRepositoryService>();
        services.AddScoped<BusinessLayer.AppServices.DataCollection.IDataCollectionService, BusinessLayer.AppServices.DataCollection.DataCollectionService>();
        services.AddScoped<ITriggerStorageService, BusinessLayer.AppServices.DataCollection.Storage.TriggerStorageService>();
        services.AddScoped<BusinessLayer.AppServices.DataCollection.Authentication.IContributionAuthenticationService, BusinessLayer.AppServices.DataCollection.Authentication.ContributionAuthenticationService>();
        services.AddScoped<BusinessLayer.Database.IConfigurationDatabaseService, BusinessLayer.Database.ConfigurationDatabaseService>();
        services.AddScoped<BusinessLayer.Execution.Export.IJournalExportService, BusinessLayer.Execution.Export.JournalExportService>();
        services.AddScoped<IPluginServiceProviderHostFactory, PluginServiceProviderHostFactory>();
        services.AddScoped<IUserScopedPluginServiceProviderHost, UserScopedPluginServiceProviderHost>();
        // IUpgradeService is a singleton, unlike the scoped services around it, so one instance
        // serves the whole host.
        services.AddSingleton<BusinessLayer.AppServices.Upgrade.IUpgradeService, BusinessLayer.AppServices.Upgrade.UpgradeService>();
        // Registers access to the browser's local storage for the components.
        Blazored.LocalStorage.ServiceCollectionExtensions.AddBlazoredLocalStorage(services);
    }

    /// <summary>
    /// The services that a job rig's pages (activity, configuration, software versions, host
    /// status) inject, registered alike by the on-prem and the cloud job app.
    /// </summary>
    private static void AddRigPageServices(IServiceCollection services)
    {
        // Every rig page service is a singleton, living as long as one host.
        services.AddSingleton<Plugin.Common.Application.Settings.ISettingsRepositoryService, BusinessLayer.AppServices.Storage.Repositories.SettingsRepositoryService>();
        services.AddSingleton<BusinessLayer.AppServices.LoadBalancer.ILoadBalancerRepositoryService, BusinessLayer.AppServices.LoadBalancer.LoadBalancerRepositoryService>();
        services.AddSingleton<BusinessLayer.AppServices.Upgrade.IUpgradeService, BusinessLayer.AppServices.Upgrade.UpgradeService>();
        services.AddSingleton<BusinessLayer.AppServices.Support.ISupportService, BusinessLayer.AppServices.Support.JobRigSupportService>();
        // A job rig resolves repository backup to NullRepositoryBackupService, so pages that
        // inject it still get an instance.
        services.AddSingleton<BusinessLayer.AppServices.Storage.Device.IRepositoryBackupService, BusinessLayer.AppServices.Storage.Device.NullRepositoryBackupService>();
        services.AddSingleton<IJobExecutionMonitor, JobExecutionMonitor>();
        services.AddSingleton<BusinessLayer.AppServices.Audit.IAuditServiceFactory, BusinessLayer.AppServices.Audit.AuditServiceFactory>();
        // Audit likewise resolves to NullAuditService, while the audit service factory keeps its
        // full implementation.
        services.AddSingleton<Plugin.Common.Application.Audit.IAuditService, BusinessLayer.AppServices.Audit.NullAuditService>();
    }
}

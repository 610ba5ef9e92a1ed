/*
 * Sets up the cloud-hosted web app in two stages that the ASP.NET Core host runs in order:
 * ConfigureServices first, then Configure. ConfigureServices registers Microsoft Identity sign-in
 * with Graph access and in-memory token caches, and proxy and redirect handling keyed on a
 * configured redirect URL. It also registers the business, repository, plugin and UI services,
 * mostly scoped, with singletons for shared configuration, data access and events. Configure reads
 * registered services to log and audit the application's start and its configuration validity, and
 * defers starting the event service until the host has started. It then builds the request
 * pipeline. Audit, remote execution, trigger routing and repository backup are bound to null
 * implementations in this host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Identity.Web;
using MudBlazor.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.WebApp.Services.CircuitManagement;
using ElneNia.SoltaRo.WebApp.Services.Hosted;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Hosted.Cloud;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.SoltaRo.WebApp.Services.InstanceProvider;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.Utils.Static;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Blazored.SessionStorage;
using Microsoft.Azure.SignalR;
using System.Linq;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Identity.Web.UI;


namespace ElneNia.SoltaRo.WebApp.Services.Bootstrap
{
    /// <summary>
    /// Startup class handed to the web host, which calls its constructor with configuration and
    /// environment and then calls ConfigureServices before Configure.
    /// </summary>
    public class CloudWebAppStartup
    {
        public IConfiguration Configuration { get; }
        public IWebHostEnvironment Environment { get; }

        public CloudWebAppStartup(IConfiguration config, IWebHostEnvironment env)
        {
            Configuration = config;
            Environment = env;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Forwards the non-generic ILogger to ILogger<CloudWebAppStartup>, so any consumer
            // asking for plain ILogger, including Configure's logger parameter, logs under this
            // class's category.
            services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetService<ILogger<CloudWebAppStartup>>());
          
            // Makes every cookie Secure; the policy is applied only where UseCookiePolicy runs in
            // the pipeline below.
            services.Configure<CookiePolicyOptions>(options => { options.Secure = CookieSecurePolicy.Always; });
           
            // Configure Authentication
            string[] initialScopes = Configuration["DownstreamApi:Scopes"]?.Split(' ');
            // Scopes come from the space-separated DownstreamApi:Scopes value, so "User.Read
            // Mail.Send" yields two scopes, and a missing key passes null. Tokens are cached in
            // process memory, so they are not shared between instances and are lost on restart.
            services.AddAuthentication("OpenIdConnect")
                .AddMicrosoftIdentityWebApp(Configuration.GetSection("AzureAd"))
                .EnableTokenAcquisitionToCallDownstreamApi(initialScopes)
                .AddMicrosoftGraph(Configuration.GetSection("DownstreamApi"))
                .AddInMemoryTokenCaches();


            // Configure post logout redirect    
            services.Configure<OpenIdConnectOptions>("OpenIdConnect", options => { options.Events.OnSignedOutCallbackRedirect = context => { context.HttpContext.Response.Redirect("/"); context.HandleResponse(); return Task.CompletedTask; }; });

           // Configure forwarded headers middleware
            string redirectUrl = Configuration.GetConnectionString("RedirectUrl");
            // These domains and redirectUrl are read as connection strings rather than plain
            // settings; an empty redirectUrl turns off both option blocks below, leaving forwarded
            // headers and the sign-in redirect URI at their defaults.
            string azureAppServiceSiteDomain = Configuration.GetConnectionString("AzureAppServiceSiteDomain");
            string azureFdDomain = Configuration.GetConnectionString("AzureFdDomain");
            string azureRwDomain = Configuration.GetConnectionString("AzureRwDomain");

            // The lambda runs when the options are first resolved, using the values captured
            // above.
            services.Configure<ForwardedHeadersOptions>(options =>
            {
                if (!string.IsNullOrEmpty(redirectUrl))
                {
                    options.ForwardedHeaders = ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost;
                    // Clearing both lists lets forwarded headers be applied from any sending
                    // address, so AllowedHosts is left as the only limit, and it applies to
                    // X-Forwarded-Host values.
                    options.KnownNetworks.Clear();
                    options.KnownProxies.Clear();
                    options.AllowedHosts = new List<string> { azureAppServiceSiteDomain, azureFdDomain, azureRwDomain };
                    // Writes the redirect URL through Serilog's static logger, because no injected
                    // logger exists inside this options callback.
                    Log.Information(redirectUrl);
                }
            });

            // Configure redirectUrl for message authentication        
            services.Configure<OpenIdConnectOptions>("OpenIdConnect", options =>
            {
                if (!string.IsNullOrEmpty(redirectUrl))
                {
                    // Saves whatever handler is already set and calls it first. Assigning the new
                    // handler without chaining would silently drop the earlier handler's work.
                    var previousRedirectHandler = options.Events.OnRedirectToIdentityProvider;
                    options.Events.OnRedirectToIdentityProvider = async context =>
                    {
                        if (previousRedirectHandler != null)
                        {
                            await previousRedirectHandler(context);
                        }
                        // Set after the earlier handler runs, so the configured URL replaces any
                        // redirect URI that handler chose.
                        context.ProtocolMessage.RedirectUri = redirectUrl;
                    };
                }
            });

            // Layer on identity UI
            services.AddControllersWithViews().AddMicrosoftIdentityUI();

            // Handle consent and claims challenge for blazor client
            services.AddServerSideBlazor(options => { options.DetailedErrors = Environment.IsDevelopment(); })
                .AddMicrosoftIdentityConsentHandler();

            // Add Authorization
            services.AddHttpContextAccessor();
            // One user session per scope, which in Blazor Server is one per circuit, read through
            // the HTTP context accessor registered above.
            services.AddScoped<IUserSession, MultiTenantUserSession>();

            services.AddRazorPages();
            
            
            services.AddSingleton<ICloudConfiguration, CloudConfiguration>();
            services.AddSingleton<ISecureTokenService, SecureTokenService>();
            // The factory runs once, on the first request for the service (Configure is the first
            // caller). It reads the app database connection string from the secure token service,
            // so one ApplicationDbContext lives for the life of the process.
            services.AddSingleton<IApplicationDataService>(provider =>
            {
                var secureTokenService = provider.GetRequiredService<ISecureTokenService>();
                var cloudConfiguration = provider.GetRequiredService<ICloudConfiguration>();

                var appConnectionString = secureTokenService.GetToken(SecureTokenService.AppDatabaseConnectionString);
                return new ApplicationDataService(new ApplicationDbContext(appConnectionString),
                    cloudConfiguration);
            });
            services.AddScoped<IAuditJobExecutionService, AuditJobExecutionService>();
            services.AddScoped<ICustomerSecureTokenService, CustomerSecureTokenService>();
            services.AddSingleton<IBootstrapperSettingsService, CloudBootstrapperSettingsService>();
            services.AddScoped<ICustomerInfoProvider, CloudCustomerInfoProvider>();

            
            services.AddSingleton<IDebugSettingsService, CloudDebugSettingsService>();
            services.AddSingleton<IBaselineService, CloudBaselineService>();
            services.AddSingleton<ITimerTaskService, TimerTaskService>();
            // Blazor Server calls this single handler for the events of every circuit.
            services.AddSingleton<CircuitHandler, TrackingCircuitHandler>();

            // Started with the name "cloudwebapp" only after the host reports it has started; see
            // Configure.
            services.AddSingleton<IEventService, AzurePubSubEventService>();
            


            services.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
            // Audit calls made through IAuditService do nothing here, while IAuditServiceFactory
            // is a separate real registration.
            services.AddSingleton<IAuditService, NullAuditService>();
            services.AddSingleton<IVariableService, VariableService>();
            
    
            // Jobs can only be enqueued from this host, and the null runner factory means no
            // remote execution runs in this process.
            services.AddScoped<IPendingJobQueue, CloudPendingJobQueueEnqueueOnly>();
            services.AddScoped<IRemoteExecutionRunnerFactory, NullExecutionRunnerFactory>();
            services.AddScoped<IJobExecutionMonitor, JobExecutionMonitor>();
            services.AddScoped<IAccessTokenService, AccessTokenService>();
            services.AddScoped<IServerLicenseProvider, CloudServerLicenseProvider>();
            services.AddScoped<IGlobalEditJobService, CloudGlobalEditJobService>();
            services.AddScoped<IJobInfoFactory, JobInfoFactory>();
            services.AddScoped<ISourceReportService, SourceReportService>();
            services.AddScoped<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
            services.AddScoped<IDataCollectionDatabaseServiceRw, DataCollectionDatabaseServiceRw>();            
            services.AddScoped<IContactService, ContactService>();
            services.AddScoped<IOffice365ServiceFactory, Office365ServiceFactory>();
            services.AddScoped<IRuntimeJobCreatorFactory, RuntimeJobCreatorFactory>();
            services.AddScoped<ICustomerEventService, CloudCustomerEventService>();
            services.AddScoped<IDatabaseUpgradeServiceRw, DatabaseUpgradeServiceRw>();
            // Local storage is rooted at the path GetLocalTempFolder picks the first time this
            // singleton is resolved.
            services.AddSingleton<ILocalDiskStorage>( provider => new LocalDiskStorage(new RepoPathService(GetLocalTempFolder()),provider.GetRequiredService<ILogger<ILocalDiskStorage>>()));
            
            services.AddScoped<IWorkspaceLocator, CloudWorkspaceLocator>();

            services.AddScoped<IRepositoryStorageService, AzureRepositoryStorageService>();

            services.AddScoped<ICloudAPIRepositoryService, CloudAPIRepositoryService>();
            services.AddScoped<IDatasourceRepositoryService, DatasourceRepositoryService>();
            services.AddScoped<IDistributorRepositoryService, DistributorRepositoryService>();
            services.AddScoped<IGlobalVariableRepositoryService,GlobalVariableRepositoryService>();
            services.AddScoped<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
            services.AddScoped<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
            services.AddScoped<ILocalAPIRepositoryService, LocalAPIRepositoryService>();

            services.AddScoped<IOffice365OAuthRepositoryService, Office365OAuthRepositoryService>();
            services.AddScoped<IRemoteJobRepositoryService, RemoteJobRepositoryService>();
            services.AddScoped<ISourceReportRepositoryService, SourceReportRepositoryService>();

            services.AddScoped<IJobHistoryDatabaseRepositoryService, JobHistoryDatabaseRepositoryService>();
            services.AddScoped<ISettingsRepositoryService, SettingsRepositoryService>();

            services.AddScoped<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
            // The journals' data service, with the repositories and servers it reads, as on-prem.
            services.AddScoped<ISoltaRoDataService, SoltaRoDataService>();
            services.AddScoped<IDatabaseRepositoryService, DatabaseRepositoryService>();
            services.AddScoped<Plugin.Common.Application.Authentication.IAuthenticationRepositoryService, AuthenticationRepositoryService>();
            services.AddScoped<IRelationalServerService, SqlServerService>();
            services.AddScoped<IRelationalMetadataWrapper, SqlServerMetadataWrapper>();
            // The OLAP server service is shared process-wide, unlike the scoped relational
            // services above it.
            services.AddSingleton<IOLAPServerService, TM1ServerService>();

            services.AddScoped<IContactRepositoryService, ContactRepositoryService>();
            // The tabs' services that the on-prem web app holds as singletons, scoped here as the
            // storage they read is. Nothing runs a trigger queue in the cloud (only the on-prem
            // trigger hosted service does), so the null router takes the views' triggers, which a
            // router per circuit would queue unread, each with a timer; the audit log is the null
            // one, as the audit service is.
            services.AddScoped<IWorkspaceRepositoryService, WorkspaceRepositoryService>();
            services.AddScoped<IWorkspaceServiceScopeProvider, WorkspaceServiceScopeProvider>();
            services.AddScoped<ILoadBalancerRepositoryService, LoadBalancerRepositoryService>();
            services.AddSingleton<ITriggerRoutingService, NullTriggerRoutingService>();
            services.AddSingleton<IAuditServiceRepository, NullAuditServiceRepository>();
        
            services.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
            services.AddScoped<IRepositoryCacheService, RepositoryCacheService>();
            services.AddScoped<IGlobalTransientStorageProvider, GlobalTransientStorageProvider>();
            services.AddScoped<IAuditCustomerUserSessionActivityService, AuditCustomerUserSessionActivityService>();
            services.AddScoped<IUserJobExecutionDatabaseProvider, UserJobExecutionDatabaseProvider>();

            services.AddScoped<IUserEditJobService, UserEditJobService>();
            services.AddScoped<IGlobalEditJEService, GlobalEditJEService>();
            services.AddScoped<IUserEditJEService, UserEditJEService>();
            

            services.AddScoped<IReportParametersDiscoveryService, ReportParametersDiscoveryService>();
            services.AddScoped<IPluginServiceProviderHostFactoryRw, PluginServiceProviderHostFactoryRw>();
            services.AddScoped<IUserScopedPluginServiceProviderHostRw, UserScopedPluginServiceProviderHostRw>();
            services.AddScoped<IUserTransientStorageProvider, UserTransientStorageProvider>();
            
            services.AddScoped<ISupportService, SupportService>();
            // Repository backup requests resolve to a null service in this host.
            services.AddScoped<IRepositoryBackupService, NullRepositoryBackupService>();

            services.AddScoped<IUserNotifyService, UserNotifyService>();
            services.AddScoped<ISideBarService, SideBarService>();
            services.AddScoped<ClipboardService>();
            
            // Transient, so each consumer gets its own logging factory instance.
            services.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();
            
            // Hosted services start with the host and run outside any user circuit.
            services.AddHostedService<CloudCustomerTasksHostedService>();
            
            services.AddHostedService<TimerTaskHostedService>();
            
            services.Configure<RazorPagesOptions>(options =>
            {
                // Razor Pages are looked up under /UI/Pages, which is where the _Host fallback
                // page mapped in Configure must live.
                options.RootDirectory = "/UI/Pages";
            });

            services.AddMudServices();
            services.AddBlazoredSessionStorage();
            services.AddResponseCompression(opts =>
            {
                // Adds application/octet-stream to the default compressible types; compression
                // itself happens only where UseResponseCompression sits in the pipeline.
                opts.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(
                    new[] { "application/octet-stream" });
            });

            // Azure SignalR carries the Blazor hub. Required sticky mode sends a client's
            // connection to the server that handled its negotiate request, which Blazor needs
            // because circuit state lives in that server's memory.
            services.AddSignalR().AddAzureSignalR(options =>
            {
                options.ServerStickyMode = ServerStickyMode.Required;
            });
        }

        /// <summary>
        /// The host injects these parameters; the logger is the non-generic ILogger registered at
        /// the top of ConfigureServices.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime appLifetime, IServiceProvider serviceProvider, Microsoft.Extensions.Logging.ILogger logger)
        {
            
            // Raises the shared Serilog level switch to Debug for the whole process from startup
            // on.
            Program.LogLevelSwitch.MinimumLevel  = LogEventLevel.Debug;
            // First middleware in the pipeline, so every request is treated as https from the
            // start. UseHttpsRedirection then sees an https request and does not redirect, and
            // generated URLs use https. UseForwardedHeaders can still overwrite the scheme later
            // when redirectUrl is set.
            app.Use((context, next) =>
            {
                context.Request.Scheme = "https";
                return next();
            });
            // Configure the HTTP request pipeline.

            var cloudConfiguration = serviceProvider.GetService<ICloudConfiguration>();
            
            logger.LogInformation("ApplicationId='" + cloudConfiguration.ApplicationId + "'");

            // An invalid configuration is only logged as critical; startup carries on.
            if (!cloudConfiguration.ConfigurationValid)
            {
                logger.LogCritical("Invalid Configuration: " + cloudConfiguration.ErrorDetails);
            }


            var applicationDataService = serviceProvider.GetService<IApplicationDataService>();

            // Blocks startup until the audit entries are written. The starting entry is always
            // written; a second entry with the error details is added only when the configuration
            // is invalid, also at level "Info".
            AsyncHelper.RunSync(async () =>
                {
                    await applicationDataService.CreateAuditApplicationInstanceActivity("Info",
                        $"Web Application '{cloudConfiguration.ApplicationId}' is starting.");

                    if (!cloudConfiguration.ConfigurationValid)
                    {
                        await applicationDataService.CreateAuditApplicationInstanceActivity("Info",
                            $"Configuration Error '{cloudConfiguration.ErrorDetails}'");
                    }
                }
            );


            // Resolved now but not started, so its callback below captures a ready instance.
            var eventService = serviceProvider.GetRequiredService<IEventService>();


            // Defers Start until the server is listening, after the pipeline below has been built.
            appLifetime.ApplicationStarted.Register(() =>
            {
                eventService?.Start("cloudwebapp");
            });

            // Development shows full exception pages. Other environments send errors to /Error and
            // add the HSTS header.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                app.UseHsts();
            }
            
            // Forwarded headers are applied before HTTPS redirection, authentication and request
            // logging, so all three see the client's scheme, host and address rather than the
            // proxy's.
            app.UseForwardedHeaders();
            app.UseHttpsRedirection();
            // Static files short-circuit here, so they skip authentication, request logging and
            // the compression middleware registered further down.
            app.UseStaticFiles();
            app.UseCookiePolicy();
            // Request logging sits after routing so that the matched endpoint is known when each
            // request is logged.
            app.UseRouting();
            
            app.UseSerilogRequestLogging();
            
            // Authentication must come before authorization, and both must sit between routing and
            // endpoints so that endpoint authorization data is available.
            app.UseAuthentication();
            app.UseAuthorization();
            // Compresses only responses produced by middleware after it, here the endpoints below.
            app.UseResponseCompression();

            app.UseEndpoints(endpoints =>
            {
                // Controllers serve the Microsoft Identity UI sign-in and sign-out routes, the hub
                // carries Blazor circuits, and every other path falls back to the _Host page under
                // /UI/Pages.
                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                endpoints.MapFallbackToPage("/_Host");
            });

        }

        /// <summary>
        /// Returns D:\home\rwtemp when a D: drive exists, otherwise C:\home\rwtemp. The folder
        /// itself is not checked or created here.
        /// </summary>
        public static string GetLocalTempFolder()
        {
            var localPath = @"D:\home\rwtemp";
            if (!Directory.Exists("D:"))
            {
                localPath = @"C:\home\rwtemp";
            }

            return localPath;
        }
    }
}

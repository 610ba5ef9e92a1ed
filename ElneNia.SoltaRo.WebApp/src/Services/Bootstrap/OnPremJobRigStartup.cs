/*
 * Sets up an on-premises job-rig web host. It registers Blazor Server, Razor Pages, MudBlazor and
 * on-prem singleton services, using a repository path read from bootstrapper settings in the
 * install directory. Hosted background services are registered separately by a static method. At
 * startup it makes sure the instance has a saved id and writes a load-balancer entry with the
 * restart time and file version. It then starts the event service once the app has started and
 * builds the HTTP pipeline. Configure captures a static lifetime reference so Restart can stop the
 * app later.
 */
using System;
using System.Linq;
using CommandLine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MudBlazor.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.SoltaRo.WebApp.Services.CircuitManagement;
using ElneNia.SoltaRo.WebApp.Services.Hosted;
using ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;

namespace ElneNia.SoltaRo.WebApp.Services.Bootstrap
{
    public class OnPremJobRigStartup
    {
        public OnPremJobRigStartup(IConfiguration config, IWebHostEnvironment env)
        {
            this.Configuration = config;
            this.Environment = env;
        }
        public IConfiguration Configuration { get; }
        public IWebHostEnvironment Environment { get; }

        public static void Restart() {
            // Until Configure has stored the lifetime, calls are ignored. Otherwise
            // Program.Restart is called first and the host is then asked to stop.
            if (AppLifetime == null) {
                return;
            }
            Program.Restart();
            AppLifetime.StopApplication();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Consumers asking for the non-generic ILogger receive the logger categorised by this
            // startup type.
            services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider =>
                provider.GetService<Microsoft.Extensions.Logging.ILogger<OnPremJobRigStartup>>());

            services.AddServerSideBlazor(options =>
            {
                // Detailed circuit errors are sent to browsers only in the Development
                // environment.
                options.DetailedErrors = this.Environment.IsDevelopment();
            });

            services.AddRazorPages();

            var installDirectory = Program.GetInstallDirectory();
            // The settings service is built here rather than by the container because the
            // repository path is needed now, during registration. The same instance is then
            // registered, so later consumers share it.
            var bootstrapperSettingsService = new BootstrapperSettingsService(installDirectory);
            var repoPath = bootstrapperSettingsService.GetEffectiveRepositoryPath();
            Constants.RepoPathForQAUseOnly = repoPath;
            services.AddSingleton<IBootstrapperSettingsService>(bootstrapperSettingsService);
            services.AddSingleton<ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask.ITimerTaskService, ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask.TimerTaskService>();
            services.AddSingleton<IPendingJobQueue, OnPremJobRigPendingJobQueue>();
            services.AddSingleton<IRemoteJobRepositoryService, RemoteJobRepositoryService>();
            services.AddSingleton<ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces.IRemoteExecutionRunnerFactory, OnPremJobRigRemoteExecutionRunnerFactory>();
            services.AddSingleton<IEventService, MqttEventService>();
            services.AddSingleton<IJobRigRunnerHost, OnPremJobRigRunnerHost>();
            services.AddSingleton<IDebugSettingsService, OnPremDebugSettingsService>();
            services.AddSingleton<IServerLicenseProvider, OnPremServerLicenseProvider>();
            services.AddSingleton<ILicenseStorageServiceFactory, LicenseStorageServiceFactoryWithRepository>();
            services.AddSingleton<IMachineHashServiceFactory, MachineHashServiceFactoryWithRepository>();
            // The factory captures the repoPath computed above, so the path stays fixed for the
            // process; a changed path only takes effect after a restart.
            services.AddSingleton<ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.IRepoPathService>(provider =>
                new ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.RepoPathService(repoPath));
            services.AddSingleton<IRepositoryStorageService, ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.FileRepositoryStorageService>();
            services.AddSingleton<ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces.IRepositoryCacheService, ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.RepositoryCacheService>();
            services.AddSingleton<ICustomerEventService, OnPremCustomerEventService>();
            services.AddSingleton<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, TrackingCircuitHandler>();
            // Scoped registrations live for one Blazor Server circuit, so each connected browser
            // gets its own notification, sidebar and clipboard service.
            services.AddScoped<IUserNotifyService, UserNotifyService>();
            services.AddScoped<ISideBarService, SideBarService>();
            services.AddScoped<ClipboardService>();
            services.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();

            services.Configure<Microsoft.AspNetCore.Mvc.RazorPages.RazorPagesOptions>(options =>
            {
                // Pages are looked up under /UI/Pages, and the "/_Host" fallback below is resolved
                // relative to this root.
                options.RootDirectory = "/UI/Pages";
            });

            services.AddMudServices();

            services.AddResponseCompression(opts =>
            {
                // Adds application/octet-stream to the default compressible types so binary
                // responses are compressed as well.
                opts.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(
                    new[] { "application/octet-stream" });
            });
        }

        /// <summary>
        /// Kept static and apart from ConfigureServices, and nothing in this class calls it. Unless
        /// it is invoked on the service collection, none of these four background services run.
        /// </summary>
        public static void ConfigureHostedServices(IServiceCollection services)
        {

            services.AddHostedService<OnPremJobRigJobQueueConsumerHostedService>();
            services.AddHostedService<TimerTaskHostedService>();
            services.AddHostedService<OnPremRecycleServiceHostedService>();
            services.AddHostedService<OnPremLoadBalancerMonitorHostedService>();
        }

        /// <summary>
        /// Set once in Configure and null before that, which is the case Restart checks for.
        /// </summary>
        private static Microsoft.Extensions.Hosting.IHostApplicationLifetime AppLifetime = null;
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Microsoft.Extensions.Hosting.IHostApplicationLifetime appLifetime, IServiceProvider serviceProvider)
        {
            AppLifetime = appLifetime;
            var bootstrapperSettingsService = serviceProvider.GetRequiredService<IBootstrapperSettingsService>();
            var loadBalancerRepositoryService = serviceProvider.GetRequiredService<ILoadBalancerRepositoryService>();
            // On first run an id is generated and saved, so later restarts reuse the same id and
            // therefore find the same load-balancer entry.
            if (string.IsNullOrEmpty(bootstrapperSettingsService.Settings.InstanceId))
            {
                bootstrapperSettingsService.Settings.InstanceId = ElneNia.Utils.Static.Utility.CreateId();
                bootstrapperSettingsService.Settings.Save();
            }
            var entry = loadBalancerRepositoryService.GetEntry(bootstrapperSettingsService.Settings.InstanceId);
            if (entry == null)
            {
                // Substring(0, 8) needs an id of at least eight characters. For example, machine
                // "RIG01" with an id starting "a1b2c3d4" gives "RIG01_a1b2c3d4".
                var name = System.Environment.MachineName + "_" + bootstrapperSettingsService.Settings.InstanceId.Substring(0, 8);
                entry = new LoadBalancerServerItem(bootstrapperSettingsService.Settings.InstanceId, name);
            }

            // Both new and existing entries are rewritten on every start with local restart time
            // and the executing assembly's file version.
            entry.LastRestart = DateTime.Now;
            entry.ActiveVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            loadBalancerRepositoryService.WriteEntry(entry);
            var eventService = serviceProvider.GetRequiredService<IEventService>();
            var settingsRepositoryService = serviceProvider.GetRequiredService<ISettingsRepositoryService>();
            // Starting the event service is deferred until ApplicationStarted fires, after hosted
            // services have started. The captured settings repository is passed along with the
            // "onpremjobrig" name.
            appLifetime.ApplicationStarted.Register(() =>
            {
                eventService.Start("onpremjobrig", settingsRepositoryService);
            });

            // Development shows full exception pages. Other environments route errors to /Error
            // and send HSTS headers.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }
            app.UseHttpsRedirection();
            app.UseStaticFiles();

            // Request logging and compression sit between routing and endpoints, so they wrap
            // endpoint responses, while files served by UseStaticFiles bypass both.
            app.UseRouting();

            Serilog.SerilogApplicationBuilderExtensions.UseSerilogRequestLogging(app);
            app.UseResponseCompression();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                // Any route not matched by a controller or the Blazor hub falls back to the _Host
                // page, which hosts the Blazor app.
                endpoints.MapFallbackToPage("/_Host");
            });
        }
    }
}

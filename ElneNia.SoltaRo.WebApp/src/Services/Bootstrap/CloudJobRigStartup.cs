/*
 * Configures a web host that runs cloud jobs and serves Blazor pages. ConfigureServices registers
 * Microsoft identity sign-in, proxy header handling, the job queue consumer and timer hosted
 * services, and the singletons they and the pages share. Configure then builds the request
 * pipeline, resolves the cloud configuration and application data service from the built
 * container, writes start-up audit records, and starts the event service once the host has
 * started. A non-empty RedirectUrl connection string alone decides whether forwarded headers are
 * trusted and whether the sign-in redirect URI is overridden.
 */
using System.Collections.Generic;
using Azure.Identity;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Abstractions;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.UI;
using MudBlazor.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.WebApp.Services.CircuitManagement;
using ElneNia.SoltaRo.WebApp.Services.Hosted;
using ElneNia.SoltaRo.WebApp.Services.Hosted.Cloud;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Microsoft.AspNetCore.ResponseCompression;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Azure.SignalR;
using Microsoft.Identity.Web.TokenCacheProviders.InMemory;
using Microsoft.Extensions.Caching.Memory;
using static Serilog.SerilogApplicationBuilderExtensions;

using ICloudConfiguration = ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.ICloudConfiguration;
using Log = Serilog.Log;

namespace ElneNia.SoltaRo.WebApp.Services.Bootstrap;

/// <summary>
/// The host calls ConfigureServices first and Configure afterwards, so everything Configure
/// resolves must be registered in ConfigureServices.
/// </summary>
public class CloudJobRigStartup
{
    public IConfiguration Configuration { get; }
    public IWebHostEnvironment Environment { get; }

    /// <summary>
    /// Environment is kept for ConfigureServices, where it switches detailed circuit errors on only
    /// in Development.
    /// </summary>
    public CloudJobRigStartup(IConfiguration config, IWebHostEnvironment env)
    {
        Configuration = config;
        Environment = env;
    }

    // This method gets called by the runtime. Use this method to add services to the container.
    // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
    public void ConfigureServices(IServiceCollection services)
    {
        // Auto-wire an event framework logger, so it's present in all circuit configurations.
        services.AddSingleton<ILogger>(provider => provider.GetService<ILogger<CloudJobRigStartup>>());

        // Cookies are always marked Secure, which matches Configure forcing every request scheme
        // to https.
        services.Configure<CookiePolicyOptions>(options =>
        {
            options.Secure = CookieSecurePolicy.Always;
        });

        // Scopes are space-separated, so "User.Read Mail.Read" gives two scopes. With no
        // DownstreamApi:Scopes key, initialScopes is null.
        var initialScopes = Configuration["DownstreamApi:Scopes"]?.Split(' ');
        // The scheme name "OpenIdConnect" given here must match the named options configured
        // below, or those handlers would target a different options instance.
        services.AddAuthentication(OpenIdConnectDefaults.AuthenticationScheme)
            .AddMicrosoftIdentityWebApp(Configuration.GetSection("AzureAd"), "OpenIdConnect")
            .EnableTokenAcquisitionToCallDownstreamApi(initialScopes)
            .AddMicrosoftGraph(Configuration.GetSection("DownstreamApi"))
            .AddInMemoryTokenCaches();
        // After sign-out the user is sent to the site root, and HandleResponse stops the default
        // sign-out redirect from also running.
        services.Configure<OpenIdConnectOptions>("OpenIdConnect", options =>
        {
            options.Events.OnSignedOutCallbackRedirect = context =>
            {
                context.HttpContext.Response.Redirect("/");
                context.HandleResponse();

                return Task.CompletedTask;
            };
        });

        // Changes to support Azure App Service.
        var redirectUrl = Configuration.GetConnectionString("RedirectUrl");
        // These three domains are read only to fill AllowedHosts, and they matter only when
        // redirectUrl is set.
        var azureAppServiceSiteDomain = Configuration.GetConnectionString("AzureAppServiceSiteDomain");
        var azureFdDomain = Configuration.GetConnectionString("AzureFdDomain");
        var azureRwDomain = Configuration.GetConnectionString("AzureRwDomain");
        // The lambda runs when the options are first built and captures the values read above, so
        // later configuration changes are not seen.
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            if (!string.IsNullOrEmpty(redirectUrl)) // if present - we are running in App Service
            {
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor
                                           | ForwardedHeaders.XForwardedHost
                                           | ForwardedHeaders.XForwardedProto;
                // Emptying both lists removes the default loopback-only restriction, so forwarded
                // headers from the App Service front ends are applied. AllowedHosts then limits
                // accepted X-Forwarded-Host values to the three configured domains.
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
                options.AllowedHosts = new List<string> { azureAppServiceSiteDomain, azureFdDomain, azureRwDomain };
                // This logs the redirect URL each time these options are built.
                Log.Information(redirectUrl);
            }
        });

        // We need to manually provide the Azure App Service redirect URL - otherwise we hit loginms.
        services.Configure<OpenIdConnectOptions>("OpenIdConnect", options =>
        {
            if (!string.IsNullOrEmpty(redirectUrl)) // if present - we are running in App Service
            {
                // Whatever handler was already set is captured and awaited first, so its work
                // still happens. Only then is RedirectUri overwritten, so the provider returns the
                // user to the public address rather than the host the app sees internally.
                var previousRedirectHandler = options.Events.OnRedirectToIdentityProvider;
                options.Events.OnRedirectToIdentityProvider = async context =>
                {
                    if (previousRedirectHandler != null)
                    {
                        await previousRedirectHandler(context);
                    }
                    context.ProtocolMessage.RedirectUri = redirectUrl;
                };
            }
        });

        // The Identity UI controllers supply the sign-in and sign-out endpoints that the OpenID
        // Connect events above act on.
        services.AddControllersWithViews()
            .AddMicrosoftIdentityUI();

        // Detailed circuit error messages reach the browser only in Development.
        services.AddServerSideBlazor(options => { options.DetailedErrors = Environment.IsDevelopment(); })
            .AddMicrosoftIdentityConsentHandler();


        services.AddRazorPages();

        // Both hosted services start with the host and depend on the singletons registered below.
        // Registration order does not affect resolution.
        services.AddSingleton<IBootstrapperSettingsService, CloudBootstrapperSettingsService>();
        services.AddHostedService<CloudJobQueueConsumerHostedService>();
        services.AddHostedService<TimerTaskHostedService>();

        services.AddSingleton<ICloudConfiguration, CloudConfiguration>();
        services.AddSingleton<ISecureTokenService, SecureTokenService>();
        services.AddSingleton<ITimerTaskService, TimerTaskService>();
        services.AddSingleton<IPendingJobQueue, CloudPendingJobQueueDequeueOnly>();
        services.AddSingleton<IEventService, AzurePubSubEventService>();
        
        // The factory runs on first resolution. It reads the connection string from the secure
        // token service, so one ApplicationDbContext is created and then lives as long as this
        // singleton.
        services.AddSingleton<IApplicationDataService>(provider =>
        {
            var tokenService = provider.GetRequiredService<ISecureTokenService>();
            var config = provider.GetRequiredService<ICloudConfiguration>();

            var connectionString = tokenService.GetToken(SecureTokenService.AppDatabaseConnectionString);
            var db = new ApplicationDbContext(connectionString);
            return new ApplicationDataService(db, config);
        });
        // The rig's pages read the repository as the job runs do: Azure storage for the
        // customer that the static provider names, with the cloud's event, licence and debug services.
        services.AddSingleton<ICustomerInfoProvider, CloudStaticCustomerInfoProvider>();
        services.AddSingleton<ICustomerSecureTokenService, CustomerSecureTokenService>();
        services.AddSingleton<IRepositoryCacheService, RepositoryCacheService>();
        services.AddSingleton<IRepositoryStorageService, AzureRepositoryStorageService>();
        services.AddSingleton<IAuditJobExecutionService, AuditJobExecutionService>();
        services.AddSingleton<ICustomerEventService, CloudCustomerEventService>();
        services.AddSingleton<IServerLicenseProvider, CloudServerLicenseProvider>();
        services.AddSingleton<IDebugSettingsService, CloudDebugSettingsService>();
        // Tracking circuit handler - track the number of circuit connections.
        services.AddSingleton<CircuitHandler, TrackingCircuitHandler>();
        
        // In Blazor Server, scoped services get one instance per circuit, so notifications,
        // sidebar and clipboard state are per user connection.
        services.AddScoped<IUserNotifyService, UserNotifyService>();
        services.AddScoped<ISideBarService, SideBarService>();
        services.AddScoped<ClipboardService>();
        
        // Transient means a new logging factory for each resolution.
        services.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();
        
        services.Configure<RazorPagesOptions>(options =>
        {
            // Razor pages are looked up under /UI/Pages, so the "/_Host" fallback in Configure
            // resolves there.
            options.RootDirectory = "/UI/Pages";
        });
        services.AddMudServices();

        services.AddResponseCompression(opts =>
        {
            // application/octet-stream is added to the default compressible MIME types rather than
            // replacing them.
            opts.MimeTypes = ResponseCompressionDefaults
                .MimeTypes
                .Concat(new[] { "application/octet-stream" });
        });
        
        // Required sticky mode routes a client's traffic back to the server instance holding its
        // circuit, which Blazor Server needs when the app runs on several instances.
        services
            .AddSignalR()
            .AddAzureSignalR(opt => opt.ServerStickyMode = ServerStickyMode.Required);

    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env,
        IHostApplicationLifetime appLifetime, IServiceProvider serviceProvider, ILogger logger)
    {
        // This raises the shared level switch to Debug, so debug events such as the circuit up and
        // down logs are emitted.
        Program.LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Debug;
        // This first middleware sets the scheme to https on every request, so URLs built later,
        // for example sign-in redirects, use https. UseForwardedHeaders runs afterwards and may
        // still set the scheme from X-Forwarded-Proto.
        app.Use((context, next) =>
        {
            context.Request.Scheme = "https";
            return next();
        });

        // Resolving here builds CloudConfiguration before any request. An invalid configuration is
        // only logged, and start-up continues.
        var cloudConfiguration = serviceProvider.GetService<ICloudConfiguration>();
        logger.LogInformation("ApplicationId='" + cloudConfiguration.ApplicationId + "'");
        if (!cloudConfiguration.ConfigurationValid)
        {
            logger.LogCritical("Invalid Configuration: " + cloudConfiguration.ErrorDetails);
        }
        
        var applicationDataService = serviceProvider.GetService<IApplicationDataService>();
        
        // Log application activity so we can detect configuration problems
        AsyncHelper.RunSync(async () =>
        {
            // RunSync blocks Configure until the audit records are written, so they come before
            // the pipeline is built.
            await applicationDataService.CreateAuditApplicationInstanceActivity("Info",
                "Job Rig Application '" + cloudConfiguration.ApplicationId + "' is starting.");
            if (!cloudConfiguration.ConfigurationValid)
            {
                await applicationDataService.CreateAuditApplicationInstanceActivity("Info",
                    "Configuration Error '" + cloudConfiguration.ErrorDetails + "'");
            }
        });
        
        var eventService = serviceProvider.GetRequiredService<IEventService>();

        // Register target for event broadcast
        appLifetime.ApplicationStarted.Register( () =>
        {
            // This runs only once the host has started, after hosted services have started.
            // "cloudjobrig" names this app as the broadcast target.
            eventService?.Start("cloudjobrig");
        });

        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // Forwarded headers are applied before HTTPS redirection, cookies and authentication, so
        // those see the client's host and scheme.
        app.UseForwardedHeaders();
            
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        app.UseCookiePolicy();

        app.UseRouting();

        // Request logging comes after routing, so logged requests can include the matched
        // endpoint.
        app.UseSerilogRequestLogging();
        app.UseAuthentication();
        app.UseAuthorization();
        // Compression here covers only responses from the endpoints below. Static files are served
        // earlier and bypass it.
        app.UseResponseCompression();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapBlazorHub();
            // Any path no controller or hub matches is served the _Host page, which loads the
            // Blazor app so client-side routes work.
            endpoints.MapFallbackToPage("/_Host");
        });
    }
}

/*
 * Configures the on-premises web host: the services to register, the authentication scheme chosen
 * from stored settings, and the HTTP pipeline with its one-time startup upgrades.
 * ConfigureServices builds a small, uncached repository reader of its own before the container
 * exists, reads the authentication type from it, and registers either OpenID Connect, Native
 * identity, or neither, always followed by JWT bearer. Configure then resolves the registered
 * services to run repository upgrades and cleanups in a fixed order, copies port and SSL values
 * into the stored settings, and sets up middleware, endpoints and the in-process MQTT server.
 * Restart depends on the static lifetime that Configure stores.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.UI;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using MQTTnet.AspNetCore;
using PSC.Blazor.Components.Tours;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage.Native;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using Constants = ElneNia.SoltaRo.Plugin.Common.Utils.Constants;
using ElneNia.SoltaRo.WebApp.Services.CircuitManagement;
using ElneNia.SoltaRo.WebApp.Services.Authentication;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.SoltaRo.WebApp.Services.Authentication.Middleware;
using ElneNia.SoltaRo.WebApp.Services.Authentication.NativeSecurity;
using ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem;
using ElneNia.SoltaRo.WebApp.Services.Hosted;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;
using Serilog;

namespace ElneNia.SoltaRo.WebApp.Services.Bootstrap
{
    /// <summary>
    /// Host startup class whose ConfigureServices and Configure methods follow the ASP.NET Core
    /// Startup convention; ConfigureHostedServices is separate and static, so background services
    /// are registered only when a caller invokes it.
    /// </summary>
    public class OnPremWebAppStartup
    {
        public IConfiguration Configuration { get; }
        public IWebHostEnvironment Environment { get; }

        /// <summary>
        /// Static so that Restart can be called from anywhere without an instance; it stays null
        /// until Configure runs.
        /// </summary>
        private static IHostApplicationLifetime AppLifetime;

        public OnPremWebAppStartup(IConfiguration config, IWebHostEnvironment env)
        {
            Configuration = config;
            Environment = env;
        }

        /// <summary>
        /// Restart does nothing while AppLifetime is null, that is, before Configure has run.
        /// Otherwise it writes the optional audit entry, calls Program.Restart, optionally forces a
        /// browser reload, and then stops the host.
        /// </summary>
        public static void Restart(Microsoft.AspNetCore.Components.NavigationManager? navigationManager = null,
            bool logoutUser = false, IAuditService? auditService = null)
        {
            if (AppLifetime == null)
                return;
            
            if (auditService != null)
            {
                // The object context is disposed at the end of the using block, so only this one
                // message is recorded under the System category with the name "Restart".
                using (auditService.SetObjectContext(
                    ObjectCategoryEnum.System,
                    "Restart"))
                {
                    auditService.LogMessage("SoltaRo service restart initiated.");
                }
            }

            Program.Restart();
            if (navigationManager != null)
            {
                // Both branches pass forceLoad true, so the browser does a full page load. It goes
                // to /logout when logoutUser is set and reloads the current URI otherwise.
                if (logoutUser)
                {
                    navigationManager.NavigateTo("/logout", true);
                }
                else
                {
                    navigationManager.NavigateTo(navigationManager.Uri, true);
                }
            }

            // Stopping the host comes last, so the audit entry and the navigation are issued
            // before shutdown begins.
            AppLifetime.StopApplication();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Maps the non-generic ILogger to ILogger<OnPremWebAppStartup>, so every class that
            // asks for a plain ILogger logs under this class's category.
            services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetService<Microsoft.Extensions.Logging.ILogger<OnPremWebAppStartup>>());

            services.Configure<CookiePolicyOptions>(options =>
            {
                // Cookie policy options require the Secure flag on every cookie, whatever the
                // request scheme.
                options.Secure = CookieSecurePolicy.Always;
            });

            var InitialScopes = Configuration["DownstreamApi:Scopes"]?.Split(' ');
            // The container does not exist yet, so the bootstrapper settings and the repository
            // path are read directly here. The same bootstrapper instance is registered as a
            // singleton further down.
            var bootstrapperService = new BootstrapperSettingsService(Program.GetInstallDirectory());
            string repoPath = bootstrapperService.GetEffectiveRepositoryPath();
            Log.Information($"Repository Path: {repoPath}");
            // Copies the resolved path into a static on the shared Constants class so that code
            // outside the container can read it.
            Constants.RepoPathForQAUseOnly = repoPath;
            // A throwaway storage stack using NullRepositoryCacheService, used only to read
            // authentication and Office365 settings before scheme registration. The container
            // later builds its own FileRepositoryStorageService with RepositoryCacheService.
            var repoStorageService = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
            var authenticationRepositoryService = new AuthenticationRepositoryService(repoStorageService);
            var office365OAuthRepositoryService = new Office365OAuthRepositoryService(repoStorageService);

            if (authenticationRepositoryService.IsOidcAuthentication())
            {
                // Converts stored settings to the generic OIDC form, using the Office365 OAuth
                // repository, before they are read below. This way the checks and the options
                // delegate see the upgraded values.
                authenticationRepositoryService.UpgradeToGenericOidcSettings(office365OAuthRepositoryService);

                // Both checks below only write an error log and do not stop registration, so the
                // host still starts with an incomplete OIDC setup.
                if (!bootstrapperService.Settings.UseSSL)
                {
                    Log.Error("HTTPS/SSL must be configured in the Configuration section before enabling OIDC based authentication");
                }

                var oidcSettings = authenticationRepositoryService.GetOidcSettings();
                if (string.IsNullOrEmpty(oidcSettings.ClientId) || string.IsNullOrEmpty(oidcSettings.ClientSecret))
                {
                    Log.Error("Authentication must be configured before enabling OIDC based authentication");
                }

#pragma warning disable 0618
                services.AddDefaultIdentity<IApplicationUser>()
                    .AddUserStore<CustomUserStore>();
#pragma warning restore 0618

                // Registers OIDC as a named scheme. Its sign-in result is persisted by the cookie
                // handler registered as "Cookies", which is the value of
                // CookieAuthenticationDefaults.AuthenticationScheme.
                services.AddAuthentication("OpenIdConnect")
                    .AddOpenIdConnect("OpenIdConnect", oidcOptions =>
                    {
                        // Settings are read again here, when the options object is built, and not
                        // taken from oidcSettings above. Values saved before the options are first
                        // created are therefore used.
                        var currentOidcSettings = authenticationRepositoryService.GetOidcSettings();
                        string authority = currentOidcSettings.Authority;
                        // When the client id or secret is empty, a new random GUID is used, so
                        // OIDC option validation, which rejects an empty ClientId, does not fail
                        // startup. The error logged above is the only sign of this.
                        string clientId = !string.IsNullOrEmpty(currentOidcSettings.ClientId) ? currentOidcSettings.ClientId : Guid.NewGuid().ToString();
                        string clientSecret = !string.IsNullOrEmpty(currentOidcSettings.ClientSecret) ? currentOidcSettings.ClientSecret : Guid.NewGuid().ToString();

                        oidcOptions.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                        oidcOptions.SignOutScheme = OpenIdConnectDefaults.AuthenticationScheme;

                        oidcOptions.Authority = authority;
                        oidcOptions.ClientId = clientId;
                        oidcOptions.ClientSecret = clientSecret;
                        // Code response type uses the authorization code flow; the client secret
                        // is sent when the code is redeemed for tokens.
                        oidcOptions.ResponseType = OpenIdConnectResponseType.Code;
                        // With inbound claim mapping off, claims keep the names the provider
                        // issued, which is why the name claim type is the plain "name" and the
                        // role claim comes straight from settings.
                        oidcOptions.MapInboundClaims = false;

                        oidcOptions.TokenValidationParameters.NameClaimType = "name";
                        oidcOptions.TokenValidationParameters.RoleClaimType = currentOidcSettings.RoleClaim;

                        // Every stored scope is added to the scopes the handler already holds by
                        // default.
                        currentOidcSettings.Scopes.ForEach(scope =>
                        {
                            oidcOptions.Scope.Add(scope);
                        });
                    }).AddCookie("Cookies");

                // A second configure delegate for the same named options. Both delegates run when
                // the "OpenIdConnect" options are built, so these events are added to the settings
                // above.
                services.Configure<OpenIdConnectOptions>("OpenIdConnect", options =>
                {
                    // Before the redirect to the provider's sign-out, the single-tenant session is
                    // logged out and the user goes to the site root. HandleResponse stops the
                    // handler from continuing its own redirect to the provider.
                    options.Events.OnRedirectToIdentityProviderForSignOut = async context =>
                    {
                        // The pattern match skips the logout when IUserSession resolves to any
                        // other type, so only SingleTenantUserSession is cleared here.
                        if (context.HttpContext.RequestServices.GetService<IUserSession>() is SingleTenantUserSession oidcSession)
                        {
                            await oidcSession.Logout();
                        }

                        context.HttpContext.Response.Redirect("/");
                        context.HandleResponse();
                    };

                    // Same handling for the return from the provider after sign-out: clear the
                    // session, send the user to "/", and end the handler's own processing.
                    options.Events.OnSignedOutCallbackRedirect = async context =>
                    {
                        if (context.HttpContext.RequestServices.GetService<IUserSession>() is SingleTenantUserSession oidcSession)
                        {
                            await oidcSession.Logout();
                        }

                        context.HttpContext.Response.Redirect("/");
                        context.HandleResponse();
                    };

                    // After the id token passes validation, the resulting principal is handed to
                    // the session, so the session knows the user when later requests arrive.
                    options.Events.OnTokenValidated = async context =>
                    {
                        if (context.HttpContext.RequestServices.GetService<IUserSession>() is SingleTenantUserSession oidcSession)
                        {
                            await oidcSession.SetClaimsPrincipal(context.Principal);
                        }
                    };
                });
            }
            else if (authenticationRepositoryService.GetAuthenticationType() == AuthenticationType.Native)
            {
                // Native sign-in takes password, lockout and user rules from stored provider
                // settings. Only these three option groups are copied; all other identity options
                // keep their defaults.
                var nativeAuthenticationSettings = authenticationRepositoryService.GetAuthenticationProviderSettings<NativeAuthenticationSettings>(AuthenticationType.Native);
                var onPremIdentityOptions = nativeAuthenticationSettings.GetIdentityOptions();

#pragma warning disable 0618
                services.AddDefaultIdentity<IApplicationUser>(options =>
                {
                    options.Password = onPremIdentityOptions.Password;
                    options.Lockout = onPremIdentityOptions.Lockout;
                    options.User = onPremIdentityOptions.User;
                }).AddUserStore<CustomUserStore>();
#pragma warning restore 0618
            }

            // Runs for every authentication type. Configure actions run in registration order, so
            // this default scheme name replaces the OpenIdConnect default set above, while the
            // OIDC and cookie schemes can still be used by name.
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    // Token validation parameters are read from the early repository reader at the
                    // moment the JWT options are built.
                    options.TokenValidationParameters = authenticationRepositoryService.GetTokenValidationParameters();
                });

            services.AddScoped<AuthenticationStateProvider, RevalidatingIdentityAuthenticationStateProvider<IApplicationUser>>();
            // Both are scoped registrations of the same service type. Resolving a single
            // AuthenticationStateProvider returns the last one, CustomAuthenticationStateProvider;
            // the first one only appears when all registrations are enumerated.
            services.AddScoped<AuthenticationStateProvider, CustomAuthenticationStateProvider>();

            services.AddScoped<IUserSession, SingleTenantUserSession>();
            
            services.AddControllersWithViews()
                .AddMicrosoftIdentityUI();
            services.AddServerSideBlazor(options =>
                {
                    // Detailed circuit errors are sent to the browser only in the Development
                    // environment.
                    options.DetailedErrors = Environment.IsDevelopment();
                })
                .AddMicrosoftIdentityConsentHandler();
            services.AddRazorPages();
            // Registers the instance built above, so the container and the startup code share one
            // set of bootstrapper settings.
            services.AddSingleton<IBootstrapperSettingsService>(bootstrapperService);
            services.AddSingleton<CircuitHandler, TrackingCircuitHandler>();
            services.AddSingleton<ICustomerEventService, OnPremCustomerEventService>();
            services.AddSingleton<IDebugSettingsService, OnPremDebugSettingsService>();
            services.AddSingleton<IEventService, MqttEventService>();
            services.AddSingleton<ILocalDiskStorage, LocalDiskStorage>();
            // The factory closes over repoPath resolved at startup, so a path change needs a
            // restart before it takes effect.
            services.AddSingleton<IRepoPathService>((provider) =>
            {
                return new RepoPathService(repoPath);
            });
            services.AddSingleton<IRepositoryCacheService, RepositoryCacheService>();
            services.AddSingleton<IRepositoryStorageService, FileRepositoryStorageService>();
            services.AddSingleton<ITimerTaskService, TimerTaskService>();
            services.AddSingleton<IWorkspaceServiceScopeProvider, WorkspaceServiceScopeProvider>();
            services.AddSingleton<IAuditCustomerUserSessionActivityService, NullAuditCustomerUserSessionActivityService>();
            services.AddSingleton<IAuditServiceRepository, OnPremAuditServiceRepository>();
            services.AddSingleton<IAuthenticationRepositoryService, AuthenticationRepositoryService>();
            services.AddSingleton<ICloudAPIRepositoryService, CloudAPIRepositoryService>();
            services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
            services.AddSingleton<ILicenseStorageServiceFactory, LicenseStorageServiceFactoryWithRepository>();
            services.AddSingleton<IMachineHashServiceFactory, MachineHashServiceFactoryWithRepository>();
            services.AddSingleton<IOffice365OAuthRepositoryService, Office365OAuthRepositoryService>();
            services.AddSingleton<ISettingsRepositoryService, SettingsRepositoryService>();
            services.AddSingleton<IWorkspaceRepositoryService, WorkspaceRepositoryService>();
            services.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
            services.AddSingleton<IAuditService, OnPremWebAuditService>();
            services.AddSingleton<ICloudAPIService, CloudAPIService>();
            services.AddSingleton<IOffice365ServiceFactory, Office365ServiceFactory>();
            services.AddSingleton<IServerLicenseProvider, OnPremServerLicenseProvider>();
            services.AddSingleton<IRepositoryBackupService, RepositoryBackupService>();
            services.AddSingleton<IOLAPServerService, TM1ServerService>();
            // From here on, services are scoped, which in Blazor Server means one instance per
            // circuit. Workspace lookups and data access therefore follow the current user session
            // and not the whole process.
            services.AddScoped<IWorkspaceLocator, OnPremUserSessionWorkspaceLocator>();
            services.AddScoped<IDatabaseRepositoryService, DatabaseRepositoryService>();
            services.AddScoped<IDatasourceRepositoryService, DatasourceRepositoryService>();
            services.AddScoped<ILocalAPIRepositoryService, LocalAPIRepositoryService>();
            services.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
            services.AddScoped<IAccessTokenService, AccessTokenService>();
            services.AddScoped<ISoltaRoDataService, SoltaRoDataService>();
            services.AddScoped<IRelationalServerService, SqlServerService>();
            services.AddScoped<IRelationalMetadataWrapper, SqlServerMetadataWrapper>();
            services.AddScoped<IDatabaseUpgradeService, DatabaseUpgradeService>();
            services.AddScoped<IGlobalTransientStorageProvider, GlobalTransientStorageProvider>();
            services.AddScoped<ISoltaRoAPI, SoltaRoAPIrw>();
            services.AddScoped<ISupportService, SupportService>();
            services.AddScoped<IUserTransientStorageProvider, UserTransientStorageProvider>();
            services.AddScoped<ICustomerInfoProvider, StaticCustomerInfoProvider>();
            services.AddScoped<IAuthenticationService, AuthenticationService>();
            services.AddScoped<ISideBarService, SideBarService>();
            services.AddScoped<IUserNotifyService, UserNotifyService>();
            services.AddScoped<ClipboardService>();
            services.AddTransient<ICWHarLoggingFactory, AppHarLoggingFactory>();
            // Lets the plugin factory add its own hosted-service registrations to the same
            // collection.
            ElneNia.SoltaRo.Plugin.Common.Application.PluginFactoryService.RegisterHostedServices(services);

            services.AddHostedMqttServer(mqttServer =>
            {
                // No default MQTT endpoint is opened; clients connect only through the /mqtt
                // WebSocket route mapped in Configure.
                mqttServer.WithoutDefaultEndpoint();
            }).AddMqttConnectionHandler().AddConnections();

            services.Configure<RazorPagesOptions>(options =>
            {
                // Razor Pages are looked up under /UI/Pages instead of the default /Pages, which
                // is where the _Host fallback page must live.
                options.RootDirectory = "/UI/Pages";
            });
            MudBlazor.Services.ServiceCollectionExtensions.AddMudServices(services);
            Blazored.SessionStorage.ServiceCollectionExtensions.AddBlazoredSessionStorage(services);
            ServiceExtension.UseTour(services);

            services.AddResponseCompression(opts =>
            {
                // Compression covers the default MIME types plus application/octet-stream.
                opts.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(
                    new[] { "application/octet-stream" });
            });
        }

        /// <summary>
        /// Static and separate from ConfigureServices, so these background services run only if the
        /// caller adds them. TimerTaskHostedService is registered last.
        /// </summary>
        public static void ConfigureHostedServices(IServiceCollection services)
        {
            services.AddHostedService<OnPremCloudAPIHostedService>();
            services.AddHostedService<OnPremSchedulerHostedService>();
            services.AddHostedService<OnPremRecycleServiceHostedService>();
            services.AddHostedService<OnPremAutoBackupHostedService>();
            services.AddHostedService<OnPremLicenseCheckHostedService>();
            services.AddHostedService<OnPremAuditHistoryRetentionHostedService>();
            services.AddHostedService<TimerTaskHostedService>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime appLifetime, IServiceProvider serviceProvider)
        {
            // Stored first, so Restart works as soon as configuration has begun.
            AppLifetime = appLifetime;

            //Recreate License Machine Hash
            Log.Information($"Update License Hash");
            var machineHashServiceFactory = serviceProvider.GetRequiredService<IMachineHashServiceFactory>();
            // The cast means only a RepositoryMachineHashService has its hash rebuilt; any other
            // implementation returns null and the update is skipped.
            var hashService = machineHashServiceFactory.CreateInstance() as RepositoryMachineHashService;
            hashService?.UpdateMachineHash();

            Log.Information($"Reactivating License");
            var licenseProvider = serviceProvider.GetRequiredService<IServerLicenseProvider>();
            // Runs after the hash update, so any reactivation check sees the current machine hash.
            licenseProvider.CheckForAutomaticReactivate();

            Log.Information($"Authentication Upgrade Steps");
            //Upgrade Accounts to Account Details
            var authService = serviceProvider.GetRequiredService<IAuthenticationRepositoryService>();
            (authService as AuthenticationRepositoryService)?.UpgradeAccounts();

            Log.Information($"Workspace Repository Upgrade Steps");
            //Upgrade Workspaces to Site ID
            var workspaceService = serviceProvider.GetRequiredService<IWorkspaceRepositoryService>();
            workspaceService.UpgradeWorkspaces();
            // Membership cleanup runs after the workspace upgrade and gets the authentication
            // repository, so memberships are checked against accounts that UpgradeAccounts has
            // already converted.
            workspaceService.CleanupWorkspaceMemberships(authService);

            var workspaceServiceScopeProvider = serviceProvider.GetRequiredService<IWorkspaceServiceScopeProvider>();
            // One service provider per workspace. Each cleanup and upgrade below runs once for
            // every workspace's own repositories.
            var serviceProviders = workspaceServiceScopeProvider.GetWorkspaceServiceProviders();
            // No form is open at start: the data collection form locks of the last run are released.
            serviceProviders.ForEach(x => x.GetRequiredService<BusinessLayer.AppServices.DataCollection.Storage.IDataCollectionRepositoryService>().Cleanup());
            // Contacts and global variables kept in one list by older versions are split into items.
            serviceProviders.ForEach(x => x.GetRequiredService<IContactRepositoryService>().UpgradeStorage());
            serviceProviders.ForEach(x => x.GetRequiredService<IGlobalVariableRepositoryService>().UpgradeStorage());

            // The Office365 settings upgrade runs only when exactly one workspace exists. With
            // zero or several workspaces it is skipped and the instance-level settings stay where
            // they are.
            if (serviceProviders.Count == 1)
            {
                var distributorService = serviceProviders.First().GetRequiredService<IDistributorRepositoryService>();
                var office365OAuthRepositoryService = serviceProviders.First().GetRequiredService<IOffice365OAuthRepositoryService>();

                Log.Information($"Office365 Service Upgrade Steps");
                //Upgrade Office365 SiteSettings that are defined on the instance to workspaces
                Office365ServiceFactory.UpgradeAuthSettings(distributorService, office365OAuthRepositoryService);
            }

            Log.Information($"Cloud API Upgrade Steps");
            //Upgrade storage defined for the CloudAPI
            var cloudAPIService = serviceProvider.GetRequiredService<ICloudAPIRepositoryService>();
            cloudAPIService.UpgradeStorage();

            Log.Information($"Local Disk Storage Cleanup");
            //Cleanup any folders that we should no longer be storing in or files we should not be storing
            var localStorage = serviceProvider.GetRequiredService<ILocalDiskStorage>();
            localStorage.Cleanup();

            //Start EventService Logic
            var eventService = serviceProvider.GetRequiredService<IEventService>();
            var bootStrapperSettingsService = serviceProvider.GetRequiredService<IBootstrapperSettingsService>();
            var settingsRepositoryService = serviceProvider.GetRequiredService<ISettingsRepositoryService>();

            //Update Port & SSL Settings
            var settings = settingsRepositoryService.GetSettings();
            // Port and SSL values from the bootstrapper settings are written into the stored
            // settings on every start, so the bootstrapper values always replace whatever was
            // stored.
            settings.WebAppPort = bootStrapperSettingsService.Settings.ListenPortNumber;
            settings.WebAppSsl = bootStrapperSettingsService.Settings.UseSSL;
            settingsRepositoryService.SetSettings(settings);

            // The callback runs once the host has started listening. Events therefore start only
            // after the upgrades above have finished, and Program.AppIsReady turns true only after
            // the event service has started.
            appLifetime.ApplicationStarted.Register(() =>
            {
                Log.Information($"Start Event Service");
                eventService.Start("onpremwebapp", settingsRepositoryService);

                Program.AppIsReady = true;
            });

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside Development, unhandled exceptions re-execute the /Error path, and HSTS
                // headers are sent.
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            if (bootStrapperSettingsService.Settings.UseSSL)
            {
                // HTTPS redirection is added only when the bootstrapper settings enable SSL;
                // otherwise plain HTTP requests are served as they are.
                app.UseHttpsRedirection();
            }

            // Static files are served before routing, so those requests end early and skip request
            // logging, authentication and compression.
            app.UseStaticFiles();
            app.UseRouting();

            // Context Logging
            app.UseSerilogRequestLogging();

            // Authentication must come before authorization so the user is known when policies are
            // checked; both sit after routing so the endpoint's metadata is available.
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseMiddleware<BlazorCookieLoginMiddleware>();
            // Compression applies only to responses produced after this point, that is, endpoints
            // and not the static files served earlier.
            app.UseResponseCompression();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                // Any path no other endpoint matches returns the _Host page, so Blazor routing
                // handles client-side URLs.
                endpoints.MapFallbackToPage("/_Host");

                // MQTT over WebSockets is served on /mqtt. The selector accepts the first
                // subprotocol the client offers, or an empty string when it offers none.
                endpoints.MapConnectionHandler<MqttConnectionHandler>("/mqtt", httpConnectionDispatcherOptions =>
                    httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector =
                        protocolList => protocolList.FirstOrDefault() ?? string.Empty);
            });

            app.UseMqttServer(server =>
            {
                Log.Information($"Start MQTT Service");
                // StartAsync is called without awaiting, so Configure returns while the MQTT
                // server is still starting.
                server.StartAsync();
            });
        }
    }
}

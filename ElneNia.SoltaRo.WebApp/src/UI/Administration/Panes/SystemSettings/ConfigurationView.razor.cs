/*
 * Renders and drives the administration pane for application settings: web server port, host, SSL
 * certificate, repository path, daily recycle, backup and logging. On initialization it takes a
 * JSON copy of the bootstrapper settings and fetches the common and scheduler settings objects.
 * Every control binds to those in-memory objects, and nothing reaches the bootstrapper service
 * until PerformSave loads the copy back, saves it, mirrors its port and SSL flag into the common
 * settings and stores the other two objects. The render tree is built by hand: BuildRenderTree
 * places a loader, a toolbar and a property list, and small helpers wrap each category, row and
 * button in its own region and wire Value, ValueChanged and ValueExpression. Buttons run actions
 * such as restart, log download or upload, repository backup and restore, certificate password
 * entry and self-signed certificate creation, and report failures through the notification
 * service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using ElneNia.Utils.Static;
using Serilog.Events;
using Telerik.Blazor.Components;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using PropertyListControl = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using PropertyCategory = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using PropertyRow = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;
// ReSharper disable InconsistentNaming
// ReSharper disable PropertyCanBeMadeInitOnly.Global
// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable InvertIf
// ReSharper disable HeuristicUnreachableCode
// ReSharper disable ConditionIsAlwaysTrueOrFalse

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;

public class ConfigurationView : BaseAdministrationPane
{
    private const string HelpUrl = "https://docs.vendor.example/soltaro/docs/application-settings";

    /// <summary>
    /// Set by the reference capture in BuildWebServerRows, so it stays null until the repository
    /// combo box has rendered once; OnRepoPathChange depends on it to refresh the list.
    /// </summary>
    private Telerik.Blazor.Components.TelerikComboBox<string, string> _repoPathDropdown;
    private ICommonSettings _settings;
    /// <summary>
    /// Holds the copy made in OnInitializedAsync rather than the service's own object, so edits
    /// here change nothing in the service until PerformSave loads this copy back.
    /// </summary>
    private BootstrapperSettings _bootstrapperSettings;
    private SchedulerSettings _schedulerSettings;

    [Inject] IAuditService _auditService { get; set; }
    [Inject] NavigationManager _navigationManager { get; set; }
    [Inject] ISupportService _supportService { get; set; }
    [Inject] IRepositoryBackupService repositoryBackupService { get; set; }
    [Inject] IBootstrapperSettingsService _bootstrapperSettingsService { get; set; }
    [Inject] IScheduleRepositoryService _scheduleRepositoryService { get; set; }
    [Inject] IUserNotifyService _notificationService { get; set; }
    [Inject] ISettingsRepositoryService _settingsService { get; set; }
    [Inject] IDatabaseUpgradeServiceRw _databaseUpgradeServiceRw { get; set; }

    public Telerik.Blazor.Components.TelerikUpload UploadRef { get; set; }
    public Telerik.Blazor.Components.TelerikUpload UpgradeRef { get; set; }
    public bool LoadingVisible { get; set; }

    /// <summary>
    /// Reads and writes the process-wide level switch directly rather than any settings object, so
    /// a change applies at once, is not written by PerformSave and is not part of
    /// SerializeCurrentSettings. Turning it off always sets Information, whatever the level was
    /// before it was turned on.
    /// </summary>
    public bool EnableVerboseLogging
    {
        get => Program.LogLevelSwitch.MinimumLevel == LogEventLevel.Verbose;
        set => Program.LogLevelSwitch.MinimumLevel = value ? LogEventLevel.Verbose : LogEventLevel.Information;
    }

    protected override Task OnInitializedAsync()
    {
        // Serializing and deserializing through Newtonsoft builds a new object graph, so the pane
        // edits a copy while the service keeps its current settings until a save.
        var settings = JsonConvert.DeserializeObject<BootstrapperSettings>(JsonConvert.SerializeObject(_bootstrapperSettingsService.Settings));
        _bootstrapperSettings = settings;
        _settings = _settingsService.GetSettings();
        _schedulerSettings = _scheduleRepositoryService.GetSchedulerSettings();
        return base.OnInitializedAsync();
    }

    protected override string SerializeCurrentSettings()
    {
        // Joins the JSON of all three settings objects into one string, so a change to any bound
        // field in any of them gives a different result; the verbose logging switch is not
        // included.
        return JsonConvert.SerializeObject(_bootstrapperSettings, KnownTypesBinder.JsonSettings)
               + JsonConvert.SerializeObject(_schedulerSettings, KnownTypesBinder.JsonSettings)
               + JsonConvert.SerializeObject(_settings, KnownTypesBinder.JsonSettings);
    }

    protected override Task PerformSave()
    {
        //Server settings
        _bootstrapperSettingsService.LoadFrom(JsonConvert.SerializeObject(_bootstrapperSettings));
        // LoadFrom has to run before Save so that the edited copy is what gets written; the two
        // reads just below also depend on this order to pick up the new values.
        _bootstrapperSettingsService.Settings.Save();

        // The common settings keep their own port and SSL flag, and copying them from the freshly
        // loaded bootstrapper settings keeps both in step, e.g. a port edited to 8443 ends up
        // stored in both places.
        _settings.WebAppPort = _bootstrapperSettingsService.Settings.ListenPortNumber;
        _settings.WebAppSsl = _bootstrapperSettingsService.Settings.UseSSL;
        _settingsService.SetSettings(_settings);
        _scheduleRepositoryService.SetSchedulerSettings(_schedulerSettings);
        return Task.CompletedTask;
    }

    protected override void CheckThrowValid()
    {
    }

    /// <summary>
    /// Runs from the combo box OnChange after the binding has already updated RepositoryPath; the
    /// path joins the recently used list, and Rebind makes the dropdown reread its Data, which is
    /// that same list.
    /// </summary>
    private void OnRepoPathChange()
    {
        _bootstrapperSettings.AddMruRepoPath(_bootstrapperSettings.RepositoryPath);
        _repoPathDropdown.Rebind();
    }

    private async Task RestartApp()
    {
        try
        {
            // Restart will not proceed while unsaved edits exist; the thrown message reaches the
            // same error display as any other failure.
            if (IsDirty())
                throw new Exception("Save changes before restarting SoltaRo");

            var dialog = _notificationService.GetConfirmDialog(
                "Restart SoltaRo",
                "Are you sure you would like to restart the SoltaRo service?");
            // Waits for the user's choice, then keeps the dialog open one more second before
            // closing it; a declined confirmation returns without restarting.
            var confirm = await dialog.GetReturnValueAsync<bool>();
            await Task.Delay(1000);
            dialog.Close();
            if (!confirm) return;
            OnPremWebAppStartup.Restart(_navigationManager, false, _auditService);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    private async Task ClearAppLogs()
    {
        try
        {
            // A declined confirmation returns before anything is cleared.
            if (!await _notificationService.ShowConfirm("Clear Application Logs",
                    "Are you sure that you want to clear all application logs?"))
                return;
            _supportService.ClearAppLogs();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    public Task DownloadAppLogs()
    {
        try
        {
            // The local time is formatted with dots rather than colons, because colons are not
            // valid in Windows file names, e.g. "SoltaRo_Logs_2024-01-31 14.05.09.zip".
            var fileName = $"SoltaRo_Logs_{DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip";
            // The zip bytes come from the support service and go to the browser as a download
            // under the name above; a failure is shown rather than thrown, and the method returns
            // a completed task either way.
            var data = _supportService.GetAppLogsZip();
            FileExporter.Save(JSRuntime, data, "application/zip", fileName);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    private async Task SendAppLogsToSupport()
    {
        try
        {
            if (!await _notificationService.ShowConfirm(
                    "Upload Application Logs",
                    "Support files will be uploaded to the SoltaRo support system and staff will be notified."))
                return;
            // Whatever text the support service returns is shown to the user as is.
            var result = await _supportService.SendAppLogsToSupport();
            await _notificationService.ShowAlert("Upload Response", result);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    private async Task SendBackupToSupport()
    {
        try
        {
            if (!await _notificationService.ShowConfirm(
                    "Upload Support Files",
                    "Support files will be uploaded to the SoltaRo support system and staff will be notified."))
                return;
            // Same confirm, send and alert sequence as SendAppLogsToSupport, applied to the
            // support backup.
            var result = await _supportService.SendBackupToSupport();
            await _notificationService.ShowAlert("Upload Response", result);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    private void CreateRepositoryBackup()
    {
        try
        {
            // Passes the retention value currently in the pane, which may be an edit not yet
            // saved, and puts the returned file name in the alert.
            var file = repositoryBackupService.BackupRepository(_settings.BackupDaysToKeep);
            _notificationService.ShowAlert("Backup Created", "Repository Backup '" + file + "' was created.");
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Called from the InputFile in the Backup category; catches exceptions that escape Restore's
    /// own handler, such as one from the completion alert.
    /// </summary>
    private async Task OnRestore(InputFileChangeEventArgs obj)
    {
        try
        {
            await Restore(obj.File);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    private async Task Restore(Microsoft.AspNetCore.Components.Forms.IBrowserFile browserFile)
    {
        // The loader covers the whole read and restore, and the finally block hides it again on
        // every path, including the early return after an error.
        LoadingVisible = true;
        try
        {
            try
            {
                // Task.Run moves the copy and restore off the calling context; the whole upload is
                // buffered in memory before the restore begins.
                await Task.Run(async () =>
                {
                    var ms = new MemoryStream();
                    // OpenReadStream allows at most 500,000,000 bytes and throws when a larger
                    // file is read, which lands in the catch below and is shown as an error.
                    await using var readStream = browserFile.OpenReadStream(500_000_000);
                    int bytes;
                    var totalRead = 0;
                    // Reads 10,240-byte chunks until ReadAsync returns zero and writes only each
                    // chunk's actual count, so a final short read of 3,000 bytes writes just those
                    // 3,000.
                    var buffer = new byte[1024 * 10];
                    while ((bytes = await readStream.ReadAsync(buffer)) != 0)
                    {
                        totalRead += bytes;
                        await ms.WriteAsync(buffer, 0, bytes);
                    }

                    // Rewinds the buffer so Restore reads from the first byte; otherwise the
                    // stream would sit at its end after the copy.
                    ms.Position = 0;
                    await _databaseUpgradeServiceRw.Restore(ms);
                });
            }
            catch (Exception e)
            {
                // The error is shown here and the method returns, which skips the completion
                // alert.
                _notificationService.ShowError(e);
                return;
            }
        }
        finally
        {
            LoadingVisible = false;
        }

        // This runs after the finally block, so the alert is shown only when the read succeeded.
        await _notificationService.ShowAlert("Restore", "Restore Complete.");
    }

    /// <summary>
    /// A null from either prompt means cancel and leaves the password unchanged. An empty first
    /// entry skips the confirmation and sets an empty password; a non-empty one must be typed twice
    /// and match, e.g. "abc" then "abd" shows a mismatch alert and changes nothing.
    /// </summary>
    private async Task OnSetCertPassword()
    {
        var newPassword = await _notificationService.ShowPrompt("Certificate Password", "Enter Certificate Password",
            string.Empty,
            true);
        if (newPassword == null)
        {
            return;
        }

        if (newPassword != string.Empty)
        {
            var confirmPassword = await _notificationService.ShowPrompt("Certificate Password", "Confirm Certificate Password",
                string.Empty,
                true);
            if (confirmPassword == null)
            {
                return;
            }

            if (newPassword != confirmPassword)
            {
                await _notificationService.ShowAlert("Certificate Password", "Passwords did not match");
                return;
            }
        }

        // Only the pane's copy changes here; the password reaches the service on the next save.
        _bootstrapperSettings.UnencryptedCertificatePassword = newPassword;
    }

    private async Task CreateSelfSignedCertificate()
    {
        try
        {
            if (!await _notificationService.ShowConfirm("Confirmation",
                    "Are you sure you would like to create a self signed certificate for SoltaRo service?"))
                return;
            // The password is generated rather than asked for, and the final alert is where the
            // user sees it.
            var password = Utility.CreateId();
            var dnsName = await _notificationService.ShowPrompt("Certificate DNS Entry",
                "Please provide a DNS entry for this certificate.", Environment.MachineName);
            if (dnsName == null)
            {
                return;
            }

            // The PFX is written as cert.pfx under the install path, and File.WriteAllBytes
            // replaces any file already there.
            var basePath = _bootstrapperSettingsService.GetInstallPath();
            var dir = new DirectoryInfo(basePath);
            var certFile = Path.Combine(dir.FullName, "cert.pfx");
            CreateDefaultCertificate(certFile, password, dnsName);
            // These three assignments change only the pane's copy, so the service keeps its
            // previous SSL settings until the user saves.
            _bootstrapperSettings.UseSSL = true;
            _bootstrapperSettings.CertificateFile = certFile;
            _bootstrapperSettings.UnencryptedCertificatePassword = password;
            await _notificationService.ShowAlert("Certificate Created",
                $"A self-signed certificate for DNS entry '{dnsName}' has been created with password '{password}'. Save this password now, it cannot be displayed again.");
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Creates a self signed certificate and writes it as a PFX file.
    /// </summary>
    /// <param name="dnsName">the actual DNS entry name (without username or protocol)</param>
    public void CreateDefaultCertificate(string certFile, string password, string dnsName)
    {
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
        sanBuilder.AddDnsName("localhost");
        sanBuilder.AddDnsName(Environment.MachineName);

        // Loopback addresses, localhost and the machine name are always included; the given name
        // is added only if it differs. The machine name check is case-sensitive and the localhost
        // check is not, so on a machine named SRV01 an entry of "srv01" is added again while
        // "LocalHost" is skipped.
        if (dnsName != Environment.MachineName && dnsName.ToLower() != "localhost")
        {
            sanBuilder.AddDnsName(dnsName);
        }

        // The subject common name is always the machine name, whatever DNS entry was given; that
        // entry appears only as a subject alternative name.
        var distinguishedName = new X500DistinguishedName($"CN={Environment.MachineName}");
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // The false argument marks both the key usage and the enhanced key usage extension as
        // non-critical.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment |
            X509KeyUsageFlags.DigitalSignature, false));
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(sanBuilder.Build());
        // Validity starts one day in the past, so the certificate is already valid where a clock
        // runs slightly behind, and ends 3650 days after creation.
        var certificate = request.CreateSelfSigned(
            new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
            new DateTimeOffset(DateTime.UtcNow.AddDays(3650)));
        // Any exception from setting FriendlyName is caught and ignored, so the file is still
        // written.
        try
        {
            certificate.FriendlyName = $"SoltaRo Self Signed Certificate - '{dnsName}'";
        }
        catch (Exception)
        {
        }

        // The PFX export carries the private key, protected by the given password.
        File.WriteAllBytes(certFile,
            certificate.Export(X509ContentType.Pfx, password));
    }

    private async Task ShowBetaFeatures()
    {
        // Passes the pane's own common settings object to the sidebar instead of a separate copy.
        await ShowSidebar(typeof(BetaFeaturesView), "Settings", _settings);
    }

    private async Task OnShowHelp()
    {
        await OnLaunchHelp(HelpUrl);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can match elements between renders;
    /// the loader comes first and takes its visibility from LoadingVisible.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikLoaderContainer>(0);
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();

        builder.OpenComponent<TelerikToolBar>(2);
        // Casting the method group makes BuildToolBar a RenderFragment that the toolbar renders as
        // its child content.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildToolBar);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "administration-scrollable-body");
        builder.OpenComponent<PropertyListControl>(6);
        builder.AddComponentParameter(7, "Width", "800px");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildCategories);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// AddToolBarButton wraps each button in its own region, so the numbers 2, 3, 4 and 6 identify
    /// the buttons while the numbering inside each one restarts at zero.
    /// </summary>
    private void BuildToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolBarTemplateItem>(0);
        builder.AddComponentParameter(1, "ChildContent",
            Markup("<div class=\"toolbar-title\"><i class=\"fa far fa-cogs\"></i></div>"));
        builder.CloseComponent();

        // Only Save passes an enabled flag; the other buttons leave Enabled unset and keep the
        // toolbar button's default.
        AddToolBarButton(builder, 2, "Save Changes", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveChanges),
            Markup("<i class=\"fa far fa-floppy-disk\"></i>"), IsSaveEnabled);
        AddToolBarButton(builder, 3, "Restart the SoltaRo Service",
            EventCallback.Factory.Create<MouseEventArgs>(this, RestartApp), Text("Restart"));
        AddToolBarButton(builder, 4, null, EventCallback.Factory.Create<MouseEventArgs>(this, ShowBetaFeatures),
            Text("Features Flags..."));

        builder.OpenComponent<ToolBarSeparator>(5);
        builder.CloseComponent();

        AddToolBarButton(builder, 6, null, EventCallback.Factory.Create<MouseEventArgs>(this, OnShowHelp),
            Markup("<i class=\"fa far fa-question\"></i>"));
    }

    private void BuildCategories(RenderTreeBuilder builder)
    {
        // Web Server passes null for its commands, so AddCategory leaves TitleContent unset for
        // it.
        AddCategory(builder, 0, "Web Server", null, BuildWebServerRows);
        AddCategory(builder, 1, "Backup", BuildBackupCommands, BuildBackupRows);
        AddCategory(builder, 2, "Logging", BuildLoggingCommands, BuildLoggingRows);
    }

    private void BuildWebServerRows(RenderTreeBuilder builder)
    {
        AddRow(builder, 0, "Web Server Port", port =>
        {
            port.OpenComponent<TelerikNumericTextBox<int>>(0);
            port.AddComponentParameter(1, "Min", 1);
            port.AddComponentParameter(2, "Max", 65535);
            port.AddComponentParameter(3, "Width", "100px");
            // AddBinding takes three sequence numbers from its start, so 4 here uses 4, 5 and 6.
            AddBinding(port, 4, _bootstrapperSettings.ListenPortNumber,
                value => _bootstrapperSettings.ListenPortNumber = value,
                () => _bootstrapperSettings.ListenPortNumber);
            port.CloseComponent();
        });

        AddRow(builder, 1, "Web Server Host", host =>
        {
            host.OpenComponent<TelerikTextBox>(0);
            AddBinding(host, 1, _settings.WebAppHost,
                value => _settings.WebAppHost = value,
                () => _settings.WebAppHost);
            host.CloseComponent();
        });

        // The UseSSL switch goes in the row's title area and the two certificate actions in its
        // command area.
        AddRow(builder, 2, "SSL Certificate", cert =>
            {
                cert.OpenComponent<TelerikTextBox>(0);
                AddBinding(cert, 1, _bootstrapperSettings.CertificateFile,
                    value => _bootstrapperSettings.CertificateFile = value,
                    () => _bootstrapperSettings.CertificateFile);
                cert.CloseComponent();
            },
            Switch(_bootstrapperSettings.UseSSL,
                value => _bootstrapperSettings.UseSSL = value,
                () => _bootstrapperSettings.UseSSL),
            commands =>
            {
                AddIconButton(commands, 0, "Set Certificate Password",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnSetCertPassword), "fa far fa-key");
                AddIconButton(commands, 1, "Create Self Signed Certificate",
                    EventCallback.Factory.Create<MouseEventArgs>(this, CreateSelfSignedCertificate), "fa far fa-plus");
            });

        AddRow(builder, 3, "Repository Path", repo =>
        {
            repo.OpenComponent<TelerikComboBox<string, string>>(0);
            repo.AddComponentParameter(1, "DebounceDelay", 500);
            repo.AddComponentParameter(2, "Filterable", false);
            repo.AddComponentParameter(3, "OnChange", EventCallback.Factory.Create<object>(this, OnRepoPathChange));
            // AllowCustom lets the user type a path that isn't in the list, and OnChange then
            // records it in the recent list.
            repo.AddComponentParameter(4, "AllowCustom", true);
            repo.AddComponentParameter(5, "ClearButton", true);
            repo.AddComponentParameter(6, "FilterOperator", Telerik.Blazor.StringFilterOperator.Contains);
            repo.AddComponentParameter(7, "FillMode", "solid");
            repo.AddComponentParameter(8, "Data", (IEnumerable<string>)_bootstrapperSettings.AvailableRepoPaths);
            // The binding at 9 uses 9, 10 and 11, which is why the reference capture below is
            // numbered 12.
            AddBinding(repo, 9, _bootstrapperSettings.RepositoryPath,
                value => _bootstrapperSettings.RepositoryPath = value,
                () => _bootstrapperSettings.RepositoryPath);
            repo.AddComponentReferenceCapture(12,
                reference => _repoPathDropdown = (TelerikComboBox<string, string>)reference);
            repo.CloseComponent();
        });

        AddRow(builder, 4, "Recycle Service", recycle =>
            {
                recycle.OpenComponent<TelerikTimePicker<DateTime>>(0);
                AddBinding(recycle, 1, _settings.RecycleServiceTime,
                    value => _settings.RecycleServiceTime = value,
                    () => _settings.RecycleServiceTime);
                recycle.CloseComponent();
            },
            Switch(_settings.EnableRecycleServiceDaily,
                value => _settings.EnableRecycleServiceDaily = value,
                () => _settings.EnableRecycleServiceDaily));
    }

    private void BuildBackupCommands(RenderTreeBuilder builder)
    {
        AddIconButton(builder, 0, "Create Backup",
            EventCallback.Factory.Create<MouseEventArgs>(this, CreateRepositoryBackup), "fa far fa-file-zipper");
        AddIconButton(builder, 1, "Send Backup to Support",
            EventCallback.Factory.Create<MouseEventArgs>(this, SendBackupToSupport),
            "far fa-floppy-disk-circle-arrow-right");
        // A backup zip chosen here is restored through OnRestore.
        builder.OpenComponent<InputFile>(2);
        builder.AddAttribute(3, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnRestore));
        builder.AddAttribute(4, "accept", ".zip");
        builder.CloseComponent();
    }

    private void BuildBackupRows(RenderTreeBuilder builder)
    {
        AddCheckboxRow(builder, 0, _settings.EnableBackupDaily,
            value => _settings.EnableBackupDaily = value, "Enable Daily Backup");
        AddDaysRow(builder, 1, "Backup Retention", _settings.BackupDaysToKeep,
            value => _settings.BackupDaysToKeep = value, () => _settings.BackupDaysToKeep);
    }

    private void BuildLoggingCommands(RenderTreeBuilder builder)
    {
        AddIconButton(builder, 0, "Clear Application Logs",
            EventCallback.Factory.Create<MouseEventArgs>(this, ClearAppLogs), "far fa-trash");
        AddIconButton(builder, 1, "Download Application Logs",
            EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAppLogs), "far fa-file-zipper");
        AddIconButton(builder, 2, "Send Application Logs to Support",
            EventCallback.Factory.Create<MouseEventArgs>(this, SendAppLogsToSupport),
            "far fa-floppy-disk-circle-arrow-right");
    }

    private void BuildLoggingRows(RenderTreeBuilder builder)
    {
        AddCheckboxRow(builder, 0, EnableVerboseLogging,
            value => EnableVerboseLogging = value, "Enable Debug Logging");
        AddCheckboxRow(builder, 1, _settings.EnableAuditLogging,
            value => _settings.EnableAuditLogging = value, "Enable Audit Logging");
        AddDaysRow(builder, 2, "Audit Log Retention", _settings.AuditDaysToKeep,
            value => _settings.AuditDaysToKeep = value, () => _settings.AuditDaysToKeep);
    }

    /// <summary>
    /// The region gives the category its own numbering, so inner sequence numbers can start at zero
    /// without clashing with the caller's; a null titleContent leaves TitleContent unset.
    /// </summary>
    private static void AddCategory(RenderTreeBuilder builder, int sequence, string title,
        RenderFragment titleContent, RenderFragment rows)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PropertyCategory>(0);
        builder.AddComponentParameter(1, "Title", title);
        if (titleContent != null)
            builder.AddComponentParameter(2, "TitleContent", titleContent);
        builder.AddComponentParameter(3, "ChildContent", rows);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same region pattern; a null title, title content or command content each leaves
    /// that parameter unset so the row keeps its default.
    /// </summary>
    private static void AddRow(RenderTreeBuilder builder, int sequence, string title, RenderFragment content,
        RenderFragment titleContent = null, RenderFragment commandContent = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PropertyRow>(0);
        if (title != null)
            builder.AddComponentParameter(1, "Title", title);
        if (titleContent != null)
            builder.AddComponentParameter(2, "TitleContent", titleContent);
        builder.AddComponentParameter(3, "ChildContent", content);
        if (commandContent != null)
            builder.AddComponentParameter(4, "CommandContent", commandContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Rows made here have no title, and the checkbox binds Value and ValueChanged only, without a
    /// ValueExpression.
    /// </summary>
    private void AddCheckboxRow(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue,
        string label)
    {
        AddRow(builder, sequence, null, checkbox =>
        {
            checkbox.OpenComponent<CheckboxWithLabel>(0);
            checkbox.AddComponentParameter(1, "Value", value);
            // Creating the callback with this as receiver makes the pane re-render after setValue
            // runs.
            checkbox.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            checkbox.AddComponentParameter(3, "ChildContent", Text(label));
            checkbox.CloseComponent();
        });
    }

    /// <summary>
    /// Builds a numeric box from zero upward with no maximum, followed by a Days label; the binding
    /// at 3 uses 3 to 5, so the label takes 6.
    /// </summary>
    private void AddDaysRow(RenderTreeBuilder builder, int sequence, string title, int value,
        Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        AddRow(builder, sequence, title, days =>
        {
            days.OpenComponent<TelerikNumericTextBox<int>>(0);
            days.AddComponentParameter(1, "Min", 0);
            days.AddComponentParameter(2, "Width", "100px");
            AddBinding(days, 3, value, setValue, valueExpression);
            days.CloseComponent();
            days.AddMarkupContent(6, "<div> Days</div>");
        });
    }

    /// <summary>
    /// Returns a fragment instead of rendering at once, so AddRow can place it as a row's title
    /// content.
    /// </summary>
    private RenderFragment Switch(bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        return builder =>
        {
            builder.OpenComponent<TelerikSwitch<bool>>(0);
            builder.AddComponentParameter(1, "Size", "sm");
            AddBinding(builder, 2, value, setValue, valueExpression);
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Supplies the same three parameters that bind-Value syntax produces, with ValueExpression
    /// naming the bound member for the input component; callers must leave sequence, sequence + 1
    /// and sequence + 2 free.
    /// </summary>
    private void AddBinding<T>(RenderTreeBuilder builder, int sequence, T value, Action<T> setValue,
        Expression<Func<T>> valueExpression)
    {
        builder.AddComponentParameter(sequence, "Value", value);
        builder.AddComponentParameter(sequence + 1, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
        builder.AddComponentParameter(sequence + 2, "ValueExpression", valueExpression);
    }

    /// <summary>
    /// A null enabled leaves the Enabled parameter unset, and a null title leaves the button
    /// without a Title.
    /// </summary>
    private static void AddToolBarButton(RenderTreeBuilder builder, int sequence, string title,
        EventCallback<MouseEventArgs> onClick, RenderFragment content, bool? enabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ToolBarButton>(0);
        if (enabled.HasValue)
            builder.AddComponentParameter(1, "Enabled", enabled.Value);
        builder.AddComponentParameter(2, "OnClick", onClick);
        if (title != null)
            builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddIconButton(RenderTreeBuilder builder, int sequence, string title,
        EventCallback<MouseEventArgs> onClick, string iconClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddComponentParameter(3, "ChildContent", Markup($"<i class=\"{iconClass}\"></i>"));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Markup inserts its string as raw HTML, while Text adds encoded text, so any tags in it show
    /// literally.
    /// </summary>
    private static RenderFragment Markup(string markup) => builder => builder.AddMarkupContent(0, markup);

    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);
}

/*
 * Administration pane for this server instance: it edits the bootstrapper settings, the common
 * settings and the instance's load balancer entry, and offers log, restart and certificate
 * actions. On initialization it builds a detached JSON copy of the bootstrapper settings and reads
 * the other two sources into fields. SerializeCurrentSettings turns all of that state into one
 * snapshot string. PerformSave writes the copy back, stores the common settings and updates the
 * load balancer entry. The certificate actions change only the copy, so they persist only when the
 * pane is saved.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.Utils.Static;
using Serilog;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;

public partial class LoadBalancerConfigurationView : BaseAdministrationPane
{
    public bool LoadingVisible { get; set; } = false;

    [Inject] private ISupportService _supportService { get; set; }

    [Inject] private NavigationManager _navigationManager { get; set; }

    [Inject] private ILoadBalancerRepositoryService _loadBalancerRepositoryService { get; set; }

    [Inject] private IBootstrapperSettingsService _bootstrapperSettingsService { get; set; }

    [Inject] private IUserNotifyService _notificationService { get; set; }

    [Inject] private ISettingsRepositoryService _settingsService { get; set; }

    private ICommonSettings _settings;

    /// <summary>
    /// Edited copy of the live bootstrapper settings, filled in OnInitializedAsync and written back
    /// only by PerformSave.
    /// </summary>
    private BootstrapperSettings _bootstrapperSettings;

    private bool EnableExecution { get; set; }

    private int MaxJobs { get; set; }

    private string? InstanceName { get; set; }

    /// <summary>
    /// Reads and writes the process-wide level switch directly, so a change applies at once without
    /// saving. It is not part of the snapshot string. Any level other than Verbose reads as false,
    /// and setting false selects Information rather than the level that was there before.
    /// </summary>
    public bool EnableVerboseLogging
    {
        get
        {
            return Program.LogLevelSwitch.MinimumLevel == Serilog.Events.LogEventLevel.Verbose;
        }

        set
        {
            Program.LogLevelSwitch.MinimumLevel = value 
                ? Serilog.Events.LogEventLevel.Verbose 
                : Serilog.Events.LogEventLevel.Information;
        }
    }

    protected override Task OnInitializedAsync()
    {
        //load server settings into a new object so that we can save it separately
        var settingsObject = _bootstrapperSettingsService.Settings;
        // Without this round trip, edits in the pane would change the service's live object before
        // the user saves.
        var jsonObject = JsonConvert.SerializeObject(settingsObject);
        var newSettingsObject = JsonConvert.DeserializeObject<BootstrapperSettings>(jsonObject);
        _bootstrapperSettings = newSettingsObject!;

        _settings = _settingsService.GetSettings();

        // The entry is looked up by this instance's id. If there is no entry, the fields fall back
        // to disabled, 4 jobs and a null name.
        var loadBalanceSettings = _loadBalancerRepositoryService.GetEntry(_bootstrapperSettings.InstanceId);
        EnableExecution = loadBalanceSettings?.Enabled ?? false;
        MaxJobs = loadBalanceSettings?.MaxJobs ?? 4;
        InstanceName = loadBalanceSettings?.Name;
        return base.OnInitializedAsync();
    }

    protected override string SerializeCurrentSettings()
    {
        // The parts are joined with no separators. With MaxJobs 4, InstanceName "Node1" and
        // EnableExecution true, the middle reads "4Node1True"; a null name adds nothing.
        return JsonConvert.SerializeObject(_bootstrapperSettings, KnownTypesBinder.JsonSettings) +
            MaxJobs +
            InstanceName +
            EnableExecution +
            JsonConvert.SerializeObject(_settings, KnownTypesBinder.JsonSettings);
    }

    protected override Task PerformSave()
    {
        //need to load it in again because it may have been changed by another server
        _bootstrapperSettingsService.LoadFrom(JsonConvert.SerializeObject(_bootstrapperSettings));        
        // The service's settings are first replaced with the edited copy and then persisted from
        // the service.
        _bootstrapperSettingsService.Settings.Save();

        _settingsService.SetSettings(_settings);

        // Unlike initialization, saving requires an existing entry. If it is missing, the
        // exception comes after the bootstrapper and common settings have already been written.
        var loadBalancerSettings = _loadBalancerRepositoryService.GetEntry(_bootstrapperSettings.InstanceId);
        if (loadBalancerSettings is null)
            throw new Exception($"Load Balancer entry not found '{_bootstrapperSettings.InstanceId}'");

        loadBalancerSettings.MaxJobs = MaxJobs;
        loadBalancerSettings.Name = InstanceName;
        loadBalancerSettings.Enabled = EnableExecution;
        _loadBalancerRepositoryService.WriteEntry(loadBalancerSettings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No validation happens, so any MaxJobs or name is accepted.
    /// </summary>
    protected override void CheckThrowValid()
    {
    }


    TelerikComboBox<string, string> _repoPathDropdown;
    private void OnRepoPathChange()
    {
        // Adds the current repository path to the recent-paths list and rebinds the combo box so
        // the new item shows. The dropdown reference must already be set when this runs.
        _bootstrapperSettings.AddMruRepoPath(_bootstrapperSettings.RepositoryPath);
        _repoPathDropdown.Rebind();
    }

    private async Task RestartApp()
    {
        try
        {
            // A restart is refused while the pane holds unsaved changes, because those edits would
            // be lost.
            if (IsDirty())
                throw new Exception("Save changes before restarting SoltaRo");

            var dialog = _notificationService.GetConfirmDialog("Restart SoltaRo", $"Are you sure you would like to restart the SoltaRo service?");
            var confirm = await dialog.GetReturnValueAsync<bool>();

            // The dialog is closed after the delay whatever the answer, and the answer is checked
            // only after that.
            await Task.Delay(1000);

            dialog.Close();

            if(!confirm)
                return;

            OnPremJobRigStartup.Restart();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
        
    }

    private async Task ClearAppLogs()
    {
        try
        {
            // Nothing is deleted unless the user confirms.
            bool confirm = await _notificationService.ShowConfirm("Clear Application Logs", $"Are you sure that you want to clear all application logs?");

            if (!confirm)
                return;

            _supportService.ClearAppLogs();
        }
        catch (Exception ex) 
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Errors are shown to the user, not thrown.
    /// </summary>
    public Task DownloadAppLogs()
    {
        try
        {
            // The name uses local time, with dots instead of colons between hours, minutes and
            // seconds, because colons are not allowed in Windows file names.
            string filename = $"SoltaRo_Logs_{DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip";

            var logZip = _supportService.GetAppLogsZip();

            FileExporter.Save(JSRuntime, logZip, "application/zip", fileName: filename);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }

        return Task.CompletedTask;
    }

    private async Task SendAppLogsToSupport()
    {
        try
        {
            bool confirm = await _notificationService.ShowConfirm("Upload Application Logs", $"Support files will be uploaded to the SoltaRo support system and staff will be notified.");

            if (!confirm)
                return;

            var message = await _supportService.SendAppLogsToSupport();

            await _notificationService.ShowAlert("Upload Response", message);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnSetCertPassword()
    {
        string newPassword = await _notificationService.ShowPrompt("Certificate Password", "Enter Certificate Password", string.Empty, true);
        // A null result means the prompt was cancelled, and the password stays unchanged.
        if (newPassword is null)
            return;

        // An empty password skips the confirmation step and is stored as is.
        if(newPassword != string.Empty)
        {
            string confirmPassword = await _notificationService.ShowPrompt("Certificate Password", "Confirm Certificate Password", string.Empty, true);

            if (confirmPassword is null)
                return;

            if(newPassword != confirmPassword)
            {
                await _notificationService.ShowAlert("Certificate Password", "Passwords did not match");
                return;
            }
        }

        _bootstrapperSettings.UnencryptedCertificatePassword = newPassword;

    }

    private async Task CreateSelfSignedCertificate()
    {
        try
        {
            var confirm = await _notificationService.ShowConfirm("Confirmation", "Are you sure you would like to create a self signed certificate for SoltaRo service?");
            if (!confirm)
                return;

            // The password is generated before the DNS prompt. It is shown to the user only once,
            // in the final alert.
            var certPassword = Utility.CreateId();

            var dnsName = await _notificationService.ShowPrompt("Certificate DNS Entry", "Please provide a DNS entry for this certificate.", Environment.MachineName, false);
            if (dnsName is null)
                return;

            var installPath = _bootstrapperSettingsService.GetInstallPath();
            var installPathDir = new DirectoryInfo(installPath);

            // The file always goes to cert.pfx in the install directory, and any existing file
            // there is overwritten.
            var certFile = Path.Combine(installPathDir.FullName, "cert.pfx");

            CreateDefaultCertificate(certFile, certPassword, dnsName);

            // These values only change the edited copy, so the certificate is used only after the
            // pane is saved.
            _bootstrapperSettings.UseSSL = true;
            _bootstrapperSettings.CertificateFile = certFile;
            _bootstrapperSettings.UnencryptedCertificatePassword = certPassword;

            await _notificationService.ShowAlert("Certificate Created", $"A self-signed certificate for DNS entry '{dnsName}' has been created with password '{certPassword}'. Save this password now, it cannot be displayed again.");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public void CreateDefaultCertificate(string certFile, string password, string dnsName)
    {
        //choose a Subject distinguished name appropriate for your needs
        SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
        // Loopback IPv4 and IPv6, localhost and the machine name are always included as
        // alternative names.
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
        sanBuilder.AddDnsName("localhost");
        sanBuilder.AddDnsName(Environment.MachineName);
        // The machine name check is case-sensitive, but the localhost check is not. So "LOCALHOST"
        // is skipped, while the machine name in a different case is added a second time.
        if (dnsName != Environment.MachineName && dnsName.ToLower() != "localhost") // add DNS entry if not using localhost
            sanBuilder.AddDnsName(dnsName);

        // The subject is always the machine name, even when a different DNS name was given.
        X500DistinguishedName distinguishedName = new X500DistinguishedName($"CN={Environment.MachineName}");

        using (RSA rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            request.CertificateExtensions.Add(
               new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

            request.CertificateExtensions.Add(
               new X509EnhancedKeyUsageExtension(
                   new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // 1.3.6.1.5.5.7.3.1 = server authentication

            request.CertificateExtensions.Add(sanBuilder.Build());

            // Validity starts one day in the past so the certificate is already valid on clocks
            // that run slightly behind. It lasts 3650 days, about ten years.
            var certificate = request.CreateSelfSigned(new DateTimeOffset(DateTime.UtcNow.AddDays(-1)), new DateTimeOffset(DateTime.UtcNow.AddDays(3650)));

            try
            {
                // Setting the friendly name can throw on platforms that do not support it. The
                // error is ignored so the export still happens.
                certificate.FriendlyName = "SoltaRo Self Signed Certificate - '" + dnsName + "'";
            }
            catch (Exception)
            {
            }
            // A PFX export with a password includes the private key, which is protected by that
            // password.
            File.WriteAllBytes(certFile, certificate.Export(X509ContentType.Pfx, password));
        }
    }
}

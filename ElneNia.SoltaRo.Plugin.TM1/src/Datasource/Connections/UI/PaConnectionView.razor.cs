/*
 * Backs a Blazor pane that edits one stored TM1 connection. On init it loads the connection by id,
 * fills blank cloud fields with defaults and puts it in the base pane's connection field. Save and
 * test first strip address fields down to a bare host, then call the base handlers and show any
 * exception as an error notification. LoadFromAdminHost fills DatabaseItems from an admin server
 * and selects the first entry. OnDatabaseChange then copies the chosen entry's name, address, port
 * and SSL flag into the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Model.Constants;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using ElneNia.TM1.REST.AdminHost;
using System.Threading.Tasks;
using Aspose.Cells;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.UI
{
    public partial class PaConnectionView : BaseDatasourceAdministrationPane
    {
        [Parameter]
        public string? ConnectionId { get; set; }

        protected TM1StoredConnection _datasource;

        public List<Tm1AuthenticationTypeItem> AuthTypes { get; set; }

        protected override Task OnInitializedAsync()
        {
            // None is left out so the user must pick a concrete hosting type.
            AuthTypes = Enum.GetValues<Tm1AuthenticationType>().Where(x => x != Tm1AuthenticationType.None).Select(x => new Tm1AuthenticationTypeItem { AuthEnum = x }).ToList();
            // The connection is loaded before the defaults below, so only stored values that are
            // null or empty get replaced.
            _datasource = DatasourceRepositoryService.GetConnectionById<TM1StoredConnection>(ConnectionId);

            if (_datasource.AuthenticationType == Tm1AuthenticationType.IBMCloud)
            {
                // For IBMCloud, a blank System becomes "tm1" and a blank Namespace becomes "LDAP";
                // values the user already set are kept.
                _datasource.System = String.IsNullOrEmpty(_datasource.System) ? "tm1" : _datasource.System;
                _datasource.Namespace = String.IsNullOrEmpty(_datasource.Namespace) ? "LDAP" : _datasource.Namespace;
            }
            else if (_datasource.AuthenticationType == Tm1AuthenticationType.AWSCloud)
            {
                _datasource.DataCenterUrl = String.IsNullOrEmpty(_datasource.DataCenterUrl) ? "us-east-2.aws.planninganalytics.ibm.com" : _datasource.DataCenterUrl;
            }

            // The base pane's field now refers to this same object, so edits made here are the
            // ones the base handlers see.
            _baseDatasourceConnection = _datasource;
            return base.OnInitializedAsync();
        }

        public async Task OnSaveChangesOverride()
        {
            try
            {
                _datasource.Address = _datasource.Address?.TrimStart().TrimEnd().Replace("https://", "").Replace("http://", "").TrimEnd('/');
                _datasource.DataCenterUrl = _datasource.DataCenterUrl?.TrimStart().TrimEnd().Replace("https://", "").Replace("http://", "").TrimEnd('/');
                await OnSaveChanges();
            }
            catch (Exception e)
            {
                NotificationService.ShowError(e);
            }
        }

        public async Task OnTestOverride()
        {
            try
            {
                // This is the same normalization as in save, so a test runs against the values
                // that would be stored.
                _datasource.Address = _datasource.Address?.TrimStart().TrimEnd().Replace("https://", "").Replace("http://", "").TrimEnd('/');
                _datasource.DataCenterUrl = _datasource.DataCenterUrl?.TrimStart().TrimEnd().Replace("https://", "").Replace("http://", "").TrimEnd('/');

                await OnTest(Logger, HarLoggingFactory);
            }
            catch (Exception e)
            {
                NotificationService.ShowError(e);
            }
        }

        private async Task OnShowAdvanced()
        { 
            await ShowSidebar(typeof(PaConnectionAdvancedView), "Datasource", _datasource);
        }

        public async Task LoadFromAdminHost()
        {
            try
            {
                var adminHostName = await NotificationService.ShowPrompt("Load from Admin Host", "Enter Admin Host", "localhost");
                // A cancelled or empty prompt returns here, before the loading indicator is shown.
                if (string.IsNullOrEmpty(adminHostName)) return;
                LoadingVisible = true;
                // Task.Run moves the admin-server query and the entry selection onto the thread
                // pool.
                await Task.Run(() =>
                {
                    var admin = new AdminServer(new AdminServerConnectionConfiguration { Address = adminHostName }, Logger);
                    DatabaseItems = admin.AdminServerEntries;
                    // The first entry becomes the default choice. If no entries come back, System
                    // is set to null and OnDatabaseChange finds no match, so the other fields stay
                    // unchanged.
                    _datasource.System = DatabaseItems.FirstOrDefault()?.Name;
                    OnDatabaseChange(_datasource.System);
                });
                LoadingVisible = false;
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(new Exception("Connection Failed", ex));
            }
            finally
            {
                // The finally block also clears the indicator when the query throws.
                LoadingVisible = false;
            }
        }

        public void OnDatabaseChange(object name)
        {
            // Entries are matched on the exact name string. With no match, the connection is left
            // as it was.
            var entry = DatabaseItems.FirstOrDefault(x => x.Name == (string)name);
            if (entry == null) return;
            _datasource.System = entry.Name;
            _datasource.Address = entry.IpAddress;
            _datasource.Port = (int)entry.RestPortNumber;
            _datasource.UseSSL = entry.RequiresSsl;
        }    
        
        [Inject]
        private SoltaRo.Web.Common.UI.License.IServerLicenseProvider? ServerLicenseProvider { get; set; }  
        /// <summary>
        /// The list starts empty, so calling OnDatabaseChange before any load changes nothing.
        /// </summary>
        public IEnumerable<IAdminServerEntry> DatabaseItems { get; set; } = new List<IAdminServerEntry>(); 

        /// <summary>
        /// Wraps each authentication enum value as a list item, with the enum name as the value and
        /// its display name for showing.
        /// </summary>
        public class Tm1AuthenticationTypeItem
        {
            public string AuthValue => AuthEnum.ToString(); 
            public string AuthDisplayName => ElneNia.Utils.Static.EnumUtils.GetDisplayName(AuthEnum);
            public Tm1AuthenticationType AuthEnum { get; set; }
        }
    }
}

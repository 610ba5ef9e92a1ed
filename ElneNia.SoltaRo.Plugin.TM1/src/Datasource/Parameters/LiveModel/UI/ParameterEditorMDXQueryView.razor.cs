/*
 * Backs the editor view for an MDX query parameter, listing stored TM1 connections to choose a
 * system from and holding the query and alias the user types. OnInitialized loads the systems and,
 * when editing an existing MDXValueModel, copies its fields into the form. GetParameterValueModel
 * turns the form into a new MDXValueModel. TestQuery runs the query once so the user can see how
 * many elements it returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using Telerik.Blazor.Components;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel.UI
{
    public partial class ParameterEditorMDXQueryView : ParameterEditorBase
    {
        public IEnumerable<PASystemName> Systems { get; set; }
        public string SelectedSystem { get; set; }
        public string AliasValue { get; set; }
        public string MDXQuery { get; set; }
        public bool LoadingVisible { get; set; } = false;
        public static string Name = "MDX Query";

        /// <summary>
        /// Matches the guard inside TestQuery: both system and query must be non-empty.
        /// </summary>
        public bool TestEnabled => !string.IsNullOrEmpty(SelectedSystem) && !string.IsNullOrEmpty(MDXQuery);

        protected override void OnInitialized()
        {   
       
            try
            {
                // Systems stays null when no connections are stored.
                if (StoredConnectionService.HasConnections<TM1StoredConnection>())
                {
                    Systems = StoredConnectionService.GetConnections<TM1StoredConnection>(true).Select(x => new PASystemName()
                    {

                        FriendlyName = x.FriendlyName,
                        SystemName = x.System
                    });
                }

                

                // Only an existing MDX value prefills the form; any other parameter type leaves
                // the fields empty.
                if (ParameterValue is MDXValueModel mdxValueModel)
                {
                    SelectedSystem = mdxValueModel.ServerName;
                    AliasValue = mdxValueModel.Alias;
                    MDXQuery = mdxValueModel.MDXQuery;
                }
            }
            catch (System.Exception getSystemsEx)
            {
                NotificationService.ShowError(getSystemsEx);
            }
            
            
        }

        public override IParameterValueModel GetParameterValueModel()
        {
            if (string.IsNullOrEmpty(SelectedSystem))
                throw new System.Exception("Missing required System");

            if (string.IsNullOrEmpty(MDXQuery))
                throw new System.Exception("Missing required MDX Statement");

            // Alias is optional and is passed through as entered, possibly null.
            return new MDXValueModel(SelectedSystem, MDXQuery, AliasValue);
        }

        public async Task TestQuery()
        {
            
            try
            {
                if (!string.IsNullOrEmpty(SelectedSystem) && !string.IsNullOrEmpty(MDXQuery))
                {
                    LoadingVisible = true;
                    // The synchronous service call runs on a worker thread so the awaiting
                    // component is not blocked while the server answers.
                    var itemTask = Task.Run(() => pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetPASubsetService(SelectedSystem).GetElementsInfoFromMdx(MDXQuery, null, AliasValue, false).Select(x => x.DisplayName).ToList());

                    var items = await itemTask;

                    await NotificationService.ShowAlert("Parameter Elements", $"Query returned {items.Count} elements:\r\n{items.ToDelimitedList(", ").Truncate(300)}");
                }
            }
            catch (System.Exception ex)
            {
                NotificationService.ShowError(new System.Exception("Error testing query", ex));
            }
            finally
            {
                // Reset in finally so the loading indicator clears on success, on error, and when
                // the guard skips the query.
                LoadingVisible = false;
            }
        }
        
    }
}

/*
 * Represents a parameter value defined by an MDX query against a named server, with an optional
 * alias; its items are the display names of the elements the query returns. Instances come from
 * the editor, from a saved model through the second constructor, or from ParseImport. They go back
 * out through GetSaveModel and GetExportString. GetItems sends MDXQuery exactly as stored, so any
 * !{...} references are only substituted once ResolveParameterReferences has run.
 */
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel
{
    public class MDXValueModel : BaseParameterValueModel
    {
        public const string PARSEID = "MDX";

        public string MDXQuery { get; set; }

        public string ServerName { get; set; }
        public string Alias { get; set; }

        public MDXValueModel(string serverName, string mdx, string alias )
        {
            ServerName = serverName;
            MDXQuery = mdx;

            Alias = alias;
        }

        public MDXValueModel(SaveMDXValueModel saveModel) : this(saveModel.ServerName, saveModel.MDXQuery, saveModel.Alias)
        {
        }

        public override async Task ResolveParameterReferences(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> jobParameters)
        {
            // Overwrites the stored query with its resolved text, so the original references are
            // lost on this instance; call Clone first to keep them.
            MDXQuery = await ResolveParameterReferencesRegex(pluginServiceProviderHost, MDXQuery, jobParameters);
        }

        /// <summary>
        /// Parameter references can exist in many places in a parameter value.  value, function with values, etc
        /// Parameter references will be in the form !{parameter}
        /// </summary>
        /// <returns></returns>
        public override bool ContainsParameterReferences()
        {
            return (ContainsParameterReferencesRegex(MDXQuery));
        }

        public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
                var mdxService = pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetPASubsetService(ServerName);
                // The service call is synchronous and its result is wrapped in a completed task,
                // so the caller's thread waits for the server to answer.
                var result = mdxService.GetElementsInfoFromMdx(MDXQuery, null, Alias, false).Select(x => x.DisplayName);

                return Task.FromResult(result.ToList());
        }

        protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return Task.FromResult($"{PARSEID}: {MDXQuery}");
        }

        public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return GetItems(pluginServiceProviderHost);
        }

        public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            // Produces MDX|server:alias:query, with the query placed last so ParseImport can keep
            // any colons inside it.
            return Task.FromResult($"{PARSEID}|{ServerName}:{Alias}:{MDXQuery}");
        }

        public override IParameterValueModel Clone()
        {
            return new MDXValueModel(ServerName, MDXQuery, Alias);
        }

        public override ISaveParameterValueModel GetSaveModel()
        {
            return new SaveMDXValueModel
            {
                MDXQuery = MDXQuery,
                ServerName = ServerName,
                Alias = Alias
            };
        }

        public static IParameterValueModel ParseImport(string value)
        {
            // Splitting into at most three parts leaves later colons inside the query:
            // "srv::{[D].[A]:[D].[B]}" gives server "srv", an empty alias and the query
            // "{[D].[A]:[D].[B]}".
            var values = value.Split(':', 3);
            
            // We will have three groups in the string, A Server Name, optional alias and a MDX Query
            if (values.Length < 3)
                return new NoneValueModel();
            
            var serverName = values[0];
            var alias = values[1];
            var mdxQuery = values[2];

            return new MDXValueModel(serverName, mdxQuery, alias);
        }
    }
}

using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel
{
	/// <summary>
	/// Live value of a parameter; subclasses supply the items, descriptions, export string, clone
	/// and save model.
	/// </summary>
	public abstract class BaseParameterValueModel : IParameterValueModel
	{
		public bool IsRepeater { get; set; }

		/// <summary>
		/// Any value other than NoneValueModel counts as having a value, even if it yields no
		/// items.
		/// </summary>
		public bool HasValue => !(this is ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.NoneValueModel);

		public abstract Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost);

		// display description of parameter - i.e. for a list it will return ("; " joined items)
		public async Task<string> GetDescription(IPluginServiceProviderHostRw pluginServiceProviderHost, bool cycleOnJob = false, bool collate = false)
		{
			// Builds the prefix, e.g. collate and cycle both set gives "Collate & Cycle Job: ".
			string prefix = string.Empty;
			if (collate)
			{
				prefix += "Collate";
			}

			if (cycleOnJob)
			{
				prefix += collate ? " & Cycle Job" : "Cycle Job";
			}

			if (collate || cycleOnJob)
			{
				prefix += ": ";
			}

			string val = await GetDescriptionInternal(pluginServiceProviderHost);
			// When the value has no description the trailing ": " is dropped, so the result is
			// "Collate", "Cycle Job" or an empty string.
			return string.IsNullOrEmpty(val) ? prefix.Replace(": ", "") : prefix + val;
		}
		protected abstract Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost);

		// display description of parameter - i.e. for a list it will return a display value per item
		public abstract Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost);
    public abstract Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost);

    /// <summary>
    /// By default the override fully replaces this value; a clone is returned so later edits do not
    /// change the caller's instance.
    /// </summary>
    public virtual Task<IParameterValueModel> OverriddenBy(IPluginServiceProviderHostRw pluginServiceProviderHost, IParameterValueModel overrideValue)
    {
      return Task.FromResult(overrideValue.Clone());
    }

    public abstract IParameterValueModel Clone();
    public abstract ISaveParameterValueModel GetSaveModel();

    /// <summary>
    /// This method returns a "variable value" for use on a "Custom Document" parameter. Sometimes it is desirable to allow integrators to return one value,
    /// however it is desirable to show a "pretty value" to the 
    /// </summary>
    /// <param name="pluginServiceProviderHost"></param>
    /// <returns></returns>
    public virtual Task<string> GetCustomDocumentProperty(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
      return Task.FromResult(string.Empty);
    }

    /// <summary>
    /// it is possible to reference a multiple value parameter from another parameter, however the intention is for this to be used for name lookups
    /// therefore the parameter must contain one value per report.
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    protected async Task<string> ResolveParameterReferencesRegex(IPluginServiceProviderHostRw pluginServiceProviderHost, string input, List<IParameterValue> jobParameters)
    {
      // Tokens look like %param_Name% or %param:Name%; the lazy match stops at the first closing
      // percent sign.
      foreach (Match match in Regex.Matches(input, @"%param[_:](.+?)%"))
      {
        if (match.Length == 0 || match.Groups.Count < 2)
        {
          continue;
        }

        string token = match.Value;
        string paramName = match.Groups[1].Value;

        // Parameter names are matched case-insensitively.
        IParameterValue jobParam = jobParameters.FirstOrDefault(x => x.Name.ToLower() == paramName.ToLower());
        if (jobParam == null)
        {
          // A missing parameter fails the whole resolution rather than leaving the token in place.
          throw new Exception($"The parameter '{paramName}' is used as a variable in another parameter and contains multiple values, however this parameter could not be found.");
        }

        // Display items are used, so the text put in is the readable form rather than the raw
        // item.
        List<string> referencedValue = await jobParam.Value.GetDisplayItems(pluginServiceProviderHost);
        // Exactly one value is required; both zero and several values throw.
        if (referencedValue.Count > 1)
        {
          throw new Exception($"The parameter '{paramName}' is used as a variable in another parameter and contains multiple values. This parameter must return a single value per report if used as a variable in another parameter.");
        }

        if (referencedValue.Count == 0)
        {
          throw new Exception($"The parameter '{paramName}' is used as a variable in another parameter and contains no values. This parameter must return a single value per report if used as a variable in another parameter.");
        }

        // Replace swaps every copy of the token, so a repeated token is handled on the first match
        // and later matches just replace nothing.
        input = input.Replace(token, referencedValue.First());
      }

      return input;
    }

    protected bool ContainsParameterReferencesRegex(string input)
    {
      foreach (Match match in Regex.Matches(input, @"%param[_:](.+?)%"))
      {
        if (match.Length == 0 || match.Groups.Count < 2)
        {
          continue;
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Base models hold no references; subclasses that take free text override this and the check
    /// below.
    /// </summary>
    public virtual Task ResolveParameterReferences(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> jobParameters)
    {
      return Task.CompletedTask;
    }

		public virtual bool ContainsParameterReferences()
		{
			return false;
		}

    /// <summary>
    /// Splits the value into one single-item ListValueModel per item, so each item becomes its own
    /// job run; no items give an empty list.
    /// </summary>
    public virtual async Task<List<IParameterValueModel>> GetCycleJobItems(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> parameters)
    {
      return (await GetItems(pluginServiceProviderHost))
        .Select(x => new ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.ListValueModel(new List<string>() { x }))
        .ToList<IParameterValueModel>();
    }

    public virtual void SetMetadata(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata)
		{
		}
	}
}

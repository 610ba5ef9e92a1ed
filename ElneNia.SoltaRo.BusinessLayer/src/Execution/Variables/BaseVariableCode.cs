/*
 * Base for variable codes. Subclasses supply the name, description, value and processing steps.
 * This class turns the instance into JSON, or into an HTML pill whose data attributes come from
 * its public properties, read by reflection.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables;

public abstract class BaseVariableCode : IVariableCode
{
    public string VariableType => SerializedName;

    public bool IsConfigured => GetIsConfigured();

    public string Description => GetDescription();

    virtual public Stream? GetStream() { return null; }

    public string? ReplacementKey { get; set; }

    public string Serialize()
    {
        // ReplacementKey is cleared during serialization so it stays out of the JSON, then
        // restored; a key that was null comes back as an empty string.
        var replacementKey = ReplacementKey ?? string.Empty;
        ReplacementKey = null;
        var result = JsonConvert.SerializeObject(this);
        ReplacementKey = replacementKey;
        return result;
    }

    public string ToJsonStringForHTML()
    {
        return JsonConvert.SerializeObject(ToHtmlMap());
    }

    public string ToHtmlPill()
    {
        var map = ToHtmlMap();
        var properties = new StringBuilder();
        foreach (var item in map)
        {
            // Keys and values are HTML-encoded, and each pair becomes an attribute such as
            // data-rw_name='value', with spaces on both sides.
            properties.Append($" data-rw_{WebUtility.HtmlEncode(item.Key)}='{WebUtility.HtmlEncode(item.Value)}' ");
        }
        return $"<span class='variable'{properties.ToString()}contenteditable='false' draggable='true'>{WebUtility.HtmlEncode(GetDescription())}</span>";
    }

    /// <summary>
    /// Both callers use the default of false, so read-only properties such as VariableType,
    /// IsConfigured and Description are included too.
    /// </summary>
    private Dictionary<string, string> ToHtmlMap(bool mustHaveSetter = false)
    {
        var result = new Dictionary<string, string>();
        var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            if (mustHaveSetter && !property.CanWrite) continue;
            // SerializedName and ReplacementKey are left out, and the name comparison ignores
            // case.
            if (property.Name.ToLower() == nameof(SerializedName).ToLower()) continue;
            if (property.Name.ToLower() == nameof(ReplacementKey).ToLower()) continue;
            var value = property.GetValue(this);
            // Keys are lowercased and assigned through the indexer, so a later property with the
            // same lowercased name overwrites an earlier one instead of throwing.
            result[property.Name.ToLower()] = value?.ToString() ?? string.Empty;
        }
        return result;
    }

    public abstract string SerializedName { get; }

    public abstract string GetDisplayName();

    public abstract string GetComponentViewType();

    public abstract string GetDescription();

    public abstract bool GetIsConfigured();

    public abstract string GetValue();

    public abstract void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory);

    public abstract void ProcessForContribution(IDataCollectionVariableInfo contextInfo);
}

/*
 * Lowercase-named settings for one page entry: a dimension id, display flags, a map of aggregators
 * with untyped values, and lists of filtered and available modality references.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class Page
	{
		public string id { get; set; }
		public bool singleModality { get; set; }
		public bool disableDynamicPages { get; set; }
		public string adaptivePageDisplayMode { get; set; }
		/// <summary>
		/// Values are untyped objects, so callers must inspect or cast each one.
		/// </summary>
		public Dictionary<string, object> aggregators { get; set; }
		public string kind { get; set; }
		public bool alwaysShowScenarioHeader { get; set; }
		public string dimensionId { get; set; }
		public string customDisplayProperty { get; set; }
		public List<FilteredModalityReference> filteredModalityReferences { get; set; }
		public List<object> availableModalityReferences { get; set; }
		public List<string> listPropertyPath { get; set; }
	}
}

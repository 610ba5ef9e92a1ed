/*
 * Describes one row or column axis entry and works out which identifier a request should use for
 * it.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class RowOrColumn
	{
		public string id { get; set; }
		public string dimensionId { get; set; }
		public List<string> listPropertyPath { get; set; }
		public bool singleModality { get; set; }
		public bool disableDynamicPages { get; set; }
		public string adaptivePageDisplayMode { get; set; }
		public Dictionary<string, object> aggregators { get; set; }
		public string kind { get; set; }
		public bool alwaysShowScenarioHeader { get; set; }
		public List<object> availableModalityReferences { get; set; }

		/// <summary>
		/// Returns the literal "Scenario" only when kind equals "Scenario" exactly, and otherwise
		/// returns dimensionId, which may be null. For example, a kind of "scenario" in lower case
		/// falls through to dimensionId.
		/// </summary>
		public string GetDimensionIdOrScenario()
		{
			if (kind == "Scenario")
				return "Scenario";//REST service expects the dimension id, but instead "Scenario" is required here

			return dimensionId;
		}
	}
}

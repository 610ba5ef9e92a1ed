/*
 * Lowercase-named response shape holding a column list, Datum entries, untyped additional data and
 * an isIncomplete flag.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.FindDisplayData
{
	public class FindDisplayData
	{
		public List<Column> columns { get; set; }
		public List<Datum> data { get; set; }
		public List<object> additionalData { get; set; }
		public bool isIncomplete { get; set; }
		public string displayPropertyTechnicalName { get; set; }
	}
}

/*
 * One value in a Datum, kept as a type label plus a string.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.FindDisplayData
{
	public class Value
	{
		public string type { get; set; }
		public string stringValue { get; set; }
	}
}

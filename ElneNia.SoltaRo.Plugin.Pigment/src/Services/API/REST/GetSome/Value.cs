/*
 * One value entry with an id, type, source id, displayed flag and show-as setting. It is not the
 * same type as the FindDisplayData Value class.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class Value
	{
		public string id { get; set; }
		public string type { get; set; }
		public string sourceId { get; set; }
		public bool displayed { get; set; }
		public ShowValueAsConfiguration showValueAsConfiguration { get; set; }
	}
}

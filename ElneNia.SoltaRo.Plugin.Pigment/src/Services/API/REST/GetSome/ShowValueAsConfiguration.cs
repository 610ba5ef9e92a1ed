/*
 * Holds a single type string for a GetSome Value's showValueAsConfiguration.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class ShowValueAsConfiguration
	{
		public string type { get; set; }
	}
}

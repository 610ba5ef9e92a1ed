/*
 * Has no members, so an instance holds no data from any payload.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class StyleOptions { }
}

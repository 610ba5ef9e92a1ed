/*
 * Holds the validation URL read from the JSON "validationUrl" field.
 */
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	internal class AuthenticationMetadata
	{
		[JsonProperty("validationUrl")]
		public string ValidationUrl { get; set; }
	}
}

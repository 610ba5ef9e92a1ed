/*
 * Receives a token response through Newtonsoft's snake_case field mappings, and counts as usable
 * only when an access token is present.
 */
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	internal class GenerateBearerTokenResult
	{
		[JsonIgnore]
		public bool IsValid => !string.IsNullOrWhiteSpace(AccessToken);

		/// <summary>
		/// Required.AllowNull means the "access_token" key must appear in the JSON but may be null,
		/// and a missing key makes Newtonsoft deserialization throw.
		/// </summary>
		[JsonProperty("access_token", Required = Required.AllowNull)]
		public string AccessToken { get; set; }

		[JsonProperty("token_type", Required = Required.AllowNull)]
		public string TokenType { get; set; }

		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonProperty("refresh_token", Required = Required.AllowNull)]
		public string RefreshToken { get; set; }

		[JsonProperty("id_token", Required = Required.AllowNull)]
		public string IdToken { get; set; }
	}
}

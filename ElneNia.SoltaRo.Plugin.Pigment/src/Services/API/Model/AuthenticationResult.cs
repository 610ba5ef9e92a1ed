using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// Result of a sign-in call. It counts as valid only when a token is present and that token is
	/// valid itself.
	/// </summary>
	internal class AuthenticationResult
	{
		/// <summary>
		/// A null Token makes this false rather than throwing.
		/// </summary>
		[JsonIgnore]
		public bool IsValid => Token?.IsValid ?? false;

		/// <summary>
		/// A hash containing the validation URL
		/// </summary>
		[JsonProperty("meta", Required = Required.AllowNull)]
		public AuthenticationMetadata Metadata { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("statusMessage")]
		public string StatusMessage { get; set; }

		/// <summary>
		/// An API bearer token that can be used for future API requests
		/// </summary>
		[JsonProperty("tokenInfo", Required = Required.AllowNull)]
		public PigmentBearerToken Token { get; set; }
	}
}

using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// Result of sign-in validation.
	/// </summary>
	internal class ValidationResult
	{
		[JsonIgnore]
		public bool IsValid
		{
			get
			{
				// The status match ignores case, so "success" also passes. A null status is
				// invalid, and success without a valid token is still invalid.
				if (Status?.ToUpperInvariant().Equals("SUCCESS") == true)
					return Token?.IsValid ?? false;

				return false;
			}
		}

		/// <summary>
		/// A hash containing the validation URL
		/// </summary>
		[JsonProperty("meta")]
		public AuthenticationMetadata Metadata { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("statusMessage")]
		public string StatusMessage { get; set; }

		/// <summary>
		/// Contains information about the authenticated user
		/// </summary>
		[JsonProperty("userInfo")]
		public PigmentUserInfo UserInfo { get; set; }

		/// <summary>
		/// An API bearer token that can be used for future API requests
		/// </summary>
		[JsonProperty("tokenInfo")]
		public PigmentBearerToken Token { get; set; }
	}
}

using System;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Utils.Converters;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// API token issued at sign-in. The expiry is read from a Unix timestamp.
	/// </summary>
	internal class PigmentBearerToken
	{
		/// <summary>
		/// Indicates whether the token is valid, based on the data returned from the server and whether the token hasn't expired yet.
		/// </summary>
		[JsonIgnore]
		public bool IsValid => !string.IsNullOrWhiteSpace(ID) && Expiration > DateTime.Now;

		/// <summary>
		/// The API token ID
		/// </summary>
		[JsonProperty("tokenId")]
		public string ID { get; set; }

		/// <summary>
		/// The API token value
		/// </summary>
		[JsonProperty("tokenValue")]
		public string Value { get; set; }

		/// <summary>
		/// Timestamp containing the token expiration date/time
		/// </summary>
		[JsonProperty("expiresAt")]
		[JsonConverter(typeof(UnixTimeStampToDateTimeConverter))]
		public DateTime Expiration { get; set; }

		/// <summary>
		/// Token ID of a refresh token to generate a new API bearer token
		/// </summary>
		[JsonProperty("refreshTokenId")]
		public string RefreshToken { get; set; }
	}
}

using Newtonsoft.Json;

using ElneNia.SoltaRo.Plugin.Common.Utils.Converters;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// Identifies the signed-in user and that user's customer.
	/// </summary>
	internal class PigmentUserInfo
	{
		/// <summary>
		/// A 36 characters GUID type string for this user.
		/// </summary>
		[JsonProperty("userGuid")]
		public string UserToken { get; set; }

		/// <summary>
		/// A string identifying the user.
		/// </summary>
		[JsonProperty("userId")]
		public string UserId { get; set; }

		/// <summary>
		/// A 36 characters GUID type string for this customer
		/// </summary>
		[JsonProperty("customerGuid")]
		public string CustomerToken { get; set; }
	}
}

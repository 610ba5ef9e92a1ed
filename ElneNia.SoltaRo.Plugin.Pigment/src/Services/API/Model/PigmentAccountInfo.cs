using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// Represents a Pigment account.
	/// </summary>
	public class PigmentAccountInfo
	{
		/// <summary>
		/// The workspace fields below are filled from the nested organization data, not read
		/// directly from the account JSON.
		/// </summary>
		public string Id { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }

		/* in the API response, these properties are wrapped inside of "Organization" in the API response */
		public string WorkspaceId { get; set; }
		public string WorkspaceName { get; set; }
		public string WorkspaceLocationId { get; set; }

		public string Status { get; set; }
		public string Type { get; set; }
		public string CompanyId { get; set; }

		/// <summary>
		/// Culture code of this account.
		/// </summary>
		public string Culture { get; set; }

		/// <summary>
		/// Privileges granted to this account.
		/// </summary>
		public Privileges Privileges { get; set; } = new Privileges();

		/// <summary>
		/// Starts as an empty list, so reading it never meets null unless the JSON sets it to null.
		/// </summary>
		public List<Organization> Organizations { get; set; } = new List<Organization>();
	}
}

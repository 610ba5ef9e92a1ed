/*
 * Holds one boolean flag per account privilege. PigmentAccountInfo creates a fresh instance by
 * default, so every flag starts false until it is set.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	/// <summary>
	/// Represents privileges for a Pigment account.
	/// </summary>
	public class Privileges
	{
		public bool BackOfficeAccess { get; set; }
		public bool ImpersonateSupport { get; set; }
		public bool MultiOrganization { get; set; }
		public bool AccountsManagement { get; set; }
		public bool OrganizationsDelete { get; set; }
		public bool ComponentsLibraryManagement { get; set; }
		public bool OrganizationsManagement { get; set; }
		public bool Developer { get; set; }
		public bool AuthenticationManagement { get; set; }
	}
}

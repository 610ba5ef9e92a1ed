/*
 * Plain settable record of one workspace entry, as held in PigmentAccountInfo.Organizations, with
 * no serializer attributes.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class Organization
	{
		public string WorkspaceId { get; set; }
		public string OrganizationShortName { get; set; }
		public string WorkspaceName { get; set; }
		public string WorkspaceLocationId { get; set; }
		public string OrganizationType { get; set; }
		public string UserRowId { get; set; }
	}
}

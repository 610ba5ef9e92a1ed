/*
 * Describes one view of an application, with a pair of underlying type and id references plus
 * visibility and ownership fields, all settable.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplicationView
	{
		public string Id { get; set; }
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public string FriendlyName { get; set; }
		public string Description { get; set; }
		public string UnderlyingType { get; set; }
		public string UnderlyingId { get; set; }
		public bool IsDefaultView { get; set; }
		public string Purpose { get; set; }
		public string CreatedBy { get; set; }
		public bool IsPublic { get; set; }
	}
}

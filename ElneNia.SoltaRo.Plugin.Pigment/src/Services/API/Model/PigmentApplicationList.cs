/*
 * Describes one list block inside an application and ties it to its organization, application and
 * dataset. It names, by technical name, the properties used for display, ranking and default. All
 * members are settable and carry no attributes.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplicationList
	{
		public string Id { get; set; }
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public string AncestorId { get; set; }
		public string DatasetId { get; set; }
		public string FriendlyName { get; set; }
		public string CanonicalName { get; set; }
		public string TechnicalName { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Null when the payload omits it, since no default list is assigned.
		/// </summary>
		public List<PigmentApplicationListProperty> Properties { get; set; }
		/// <summary>
		/// IsDimension and IsCalendarDimension read as false when missing.
		/// </summary>
		public bool IsDimension { get; set; }
		public string DisplayPropertyTechnicalName { get; set; }
		public string DefaultRankingPropertyTechnicalName { get; set; }
		public string DefaultPropertyTechnicalName { get; set; }
		public bool IsCalendarDimension { get; set; }
		public string SharingStatus { get; set; }
		public bool PropertiesPublicByDefault { get; set; }
		public string DefaultView { get; set; }
		public bool IsSecurityBlock { get; set; }
		public bool ManualSave { get; set; }
		public bool AiVisible { get; set; }
		public string FolderId { get; set; }
		public string TimeDimensionType { get; set; }
	}
}

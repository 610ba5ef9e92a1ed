/*
 * Describes one metric block of an application: its identifiers, its folder, the dimensions it
 * spans, its visibility and its input flags. All of these are plain settable values with no
 * attributes.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplicationMetric
	{
		public string Id { get; set; }
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public string AncestorId { get; set; }
		public string TechnicalName { get; set; }
		public string CanonicalName { get; set; }
		public string FriendlyName { get; set; }

		public string Description { get; set; }
		public string FolderId { get; set; }
		/// <summary>
		/// Dimension references are kept as strings, and the list is null when the payload has no
		/// such field, since none is preassigned.
		/// </summary>
		public List<string> Dimensions { get; set; }
		public string Type { get; set; }
		public string DefaultView { get; set; }
		public string Visibility { get; set; }
		public bool ReadableByEveryone { get; set; }
		public bool IsSecurityBlock { get; set; }
		public bool InputOnAllScenarios { get; set; }
		public bool ManualSave { get; set; }
		public bool AiVisible { get; set; }
	}
}

/*
 * Describes one table block of an application: its identifiers, audit timestamps, folder, the
 * metrics it groups and its display flags, all as settable properties.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplicationTable
	{
		public string Id { get; set; }
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public string AncestorId { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime LastUpdatedAt { get; set; }
		public string CreatedBy { get; set; }
		public string LastUpdatedBy { get; set; }
		public string TechnicalName { get; set; }
		public string CanonicalName { get; set; }
		public string FriendlyName { get; set; }

		public string Description { get; set; }
		public string FolderId { get; set; }
		/// <summary>
		/// Metric references are kept as strings, and the list is null when missing, since none is
		/// preassigned.
		/// </summary>
		public List<string> Metrics { get; set; }
		public string DefaultView { get; set; }
		/// <summary>
		/// Elements are untyped objects, so their runtime shape depends on the deserializer in use.
		/// </summary>
		public List<object> AllConsolidations { get; set; }
		public bool IsSecurityBlock { get; set; }
		public bool ManualSave { get; set; }
		public bool AiVisible { get; set; }
	}
}

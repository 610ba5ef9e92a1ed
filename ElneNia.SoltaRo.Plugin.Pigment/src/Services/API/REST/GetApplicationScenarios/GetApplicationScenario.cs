/*
 * Holds one scenario's data with the same members as PigmentApplicationScenario. It is declared
 * separately, so a field added to one is not mirrored in the other.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetApplicationScenarios
{
	public class GetApplicationScenario
	{
		public string Id { get; set; }
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public string ParentId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Unset timestamps remain DateTime.MinValue because these properties are not nullable.
		/// </summary>
		public DateTime CreatedAt { get; set; }
		public DateTime LastUpdatedAt { get; set; }
		public string CreatedBy { get; set; }
		public string LastUpdatedBy { get; set; }
		public bool IsDefault { get; set; }
		public string ScenarioGroupId { get; set; }
		public bool IsTopLocal { get; set; }
		public string DisplayColorOverride { get; set; }
		public bool PreventUserInput { get; set; }
		public string ScenarioSourceId { get; set; }
		public string ScenarioSourceName { get; set; }
	}
}

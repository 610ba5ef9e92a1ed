/*
 * Describes one application, with its ownership, permission, scenario and snapshot settings, as a
 * mutable object that a serializer fills. Only the scenario map carries a custom converter, and
 * the other properties take whatever naming the caller's serializer settings apply.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Utils.Converters;

using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplication
	{
		public string OrganizationId { get; set; }
		public string Id { get; set; }
		public string AncestorId { get; set; }
		public string FriendlyName { get; set; }
		public string CanonicalName { get; set; }
		public string Description { get; set; }
		public string OwnerId { get; set; }
		public string CreatedBy { get; set; }
		/// <summary>
		/// CreatedAt is a non-nullable DateTime, so a missing value leaves DateTime.MinValue.
		/// </summary>
		public DateTime CreatedAt { get; set; }
		public List<string> UserPermissionMetrics { get; set; }
		public bool UserPermissionValid { get; set; }
		public string UserRoleMetricId { get; set; }
		public string RoleDimensionId { get; set; }
		public string Status { get; set; }
		public string Type { get; set; }
		public List<string> ApplicationLibraries { get; set; }
		public List<string> Snapshots { get; set; }
		public string DefaultScenarioId { get; set; }

		/// <summary>
		/// DictionaryConverter from the common utils reads this map, and its values are typed as
		/// object, so callers must cast each entry.
		/// </summary>
		[JsonConverter(typeof(DictionaryConverter))]
		public Dictionary<string, object> ScenarioGroupToTopLocalScenarioMap { get; set; }
		public bool AllowResetAccessRightsSharedBlockDependencies { get; set; }
		public bool DisableAccessRightsInheritanceForBlocksInApp { get; set; }
		public string UserRoleMetricManagementMode { get; set; }
		public string StructureLockStatus { get; set; }
		public string SnapshotOf { get; set; }
		/// <summary>
		/// Because it is nullable, a missing count stays null rather than zero.
		/// </summary>
		public int? NumberOfScenariosInSnapshot { get; set; }
		public string DependencyOfSnapshot { get; set; }
	}
}

/*
 * Holds the burst set metadata for one job as a serializable type, identified by its class name.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
public class JobBurstStaticMetadata : ISerializableType
{
	/// <summary>
	/// Metadata for all burst sets created in a job.
	/// </summary>
	public List<SaveBurstSetModel> BurstSets { get; set; } = new();

	public string SerializedName => nameof(JobBurstStaticMetadata);

	public List<SaveBurstSetModel> GetBurstSets()
	{
		// Copies the list, so adding or removing items in the result leaves BurstSets unchanged.
		return BurstSets.ToList();
	}
}

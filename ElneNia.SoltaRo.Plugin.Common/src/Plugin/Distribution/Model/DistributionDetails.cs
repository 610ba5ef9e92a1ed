using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

/// <summary>
/// What one distributor did or would do for a job run (target folder, recipients, message ...),
/// kept with the job history and shown in previews. ImageStreams hold inline images of a message
/// and are not serialized; Dispose closes them.
/// </summary>
public class DistributionDetails : IDisposable
{
	public DistributionDetails()
	{
	}

	public DistributionDetails(string distributorId)
	{
		DistributorId = distributorId;
	}

	public string DistributorId { get; set; }

	public Dictionary<string, string> DistributorFields { get; set; } = new();

	[JsonIgnore]
	public Dictionary<string, Stream> ImageStreams { get; set; }

	/// <summary>
	/// Copies the fields so a preview can change them; the image streams are shared.
	/// </summary>
	public DistributionDetails Clone()
	{
		return new DistributionDetails(DistributorId)
		{
			DistributorFields = new Dictionary<string, string>(DistributorFields ?? new()),
			ImageStreams = ImageStreams
		};
	}

	public void Dispose()
	{
		ImageStreams?.Values.ToList().ForEach(x => x?.Dispose());
		ImageStreams = null;
	}
}

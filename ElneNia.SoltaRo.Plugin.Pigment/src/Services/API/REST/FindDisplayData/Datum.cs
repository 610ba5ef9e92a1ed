/*
 * One entry of FindDisplayData.data: a modality id with its values.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.FindDisplayData
{
	public class Datum
	{
		public string modalityId { get; set; }
		public List<Value> values { get; set; }
	}
}

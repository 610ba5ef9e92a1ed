/*
 * Holds an adaptive parameter value as flat properties and converts it to and from the nested JSON
 * shape of AdaptiveParameterModel. The two-argument constructor parses a stored JSON string and
 * flattens it, and GetValue rebuilds the nested model from the current properties and serializes
 * it again.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.SaveModel
{
	public class SaveAIValueModel : ISaveParameterValueModel
	{
		public string SerializedName => "SaveAIValueModel";

		public string DimensionName { get; set; }

		public BurstTypeEnum BurstType { get; set; }
		public DisplayTypeEnum  DisplayType { get; set; }
		public  List<int>? ManualSelection { get; set;}
		
		public string? AttributeDimension { get; set; }
		public long AttributeElement { get; set; }


		public SaveAIValueModel()
		{
		}
			
		public SaveAIValueModel(string dimensionName, string value)
		{
			// Blank or unparseable input does not throw here; it yields a model with None burst
			// and display types and empty options.
			var adaptiveParameterModel = GetAdaptiveParameterModel(value);
			this.DimensionName = dimensionName;
			this.BurstType = adaptiveParameterModel.BurstType;
			this.DisplayType = adaptiveParameterModel.DisplayType;
			// Missing nested options fall back to an empty selection, an empty attribute dimension
			// and element -1.
			this.ManualSelection = adaptiveParameterModel.ManualOptions?.ManualSelection ?? new List<int>();
			this.AttributeDimension = adaptiveParameterModel.AttributeOptions?.AttributeDimension ?? string.Empty;
			this.AttributeElement = adaptiveParameterModel.AttributeOptions?.AttributeElement ?? -1;
		}

		private AdaptiveParameterModel GetAdaptiveParameterModel(string value)
		{
			try
			{
				if (!string.IsNullOrEmpty(value))
				{
					return JsonConvert.DeserializeObject<AdaptiveParameterModel>(value)!;
				}
			}
			catch (Exception)
			{
				// ignored
			}

			// Reached both for null or empty input and after any deserialization exception.
			return new AdaptiveParameterModel()
			{
				BurstType = BurstTypeEnum.None,
				DisplayType = DisplayTypeEnum.None,
				AttributeOptions = new AttributeOptions(),
				ManualOptions = new ManualOptions()
				{
					ManualSelection = new List<int>()
				}
			};
		}

		/// <summary>
		/// Both option blocks are always built, so a value read with defaults is written back with
		/// an empty selection list, an empty-string dimension and element -1.
		/// </summary>
		public string GetValue()
		{
			return JsonConvert.SerializeObject(new AdaptiveParameterModel()
			{
				BurstType = this.BurstType,
				DisplayType = this.DisplayType,
				AttributeOptions = new AttributeOptions()
				{
					AttributeDimension = this.AttributeDimension,
					AttributeElement = this.AttributeElement

				},
				ManualOptions = new ManualOptions()
				{
					ManualSelection = this.ManualSelection
				}
			});

		}
	}
}

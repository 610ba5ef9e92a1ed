/*
 * The persisted form of a Pigment parameter value: just Sample plus a fixed SerializedName.
 * PigmentValueModel.GetSaveModel creates it, and PigmentFactoryProvider.CreateParameterInstance
 * turns it back into a live model.
 */
#region

using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.SaveModel;

public class SavePigmentValueModel : ISaveParameterValueModel
{
	public string SerializedName => "SavePigmentValueModel";
	public string Sample { get; set; }

	public SavePigmentValueModel()
	{
		// EMPTY
	}

	public SavePigmentValueModel(string sample)
	{
		Sample = sample;
	}

	public string GetValue()
	{
		throw new NotImplementedException();
	}
}

/*
 * A burst set: named parameter values tied to one ContactId. It is serialized under the class
 * name.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveBurstSetModel : ISerializableType
{
    public string SerializedName => nameof(SaveBurstSetModel);

    public List<SaveBurstParameterModel> BurstParameters { get; set; } = [];

    public string ContactId { get; set; }

    /// <summary>
    /// Get-or-create lookup. Returns the first parameter whose Name matches exactly, with a
    /// case-sensitive comparison. Otherwise it appends a new parameter valued with
    /// SaveNoneValueModel and returns that one. For example, looking up "Region" on an empty set
    /// leaves the set with one entry. Edits to the returned object change the set in place.
    /// </summary>
    public SaveBurstParameterModel GetParameter(string parameterName)
    {
        var parameter = BurstParameters.FirstOrDefault(x => x.Name == parameterName);
        if (parameter == null)
        {
            parameter = new SaveBurstParameterModel()
            {
                Name = parameterName,
                Value = new SaveNoneValueModel()
            };
            BurstParameters.Add(parameter);
        }

        return parameter;
    }
}

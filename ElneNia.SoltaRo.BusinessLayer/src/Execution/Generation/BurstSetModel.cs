/*
 * Holds one burst entry's contact and parameter values and returns them aligned to a list of
 * parameter names. GetParameters gives one parameter per name, in that list's order. It reuses the
 * first stored parameter whose Name matches; otherwise it creates one from the name alone and adds
 * it to the stored list, so later calls return the same object.
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation;

public class BurstSetModel
{
    private readonly List<string> _burstParameterNames;
    private readonly List<BurstParameterModel> _parameters;
    
    public int EntryIndex { get; set; }
    public string ContactId { get; set; }

    public BurstSetModel(SaveBurstSetModel model, List<string> burstParameterNames, int index)
    {
        _burstParameterNames = burstParameterNames;
        EntryIndex = index;
        ContactId = model.ContactId;

        _parameters = model.BurstParameters.Select(x => new BurstParameterModel(x)).ToList();
    }

    /// <summary>
    /// With no names supplied, GetParameters returns an empty list.
    /// </summary>
    public BurstSetModel()
    {
        ContactId = string.Empty;
        _parameters = new List<BurstParameterModel>();
        _burstParameterNames = new List<string>();
    }

    public List<BurstParameterModel> GetParameters()
    {
        var retVal= _burstParameterNames.Select(GetParameter);

        return retVal.ToList();
    }

    private BurstParameterModel GetParameter(string parameterName)
    {
        var parameter = _parameters.FirstOrDefault(x => x.Name == parameterName);
        if (parameter == null)
        {
            parameter = new BurstParameterModel(parameterName);
            _parameters.Add(parameter);
        }

        return parameter;
    }

}

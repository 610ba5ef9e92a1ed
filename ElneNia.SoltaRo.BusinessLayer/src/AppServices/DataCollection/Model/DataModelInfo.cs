/*
 * Collects each data model's field list as forms declare it and flags forms that disagree, keeping
 * the mismatching form names per model and readable messages for the whole set.
 */
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

public class DataModelInfo
{
    private readonly Dictionary<string, List<string>> _dataModelFieldsMap = new();
    public List<string> InputFormFieldErrors { get; } = new();
    private readonly Dictionary<string, List<string>> _dataModelErrors = new();
    /// <summary>
    /// Depends only on the messages list, so a mismatch in any one model makes the whole info
    /// invalid.
    /// </summary>
    public bool IsValid => InputFormFieldErrors.Count == 0;

    public List<string> GetDataModelNames()
    {
        return _dataModelFieldsMap.Keys.ToList();
    }

    /// <summary>
    /// Throws if any form disagreed on this model, or if the model was never added.
    /// </summary>
    public List<string> GetDataModelFields(string dataModelName)
    {
        var errorForms = _dataModelErrors.GetValueOrDefault(dataModelName);
        if (errorForms is { Count: > 0 }) throw new Exception($"Data model '{dataModelName}' is not consistent across forms: {errorForms.ToDelimitedList(", ")}");
        return _dataModelFieldsMap.GetValueOrDefault(dataModelName) ?? throw new Exception($"Missing data model '{dataModelName}'");
    }

    /// <summary>
    /// The first form to register a model sets its fields; later forms are compared as joined text,
    /// so order counts: [A, B] against [B, A] records the form as an error, while a matching list
    /// adds nothing.
    /// </summary>
    public void AddDataModel(string formName, string dataModelName, List<string> fields)
    {
        var existingFields = _dataModelFieldsMap.GetValueOrDefault(dataModelName);
        if (existingFields == null)
        {
            _dataModelFieldsMap[dataModelName] = fields;
        }
        else if (existingFields.ToDelimitedList("|") != fields.ToDelimitedList("|"))
        {
            if (!_dataModelErrors.ContainsKey(dataModelName)) _dataModelErrors[dataModelName] = new List<string>();
            _dataModelErrors[dataModelName].Add(formName);
            InputFormFieldErrors.Add($"Form '{formName}' contains invalid fields for data model '{dataModelName}'. Expected '{existingFields.ToDelimitedList(", ")}' but found '{fields.ToDelimitedList(", ")}'");
        }
    }
}

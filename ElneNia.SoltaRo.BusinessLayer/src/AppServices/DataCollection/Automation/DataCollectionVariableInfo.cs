/*
 * Carries the data an automation step works with through IDataCollectionVariableInfo: a contact,
 * input forms, the application URL, the collection project, global variables and the form status
 * change type given as WorkflowEvent.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;

public class DataCollectionVariableInfo : IDataCollectionVariableInfo
{
    public SaveContactModel ContactModel { get; set; }
    public List<InputForm> InputForms { get; set; }
    public string AppUrl { get; set; }
    public DataCollectionProjectModelRw CollectionProject { get; set; }
    /// <summary>
    /// Starts as an empty list, so items can be added without a null check; the other reference
    /// properties stay null until set.
    /// </summary>
    public List<GlobalVariableItem> GlobalVariables { get; set; } = new();
    public FormStatusChangeTypeEnum WorkflowEvent { get; set; }
}

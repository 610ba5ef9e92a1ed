/*
 * Groups what is held for one running project: the Project, its data-collection project model, an
 * ITriggerStorageService and an IServiceProvider, as plain settable properties with no logic.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;

public class RunningProjectModel
{
    public Project Project { get; set; }
    public DataCollectionProjectModelRw DataCollectionProject { get; set; }
    public ITriggerStorageService TriggerStorageService { get; set; }
    public IServiceProvider ServiceProvider { get; set; }
}

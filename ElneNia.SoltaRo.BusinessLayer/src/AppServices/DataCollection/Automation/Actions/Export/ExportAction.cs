/*
 * Runs the export step of a data-collection automation. It reads a named data model's rows for the
 * triggering project and hands them to a plugin export provider chosen by ExportType. The action
 * converts to and from ExportActionSaveModel through its constructor and ToSaveModel. Failures
 * inside the export are not rethrown; they are written to the project's activity record as an
 * Error entry, and the same result object is returned either way.
 */
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export
{
    public class ExportAction: IDataCollectionAction
    {
        /// <summary>
        /// Holds settings for possibly several export types; ExecuteAction picks out the bag that
        /// matches ExportType.
        /// </summary>
        public PropertyStorage ExportMetadata { get; set; } = new PropertyStorage();
        public string DataModelName { get; set; }
        public string ExportType { get; set; }
        public bool IncludeUnapprovedData { get; set; }

        public string ActionTypeId
        {
            get
            {
                return ExportActionSaveModel.StaticActionTypeId;
            }
        }

        public ExportAction(ExportActionSaveModel saveModel)
        {
            ExportMetadata = new PropertyStorage(saveModel.ExportMetadata);
            DataModelName = saveModel.DataModelName;
            ExportType = saveModel.ExportType;
            IncludeUnapprovedData = saveModel.IncludeUnapprovedData;
        }

        /// <summary>
        /// Leaves DataModelName and ExportType null and the metadata empty until they are set.
        /// </summary>
        public ExportAction()
        {
        }

        public IActionSaveModel ToSaveModel()
        {
            return new ExportActionSaveModel() { ExportMetadata = this.ExportMetadata.GetSaveModel(), DataModelName = DataModelName, ExportType = ExportType, IncludeUnapprovedData = IncludeUnapprovedData};
        }

        public async Task<ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model.IActionResultInfo> ExecuteAction(ITriggerContextInfo contextInfo, IServiceProvider serviceProvider, Microsoft.Extensions.Logging.ILogger logger)
        {
            // Both lookups sit outside the try, so a missing registration throws from
            // GetRequiredService instead of being recorded as an activity.
            var pluginServiceProvider = serviceProvider.GetRequiredService<IUserScopedPluginServiceProviderHostRw>();
            var dataCollectionService = serviceProvider.GetRequiredService<IDataCollectionService>();

            try
            {
                var dataTable = dataCollectionService.GetDataModelData(contextInfo.ProjectId, DataModelName, IncludeUnapprovedData);

                var exportProvider = pluginServiceProvider.CreateExportProvider(ExportType);
                var propertyStorageBag = ExportMetadata.GetStorageBag(ExportType);

                exportProvider.Export(propertyStorageBag, dataTable);
            }
            catch (Exception e)
            {
                // Category "Export" and Status Error mark the entry; the exception details are
                // attached as a JSON payload named "Error Details".
                var activityModel = new ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity.DataCollectionActivityModel("Export", "Export errors were encountered.") { Status = Activity.DataCollectionActivityModelStatusEnum.Error };
                activityModel.AddObject("Error Details", Utility.MakeErrorDetails(e));

                dataCollectionService.RecordTask(contextInfo.ProjectId, activityModel);
            }

            // Returned on success and after a recorded failure alike; only the activity record
            // shows which happened.
            return new ExportActionResultInfo();
        }
    }
}

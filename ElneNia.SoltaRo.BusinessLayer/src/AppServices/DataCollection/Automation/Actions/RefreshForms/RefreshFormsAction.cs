/*
 * Defines an automation action that has no settings of its own. When it runs, it asks the job info
 * factory for a contribution job for the triggering project and puts that job on the pending job
 * queue. Both services are resolved from the supplied service provider on every run. The save
 * model and result it produces carry nothing beyond the action type id.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.RefreshForms
{
    public class RefreshFormsAction : IDataCollectionAction
    {
        /// <summary>
        /// The save model has no fields, so the constructor has nothing to read from it.
        /// </summary>
        public RefreshFormsAction(RefreshFormsActionSaveModel saveModel)
        {
        }

        public string ActionTypeId => RefreshFormsActionSaveModel.StaticActionTypeId;

        public IActionSaveModel ToSaveModel()
        {
            return new RefreshFormsActionSaveModel()
            {

            };
        }

        public async Task<IActionResultInfo> ExecuteAction(ITriggerContextInfo contextInfo, IServiceProvider serviceProvider, ILogger logger)
        {
            // GetRequiredService throws if either service is not registered, so a missing
            // registration makes the run fail rather than continue with null.
            var pendingJobQueue = serviceProvider.GetRequiredService<IPendingJobQueue>();
            var jobInfoFactory = serviceProvider.GetRequiredService<IJobInfoFactory>();
            // The job is built for the project in the trigger context, so the refresh targets
            // whichever project fired the trigger.
            var jobInfo = await jobInfoFactory.CreateContributionJobInfo(contextInfo.ProjectId);
            pendingJobQueue.EnqueueJobInfo(jobInfo);

            return new RefreshFormsActionResultInfo
            {

            };
        }
    }
}

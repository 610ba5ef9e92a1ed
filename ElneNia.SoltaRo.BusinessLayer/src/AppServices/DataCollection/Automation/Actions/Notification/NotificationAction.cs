/*
 * Sends notifications for a data collection project when an automation fires, and records the
 * outcome in the project's activity log. ExecuteAction loads the project, asks
 * GetNotificationDistributionTasks for recipient tasks, and builds a per-recipient token replacer
 * with CreateTokenReplacer. It then sends through every configured destination type and logs a
 * summary. Each task pairs one contact with the input forms that concern them; the task's success
 * flag and error text gather failures across destinations. The same DistributorMetadata instance
 * is shared by all recipients and destinations, and its EmailTo entry is overwritten before each
 * distributor is created.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;
using System.Text;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification
{
    public class NotificationAction : IDataCollectionAction
    {
        /// <summary>
        /// Destination type keys, each naming a distributor to create and the storage bag in
        /// DistributorMetadata that configures it.
        /// </summary>
        public List<string> DestinationTypes { get; set; } = new();
        /// <summary>
        /// Per-destination settings bags; their values are also scanned for variables when the
        /// token replacer is built.
        /// </summary>
        public PropertyStorage DistributorMetadata { get; set; } = new(null);
        /// <summary>
        /// Audience selectors; several may be combined, and each adds its own tasks to the
        /// recipient list.
        /// </summary>
        public List<MessageFilterTypeEnum> RecipientFilters { get; set; } = new();
        /// <summary>
        /// Input form Ids used by the two "selected forms" filters.
        /// </summary>
        public List<string> SelectedInputForms { get; set; } = new();

        public string ActionTypeId => NotificationActionSaveModel.StaticActionTypeId;

        /// <summary>
        /// Copies every list with ToList, so later edits to the action do not change the save
        /// model's lists; a null SelectedInputForms becomes an empty list.
        /// </summary>
        public NotificationAction(NotificationActionSaveModel saveModel)
        {
            DestinationTypes = saveModel.DestinationTypes.ToList();
            DistributorMetadata = new PropertyStorage(saveModel.DistributorMetadata);
            RecipientFilters = saveModel.RecipientFilters.ToList();
            SelectedInputForms = saveModel.SelectedInputForms?.ToList() ?? new();
        }

        /// <summary>
        /// Leaves every property at its initializer default: empty lists and an empty
        /// PropertyStorage.
        /// </summary>
        public NotificationAction()
        {
        }

        /// <summary>
        /// Builds a save model from copies of the current lists, mirroring the save-model
        /// constructor.
        /// </summary>
        public IActionSaveModel ToSaveModel()
        {
            return new NotificationActionSaveModel()
            {
                DestinationTypes = DestinationTypes.ToList(),
                DistributorMetadata = DistributorMetadata.GetSaveModel(),
                RecipientFilters = RecipientFilters.ToList(),
                SelectedInputForms = SelectedInputForms.ToList()
            };
        }

        /// <summary>
        /// Failures for a single destination are caught and kept on that recipient's task, so other
        /// recipients and destinations still run. Any other exception ends the run, and a single
        /// "program error" activity is recorded instead of the summary.
        /// </summary>
        public async Task<IActionResultInfo> ExecuteAction(ITriggerContextInfo contextInfo, IServiceProvider serviceProvider, ILogger logger)
        {
            var pluginServiceProviderHost = serviceProvider.GetRequiredService<IUserScopedPluginServiceProviderHostRw>();
            var userTransientStorageProvider = serviceProvider.GetRequiredService<IUserTransientStorageProvider>();
            var variableService = serviceProvider.GetRequiredService<IVariableService>();
            var contactRepositoryService = serviceProvider.GetRequiredService<IContactRepositoryService>();
            var dataCollectionRepositoryService = serviceProvider.GetRequiredService<IDataCollectionRepositoryService>();
            var globalVariableService = serviceProvider.GetRequiredService<IGlobalVariableRepositoryService>();
            var settingsService = serviceProvider.GetRequiredService<ElneNia.SoltaRo.Plugin.Common.Application.Settings.ISettingsRepositoryService>();
            var databaseService = serviceProvider.GetRequiredService<IDataCollectionDatabaseServiceRw>();
            var dataCollectionService = serviceProvider.GetRequiredService<IDataCollectionService>();
            var result = new NotificationActionResultInfo();

            try
            {
                var tempFileService = new TempFileService(userTransientStorageProvider);
                using var streamFactory = new StreamFactory();

                // The as cast yields null when the job is not a DataCollectionProjectModelRw; the
                // null is passed on, and the during-period filters then treat the period as
                // closed.
                var collectionProject = databaseService.GetJob(contextInfo.ProjectId) as DataCollectionProjectModelRw;
                var distributionTasks = GetNotificationDistributionTasks(contextInfo, dataCollectionRepositoryService, contactRepositoryService, collectionProject);

                foreach (var distributionTask in distributionTasks)
                {
                    // Built per task because the contact and the forms differ per recipient;
                    // global variables and settings are fetched again on every pass.
                    var variableInfo = new DataCollectionVariableInfo
                    {
                        ContactModel = distributionTask.ContactModel,
                        GlobalVariables = globalVariableService.GetGlobalVariables().ToList(),
                        InputForms = distributionTask.InputForms,
                        AppUrl = settingsService.GetSettings().CreateUrl(null),
                        CollectionProject = collectionProject,
                        WorkflowEvent = (contextInfo as FormStatusTriggerContextInfo)?.StatusChangeType ?? default
                    };

                    var replacer = CreateTokenReplacer(variableInfo, logger, variableService);
                    // Assumed successful until a missing contact or a failing destination clears
                    // the flag.
                    distributionTask.IsSuccess = true;

                    // A null contact comes from a null ContactId or an Id that is not in the
                    // contact map; the task fails without trying any destination.
                    if (distributionTask.ContactModel == null)
                    {
                        distributionTask.IsSuccess = false;
                        distributionTask.Exception += "Contact information is not available";
                        continue;
                    }

                    // Destinations are tried in order, and each failure appends its details to the
                    // task's error text. With two destinations where only the second throws, the
                    // first is still sent and the task is marked failed.
                    foreach (var destinationType in DestinationTypes)
                    {
                        try
                        {
                            // Points this destination's bag at the current recipient before the
                            // distributor reads the metadata; the previous recipient's address is
                            // overwritten.
                            DistributorMetadata.GetStorageBag(destinationType).SetProperty("EmailTo", distributionTask.ContactModel.DataCollectionContact.Email);
                            var distributor = pluginServiceProviderHost.CreateDistributor(destinationType, DistributorMetadata);
                            distributor.ExecuteTokenizer(replacer);
                            // Runs with CancellationToken.None, so a distribution cannot be
                            // cancelled from here.
                            await distributor.Distribute(streamFactory, tempFileService, null, new(), logger, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            distributionTask.IsSuccess = false;
                            distributionTask.Exception += Utility.MakeErrorDetails(ex);
                        }
                    }
                }

                // A contact can hold several tasks, for example as both approver and submitter, so
                // these counts are of tasks, not of distinct people.
                var successCount = distributionTasks.Count(x => x.IsSuccess);
                var errorCount = distributionTasks.Count(x => !x.IsSuccess);
                // All returns true for an empty list, so a run with no recipients is recorded as
                // Success with "0 recipients".
                var hasNoErrors = distributionTasks.All(x => x.IsSuccess);
                var summaryMessage = $"Notifications sent to {successCount} recipients. {errorCount} recipients failed.";
                var detailedLog = new StringBuilder();

                foreach (var task in distributionTasks)
                {
                    // Form names are joined with ", " for the per-recipient log line.
                    var inputFormList = task.InputForms.Select(x => x.FormNameWithoutExtension).ToDelimitedList(", ");
                    
                    if (task.IsSuccess)
                    {
                        detailedLog.AppendLine($"Notification sent to {task.ContactModel?.Name} ({task.ContactModel?.DataCollectionContact.Email}) for forms '{inputFormList}'");
                    }
                    else
                    {
                        detailedLog.AppendLine($"Notification failed to send to {task.ContactModel?.Name} ({task.ContactModel?.DataCollectionContact.Email}) for forms '{inputFormList}'");
                    }
                }

                var activityModel = new DataCollectionActivityModel("Notifications", summaryMessage)
                {
                    Status = hasNoErrors ? DataCollectionActivityModelStatusEnum.Success : DataCollectionActivityModelStatusEnum.Error,
                    DataObjects =
                    {
                        Log = detailedLog.ToString()
                    }
                };

                // One entry per failed task holding its accumulated error text; the list is empty
                // when everything succeeded.
                activityModel.AddObject("Error Details", distributionTasks.Where(x => !x.IsSuccess).Select(x => x.Exception).ToList());

                dataCollectionService.RecordTask(contextInfo.ProjectId, activityModel);
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-destination try, such as loading the
                // project, building tasks, creating the replacer or recording the summary.
                var errorMessage = $"Notifications failed to send due to a program error.";
                var activityModel = new DataCollectionActivityModel("Notifications", errorMessage)
                {
                    Status = DataCollectionActivityModelStatusEnum.Error
                };

                activityModel.AddObject("Error Details", Utility.MakeErrorDetails(ex));

                dataCollectionService.RecordTask(contextInfo.ProjectId, activityModel);
            }

            // Outcomes are recorded through RecordTask; this method does not fill in the returned
            // result object.
            return result;
        }

        /// <summary>
        /// Builds recipient tasks from each selected filter and appends them without merging, so
        /// one contact may get several notifications. GetInputForms is called at most once, because
        /// later filters reuse the list through ??=. Tasks left with no forms are dropped, and
        /// contact models are attached at the end.
        /// </summary>
        private List<NotificationDistributionTask> GetNotificationDistributionTasks(ITriggerContextInfo contextInfo, IDataCollectionRepositoryService dataCollectionRepositoryService, IContactRepositoryService contactRepositoryService, DataCollectionProjectModelRw? collectionProject)
        {
            var tasks = new List<NotificationDistributionTask>();
            List<InputForm>? inputForms = null;

            // Maps contact Id to contact so each task can be resolved at the end without another
            // repository call.
            var contactMap = contactRepositoryService.GetContacts().ToDictionary(x => x.Id, x => x);

            if (RecipientFilters.Contains(MessageFilterTypeEnum.ApproverListAllForms) || RecipientFilters.Contains(MessageFilterTypeEnum.ApproverListPendingFormsOnly))
            {
                inputForms = dataCollectionRepositoryService.GetInputForms(contextInfo.ProjectId);
                // Pending-only applies only when the all-forms option is absent; if both are
                // selected, all forms win.
                var pendingFormsOnly = !RecipientFilters.Contains(MessageFilterTypeEnum.ApproverListAllForms) && RecipientFilters.Contains(MessageFilterTypeEnum.ApproverListPendingFormsOnly);

                // One task per distinct approver Id. With form A approved by 1 and 2, and form B
                // approved by 2, approver 1 gets [A] and approver 2 gets [A, B].
                var approverTasks = inputForms
                    .SelectMany(inputForm => inputForm.ApproverIds)
                    .Distinct()
                    .ToList()
                    .Select(x => new NotificationDistributionTask
                    {
                        ContactId = x,
                        InputForms = inputForms.Where(a => !pendingFormsOnly || a.BelongsToApprover)
                            .Where(y => y.ApproverIds.Contains(x))
                            .ToList()
                    });

                tasks.AddRange(approverTasks);
            }

            if (RecipientFilters.Contains(MessageFilterTypeEnum.SubmitterListAllForms) || RecipientFilters.Contains(MessageFilterTypeEnum.SubmitterListPendingFormsOnly))
            {
                // Reuses the list already loaded by an earlier filter instead of reading the
                // repository again.
                inputForms ??= dataCollectionRepositoryService.GetInputForms(contextInfo.ProjectId);
                var pendingFormsOnly = !RecipientFilters.Contains(MessageFilterTypeEnum.ApproverListAllForms) && RecipientFilters.Contains(MessageFilterTypeEnum.SubmitterListPendingFormsOnly); // Not a bug, see comment in front-end
                
                // One task per distinct form ContactId, holding that contributor's forms,
                // optionally restricted to those where BelongsToContributor is set.
                var contributorTasks = inputForms
                    .Select(inputForm => inputForm.ContactId)
                    .Distinct()
                    .ToList()
                    .Select(x => new NotificationDistributionTask { 
                        ContactId = x,
                        InputForms = inputForms
                            .Where(a => !pendingFormsOnly || a.BelongsToContributor)
                            .Where(y => y.ContactId == x)
                            .ToList()
                    });

                tasks.AddRange(contributorTasks);
            }

            if (RecipientFilters.Contains(MessageFilterTypeEnum.SubmitOrApproverListSelectedForms))
            {
                inputForms ??= dataCollectionRepositoryService.GetInputForms(contextInfo.ProjectId);
                // Keeps only forms whose Id appears in SelectedInputForms.
                var filteredInputForms = inputForms.Where(x => SelectedInputForms.Contains(x.Id)).ToList();

                // Approvers of the selected forms, each with just the selected forms they approve.
                var approverTasks = filteredInputForms
                    .SelectMany(inputForm => inputForm.ApproverIds)
                    .Distinct()
                    .ToList()
                    .Select(x => new NotificationDistributionTask { 
                        ContactId = x,
                        InputForms = filteredInputForms.Where(y => y.ApproverIds.Contains(x)).ToList()
                    });

                tasks.AddRange(approverTasks);
            }

            if (RecipientFilters.Contains(MessageFilterTypeEnum.SubmitterListSelectedForms))
            {
                inputForms ??= dataCollectionRepositoryService.GetInputForms(contextInfo.ProjectId);
                var filteredInputForms = inputForms.Where(x => SelectedInputForms.Contains(x.Id)).ToList();

                // Every contributor in the project gets a task, but contributors with no selected
                // forms end up with empty form lists and are removed below.
                var contributorTasks = inputForms
                    .Select(inputForm => inputForm.ContactId)
                    .Distinct()
                    .ToList()
                    .Select(x => new NotificationDistributionTask { 
                        ContactId = x,
                        InputForms = filteredInputForms.Where(y => y.ContactId == x).ToList()
                    });

                tasks.AddRange(contributorTasks);
            }

            // The Custom Message audiences reach the contributors of the forms they pick, one task
            // per contributor however many are ticked; the "during period" ones only while now lies
            // in the project's period, from its start date to its submission deadline.
            var duringPeriod = DateTime.Now >= collectionProject?.Options.StartDate && DateTime.Now <= collectionProject?.Options.SubmissionDeadline;
            // Only the predicates whose keys appear in RecipientFilters are kept. A form qualifies
            // if any kept predicate matches, so selecting Submitted and Incomplete takes the union
            // of both form sets.
            var audiences = new Dictionary<MessageFilterTypeEnum, Func<InputForm, bool>>
            {
                [MessageFilterTypeEnum.All] = x => true,
                [MessageFilterTypeEnum.Incomplete] = x => x.BelongsToContributor,
                [MessageFilterTypeEnum.CompleteNotSubmitted] = x => x.IsStarted,
                [MessageFilterTypeEnum.Submitted] = x => x.IsSubmitted,
                [MessageFilterTypeEnum.IncompleteDuringPeriod] = x => duringPeriod && x.BelongsToContributor,
                [MessageFilterTypeEnum.CompleteNotSubmittedDuringPeriod] = x => duringPeriod && x.IsStarted
            }.Where(x => RecipientFilters.Contains(x.Key)).Select(x => x.Value).ToList();

            if (audiences.Any())
            {
                inputForms ??= dataCollectionRepositoryService.GetInputForms(contextInfo.ProjectId);
                // Contributors are grouped from the combined form set, so a contributor matching
                // several audiences still gets one task from this block.
                var audienceForms = inputForms.Where(x => audiences.Any(audience => audience(x))).ToList();

                var contributorTasks = audienceForms
                    .Select(inputForm => inputForm.ContactId)
                    .Distinct()
                    .ToList()
                    .Select(x => new NotificationDistributionTask {
                        ContactId = x,
                        InputForms = audienceForms.Where(y => y.ContactId == x).ToList()
                    });

                tasks.AddRange(contributorTasks);
            }

            var statusTriggerContextInfo = contextInfo as FormStatusTriggerContextInfo;

            // The single-form filters depend on the form named by a status trigger; with any other
            // trigger type they add no tasks.
            if (statusTriggerContextInfo is not null)
            {
                if(RecipientFilters.Contains(MessageFilterTypeEnum.OnlyApproverForForm) || RecipientFilters.Contains(MessageFilterTypeEnum.OnlyContributorForForm))
                {
                    // Loads just the triggering form, separately from the project-wide list used
                    // above.
                    var inputForm = dataCollectionRepositoryService.GetInputForm(contextInfo.ProjectId, statusTriggerContextInfo.InputFormId);

                    if (RecipientFilters.Contains(MessageFilterTypeEnum.OnlyApproverForForm))
                    {
                        // One task per approver of the triggering form, each covering only that
                        // form.
                        var triggeredTasks = inputForm.ApproverIds.Select(x => new NotificationDistributionTask { 
                            ContactId = x,
                            InputForms = new(1) { inputForm }
                        });

                        tasks.AddRange(triggeredTasks);
                    }
                    
                    if (RecipientFilters.Contains(MessageFilterTypeEnum.OnlyContributorForForm))
                    {
                        tasks.Add(new NotificationDistributionTask { 
                            ContactId = inputForm.ContactId,
                            InputForms = new(1) { inputForm }
                        });
                    }
                }
            }

            // Removes tasks whose form list ended up empty, for example an approver with nothing
            // pending, or a contributor with no selected forms.
            tasks.RemoveAll(x => !x.InputForms.Any());
            // A null ContactId or an Id missing from the map leaves ContactModel null, and
            // ExecuteAction then fails that task.
            tasks.ForEach(x => x.ContactModel = x.ContactId == null ? null : contactMap.GetValueOrDefault(x.ContactId));

            return tasks;
        }

        /// <summary>
        /// Builds a replacer whose variables are already resolved for one recipient's context.
        /// </summary>
        private TokenReplacerV5 CreateTokenReplacer(IDataCollectionVariableInfo variableInfo, ILogger logger, IVariableService variableService)
        {
            // Gathers every setting value from all destination bags, so any setting text can
            // contain tokens.
            var rawKeys = DistributorMetadata.GetStorageBags().SelectMany(x => x.Settings).Select(x => x.Value).ToList();
            // Keeps one variable per ReplacementKey when the same token appears in several
            // settings.
            var variables = variableService.ExtractVariablesFromString(rawKeys).DistinctBy(x => x.ReplacementKey).ToList();

            foreach (var variable in variables)
            {
                // Resolves each variable against this recipient's contact, forms, project and
                // global variables before the replacer is built.
                variable.ProcessForContribution(variableInfo);
            }

            return new(string.Empty, variables, logger);
        }
    }
}

/*
 * Keeps the working in-memory state of a data collection project: its identity, path, distribution
 * job, options, automation tasks and a metadata bag. The constructor builds this state from a
 * SaveDataCollectionModelRw, and ToSaveModel turns it back into one. Clone is that round trip with
 * the path parts passed alongside, because the save model carries no path. CreateDefaults and
 * GetOrCreateBuiltinNotification seed six named email notification tasks, each filled with a
 * template's subject and body through GetEmailPropertyStorage. CreateExportTask adds export tasks
 * to the same list. A plain lock guards save-model building and metadata reads, and a semaphore
 * serialises the asynchronous worksheet sync.
 */
using System.Text.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Distributor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

/// <summary>
/// Works only with its own concrete types: the constructor and ReloadInitialState both throw
/// ArgumentException for any other implementation of their parameter's interface.
/// </summary>
public class DataCollectionProjectModelRw : IProjectModelRw
{
    /// <summary>
    /// Taken by ToSaveModel and both GetMetadata overloads, so those sections never run at the same
    /// time on one instance.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// A count of one makes this an async mutual-exclusion gate for SyncReportWorksheets, since a
    /// plain lock cannot be held across the await there.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    /// <summary>
    /// Readonly, so it is never replaced after construction; readers go through GetMetadata, and
    /// ToSaveModel stores the result of its Clone().
    /// </summary>
    private readonly SerializableMetadataModel _serializableMetadata;

    public DataCollectionProjectModelRw(ISaveProjectModelRw saveJobModelRw,
        List<string> pathParts)
    {
        // The pattern match checks the type and also gives the typed variable used below; any
        // other ISaveProjectModelRw, including null, throws.
        if (saveJobModelRw is not SaveDataCollectionModelRw saveProjectModelRw)
        {
            throw new ArgumentException("ISaveProjectModel must be of type SaveDataCollectionModel");
        }

        Id = saveProjectModelRw.Id;
        Name = saveProjectModelRw.Name;
        _serializableMetadata = saveProjectModelRw.Metadata.Clone();

        // Each saved task becomes an AutomationTaskModel in the same order, so a project loaded
        // with saved tasks is skipped by CreateDefaults' seeding.
        AutomationTasks = saveProjectModelRw.AutomationTasks
            .Select(x => new AutomationTaskModel(x)).ToList();

        // JobModelRw receives pathParts as given, before the null fallback below. The initializer
        // then sets the destination types to the data collection distributor alone, whatever the
        // saved job listed.
        DistributionJob = new JobModelRw(saveProjectModelRw.DistributionJob, pathParts)
        {
            DestinationTypes = new List<string>
            {
                DataCollectionDistributor.DistributorID
            }
        };

        // Writes the project Id into the data collection distributor's storage bag under
        // "ProjectId", so the job's metadata carries the id of its owning project.
        DistributionJob.DistributorMetadata.SetStorageBagValue(
            DataCollectionDistributor.DistributorID, "ProjectId", Id);

        Options = new DataCollectionOptionsModel(saveProjectModelRw.DataCollectionOptions);

        // A null list becomes an empty one, so Path and PathId are always computed from a list.
        PathParts = pathParts ?? new List<string>();
        // Path uses " >> " as its delimiter, while PathId uses "/" and is what ToString returns.
        Path = PathParts.ToDelimitedList(" >> ");
        PathId = PathParts.ToDelimitedList("/");

        Etag = saveJobModelRw.Etag;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Path { get; private set; }
    public string PathId { get; private set; }
    public JobTypeEnum Type => JobTypeEnum.DataCollection;
    public List<string> PathParts { get; set; }
    public string Etag { get; set; }
    public string ParentId { get; set; }
    public JobModelRw DistributionJob { get; set; }
    public DataCollectionOptionsModel Options { get; set; }
    public List<AutomationTaskModel> AutomationTasks { get; set; }

    /// <summary>
    /// Refreshes only identity, path and Etag from another instance; the distribution job, options,
    /// automation tasks and metadata stay as they are. PathParts is assigned by reference, so both
    /// instances then hold the same list.
    /// </summary>
    public void ReloadInitialState(IProjectModelRw jobModelRw)
    {
        if (jobModelRw is not DataCollectionProjectModelRw projectModelRW)
        {
            throw new ArgumentException("IProjectModel must be of type DataCollectionProjectModel");

        }

        Id = projectModelRW.Id;
        Name = projectModelRW.Name;
        PathParts = projectModelRW.PathParts;
        Path = projectModelRW.Path;
        PathId = projectModelRW.PathId;
        Etag = projectModelRW.Etag;
    }

    /// <summary>
    /// Builds a fresh SaveDataCollectionModelRw under _lock. PathParts and ParentId are not part of
    /// it, so callers that rebuild from it, like Clone, must pass the path separately.
    /// </summary>
    public ISaveProjectModelRw ToSaveModel()
    {
        lock (_lock)
        {
            // If DistributionJob.ToSaveModel() returns null or anything that is not a
            // SaveJobModelRw, an empty SaveJobModelRw is stored in its place.
            return new SaveDataCollectionModelRw
            {
                Id = Id,
                Name = Name,
                Etag = Etag,

                AutomationTasks = AutomationTasks.Select(x => x.ToSaveModel()).ToList(),

                Metadata = _serializableMetadata.Clone(),

                DistributionJob = DistributionJob.ToSaveModel() as SaveJobModelRw ?? new(),

                DataCollectionOptions = Options.ToSaveModel()
            };
        }
    }

    public async Task SyncReportWorksheets(ISourceReportService sourceReportService,
        IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // Waits asynchronously for the single slot; a second caller awaits here until the first
        // sync has finished.
        await _semaphoreSlim.WaitAsync();

        try
        {
            await DistributionJob.SyncReportWorksheets(sourceReportService, pluginServiceProviderHost);
        }
        finally
        {
            // Released in finally, so a sync that throws does not leave the slot taken and block
            // every later call.
            _semaphoreSlim.Release();
        }
    }

    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        lock (_lock)
        {
            return _serializableMetadata.GetMetadata<T>();
        }
    }

    /// <summary>
    /// Hands out the held instance rather than a Clone, so a caller's changes to it show up in
    /// later ToSaveModel output.
    /// </summary>
    public SerializableMetadataModel GetMetadata()
    {
        lock (_lock)
        {
            return _serializableMetadata;
        }
    }

    /// <summary>
    /// Delegates to the distribution job without taking either the lock or the semaphore.
    /// </summary>
    public bool VerifyReportProviders(ISourceReportRepositoryService sourceReportRepositoryService)
    {
        return DistributionJob
            .VerifyReportProviders(sourceReportRepositoryService);
    }

    public override string ToString()
    {
        return PathId;
    }

    /// <summary>
    /// Seeding is all-or-nothing on the whole list. A project with any task at all, even a single
    /// export task, gets none of the six notifications. When the list is empty, each call below
    /// finds no existing task and appends one, in this order.
    /// </summary>
    public void CreateDefaults(IMessageTemplateRepositoryService messageTemplateRepositoryService)
    {
        if (AutomationTasks.Any())
        {
            // If we're reloading with metadata, exit out
            return;
        }

        // Create if not exist

        // Approver invitation
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_invitation");

        // Approver reminder
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_reminder");        

        // Approver Workflow Update
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_workflow");

        // Contributor invitation
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_invitation");

        // Contributor reminder
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_reminder");

        // Contributor Workflow Update
        GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_workflow");
    }

    /// <summary>
    /// Starts from a storage built from a null list and sets the subject and body in the email
    /// distributor's bag. It returns the save-model list that each new NotificationAction receives
    /// as its DistributorMetadata.
    /// </summary>
    List<SavePropertyStorageBag> GetEmailPropertyStorage(string subject, string body)
    {
        var emailPropertyStorage = new PropertyStorage((List<SavePropertyStorageBag>?)null);

        emailPropertyStorage.GetStorageBag(EmailDistributor.DistributorID)
            .SetProperty("EmailSubject", subject);

        emailPropertyStorage.GetStorageBag(EmailDistributor.DistributorID)
            .SetProperty("EmailMessage", body);

        return emailPropertyStorage.GetSaveModel();
    }

    /// <summary>
    /// Round-trips through ToSaveModel and the constructor. The copy keeps Id, Name, Etag, tasks,
    /// metadata, job and options, but its ParentId is null and it shares this instance's PathParts
    /// list.
    /// </summary>
    public DataCollectionProjectModelRw Clone()
    {
        return new DataCollectionProjectModelRw(ToSaveModel(), PathParts);
    }

    public AutomationTaskModel CreateExportTask(string exportName)
    {
        // Names must be unique across all tasks, builtins included, so an export named
        // "approver_reminder" throws here. String == is ordinal and case-sensitive, so
        // "Approver_Reminder" passes the check.
        if (AutomationTasks.Any(x => x.Name == exportName))
        {
            throw new Exception($"An export with the name '{exportName}' already exists.");
        }

        var task = new AutomationTaskModel(exportName)
        {
            Enabled = true,
            Triggers = [],
            ActionModel = new ExportAction()
        };

        // Appended to the same list that CreateDefaults checks. The returned object is that list
        // entry, so a caller's edits change the stored task.
        AutomationTasks.Add(task);

        return task;
    }

    /// <summary>
    /// Returns the first task already named messageName without checking that name against the six
    /// builtins, so an existing export with any other name is returned instead of throwing.
    /// Otherwise it loads the template and appends one task whose trigger, status changes and
    /// recipient filter depend on the name.
    /// </summary>
    public AutomationTaskModel? GetOrCreateBuiltinNotification(
        IMessageTemplateRepositoryService messageTemplateRepositoryService,
        string messageName)
    {
        var task = AutomationTasks.FirstOrDefault(x => x.Name == messageName);

        if(task is not null)
        {
            return task;
        }

        MessageTemplateItem? template = null;

        // Any failure to load the template is swallowed. The task is still created, with an empty
        // subject and body from the fallbacks below.
        try
        {
            template = messageTemplateRepositoryService.GetTemplate(messageName);
        }
        catch(Exception)
        {
        }

        var subject = template?.Subject ?? string.Empty;
        var message = template?.Body ?? string.Empty;

        // The invitation and reminder names get a ScheduleTrigger (SingleOccurrence or Reoccurring
        // with a Frequency string), while the workflow names get a FormStatusTrigger. Approver and
        // contributor variants differ in their recipient filter.
        if(messageName == "approver_invitation")
        {
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new ScheduleTrigger(new ScheduleTriggerSaveModel()
                        {
                            SingleRunTime = default,
                            ScheduleType = ScheduleTypeEnum.SingleOccurrence
                        }),
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ApproAll]
                    })
                });
        }
        else if(messageName == "approver_reminder")
        {
            // Add reminder
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new ScheduleTrigger(new ScheduleTriggerSaveModel()
                        {
                            Frequency = "0 8 * * 1,3,5",
                            ScheduleType = ScheduleTypeEnum.Reoccurring
                        }),
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ApproInc]
                    })
                });
        }
        else if(messageName == "approver_workflow")
        {
            // Approver workflow notices list only AwaitingApproval and Approved; the contributor
            // version below adds Rejected, ChangesRequested and Submitted.
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new FormStatusTrigger(new FormStatusTriggerSaveModel
                        {
                            StatusChangeTypes = [FormStatusChangeTypeEnum.AwaitingApproval, 
                                FormStatusChangeTypeEnum.Approved]
                        })
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ApproNext]
                    })
                });
        }
        else if(messageName == "contributor_invitation")
        {
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new ScheduleTrigger(new ScheduleTriggerSaveModel()
                        {
                            SingleRunTime = default,
                            ScheduleType = ScheduleTypeEnum.SingleOccurrence
                        }),
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ContAll]
                    })
                });
        }
        else if(messageName == "contributor_reminder")
        {
            // Add reminder
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new ScheduleTrigger(new ScheduleTriggerSaveModel()
                        {
                            Frequency = "0 8 * * 1,3,5",
                            ScheduleType = ScheduleTypeEnum.Reoccurring
                        }),
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ContInc]
                    })
                });
        }
        else if(messageName == "contributor_workflow")
        {
            // Add workflow
            AutomationTasks
                .Add(new AutomationTaskModel(messageName)
                {
                    Enabled = true,
                    Triggers =
                    [
                        new FormStatusTrigger(new FormStatusTriggerSaveModel
                        {
                            StatusChangeTypes =
                            [
                                FormStatusChangeTypeEnum.AwaitingApproval,
                                FormStatusChangeTypeEnum.Approved,
                                FormStatusChangeTypeEnum.Rejected,
                                FormStatusChangeTypeEnum.ChangesRequested,
                                FormStatusChangeTypeEnum.Submitted,
                            ],
                        })
                    ],
                    ActionModel = new NotificationAction(new NotificationActionSaveModel()
                    {
                        DestinationTypes = [EmailDistributor.DistributorID],
                        
                        DistributorMetadata = GetEmailPropertyStorage(subject, message),
                        
                        RecipientFilters = [MessageFilterTypeEnum.ContStatus]
                    })
                });
        }
        else
        {
            // An unknown name reaches this point only after the existing-task lookup and the
            // template load above, and nothing has been appended to AutomationTasks.
            throw new Exception($"Invalid built in message type '{messageName}'");
        }

        // Finds the result by name lookup. No task had this name before the add, so a match here
        // is the task just appended.
        return AutomationTasks.FirstOrDefault(x => x.Name == messageName);
    }
}

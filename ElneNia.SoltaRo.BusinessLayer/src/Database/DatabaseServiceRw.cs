/*
 * Keeps one job type's folder tree and its jobs in the repository, and builds the navigation tree
 * that callers see from two flat lists. Every write edits those lists (navigation models keyed by
 * Id/ParentId, job models with a ParentId) and stores them through the repository. Most
 * read-modify-write steps run under a single lock. Many operations first call
 * GetNavigationHierarchy, which also repairs broken parent links and saves the repairs, so a read
 * can write. Export builds a migration model from the selected items. Import gives every imported
 * item a new id, checks or replaces clashing names, then writes the items under a target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Database
{
    /// <summary>
    /// Implements the read-write database service for the single JobTypeEnum passed in by a derived
    /// class. That job type decides which repository data is read and which job model (JobModelRw
    /// or DataCollectionProjectModelRw) is built.
    /// </summary>
    public abstract class DatabaseServiceRw : IDatabaseServiceRW
    {
        private readonly IDatabaseRepositoryServiceRw _databaseRepositoryService;
        private readonly ISourceReportRepositoryService _sourceReportRepositoryService;
        /// <summary>
        /// Passed to every repository call and tested in the branches that pick a job model type.
        /// Values other than StandardIntegration and DataCollection get no job records or models
        /// here.
        /// </summary>
        private readonly JobTypeEnum _jobType;
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly IMessageTemplateRepositoryService _messageTemplateRepositoryService;
        /// <summary>
        /// Optional. When null, GetJobInternal skips removing unused job parameters.
        /// </summary>
        private readonly IVariableService _variableService;
        /// <summary>
        /// Guards the read-modify-write of navigation and job lists within this instance. C# lock
        /// (Monitor) is re-entrant, so methods that already hold it can call GetNavigationHierarchy
        /// or GetJob, which lock it again, without deadlock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly ILogger _logger;

        protected DatabaseServiceRw(
            JobTypeEnum jobType,
            IDatabaseRepositoryServiceRw databaseRepositoryService,
            ISourceReportRepositoryService sourceReportRepositoryService,
            IWorkspaceServiceScopeProvider workspaceServiceScopeProvider,
            IMessageTemplateRepositoryService messageTemplateRepositoryService,
            IVariableService variableService = null,
            ILogger<IDatabaseServiceRW> logger = null
        )
        {
            _jobType = jobType;
            _databaseRepositoryService = databaseRepositoryService;
            _sourceReportRepositoryService = sourceReportRepositoryService;
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _messageTemplateRepositoryService = messageTemplateRepositoryService;
            _variableService = variableService;
            // Falls back to a default logger when none is injected, so _logger is usable in every
            // method.
            _logger = logger.GetLoggerOrDefault<IDatabaseServiceRW>();
            _logger.LogConstruction(this);
        }

        /// <inheritdoc />
        public List<NavigationModelRw> GetNavigationHierarchy()
        {
            _logger.LogCall(this);

            // Held for the whole repair-and-build pass, so a concurrent Create or Move on this
            // instance cannot change the lists between the repair and the tree build.
            lock (_lock)
            {
                // Set when any folder's parent link is cleared below. The navigation list is
                // written back only if this is true, so a plain read with no damage saves no
                // navigation.
                var cleanedParentIds = false;
                var navigationModels = _databaseRepositoryService.GetNavigation(_jobType);
                foreach (var navigationModel in navigationModels)
                {
                    // Root folders have no parent and need no repair.
                    if (string.IsNullOrEmpty(navigationModel.ParentId)) continue;

                    // A folder whose ParentId names no existing folder becomes a root folder, so
                    // it is reached from the root loop below instead of being left out of the
                    // tree.
                    if (!navigationModels.Any(x => x.Id == navigationModel.ParentId))
                    {
                        navigationModel.ParentId = null;
                        cleanedParentIds = true;
                    }
                    else if (navigationModel.ParentId == navigationModel.Id)
                    {
                        // A folder that is its own parent would never be reached from a root, so
                        // it is also turned into a root folder.
                        navigationModel.ParentId = null;
                        cleanedParentIds = true;
                    }
                }

                // Materialized so the orphan loop can change and save jobs without re-enumerating
                // the repository result.
                var jobModels = _databaseRepositoryService.GetJobs(_jobType).ToList();

                var resaveJobs = false;
                // A job whose ParentId names a folder that does not exist is moved to the root and
                // saved at once. Example: a job in folder "f1" after "f1" was removed gets
                // ParentId null and is listed among the root jobs.
                foreach (var jobModel in jobModels.Where(jobModel =>
                             !string.IsNullOrEmpty(jobModel.ParentId) &&
                             !navigationModels.Any(x => x.Id == jobModel.ParentId)))
                {
                    _logger.LogWarning(
                        "Found orphaned job '{id}' with name '{name}'",
                        jobModel.Id, jobModel.Name
                    );
                    jobModel.ParentId = null;
                    _databaseRepositoryService.SetJob(_jobType, jobModel);
                    resaveJobs = true;
                }

                if (resaveJobs)
                {
                    // Read again after orphan repairs so the tree is built from the stored state
                    // and not only from the changed in-memory objects.
                    jobModels = _databaseRepositoryService.GetJobs(_jobType).ToList();
                }

                if (cleanedParentIds)
                {
                    // Saves the repaired parent links. The third argument is false here, while the
                    // other write paths in this class pass true.
                    _databaseRepositoryService.SetNavigation(_jobType, navigationModels, false);
                }

                var navigationModelRws = new List<NavigationModelRw>();

                // Each root folder is expanded recursively with its subfolders and jobs. Folders
                // that are not roots are reached only through their parents.
                foreach (var item in navigationModels
                             .Where(x => string.IsNullOrEmpty(x.ParentId))
                             .ToList())
                {
                    var navigationModel = TreeBuild_Recurse(item, jobModels, navigationModels);
                    navigationModelRws.Add(navigationModel);
                }

                // Only the top level is sorted by name. Children inside folders keep the order
                // TreeBuild_Recurse gives them.
                navigationModelRws = navigationModelRws.OrderBy(x => x.Name).ToList();

                // Root jobs are wrapped as navigation items and sorted by name on their own.
                var rootJobs = jobModels
                    .Where(x => string.IsNullOrEmpty(x.ParentId))
                    .Select(x => new NavigationModelRw(x))
                    .OrderBy(x => x.Name)
                    .ToList();

                // Root jobs are added after all root folders. Example: folders "B","A" and jobs
                // "Z","C" give A, B, C, Z.
                navigationModelRws.AddRange(rootJobs);

                // Using LinqExtensions flatten, get a list of each NavigationModelRw so we can call SetPath() on each NavigationModelRw
                var flattenedList =
                    navigationModelRws.Flatten(x => x.Children).ToList();

                // SetPath runs on every node at every depth after the whole tree is built.
                // PathParts, which other methods use to locate jobs and build models, come from
                // this step.
                flattenedList.ForEach(x => x.SetPath());

                return navigationModelRws;
            }
        }

        /// <summary>
        /// Builds the subtree under one folder from the flat lists. Subfolders come first, in
        /// navigation-list order, each expanded recursively, then the folder's jobs in job-list
        /// order. It reads only the lists passed in and writes nothing. The recursion follows
        /// ParentId links, so it ends only when no folder is reachable from itself.
        /// </summary>
        private NavigationModelRw TreeBuild_Recurse(SaveNavigationModel item,
            List<ISaveProjectModelRw> jobModels, List<SaveNavigationModel> navigationModels)
        {
            var currentNavigationModel = new NavigationModelRw(item);

            // Direct subfolders only. Deeper levels come from the recursive call.
            var childNavigationModels = navigationModels.Where(x => x.ParentId == item.Id)
                .ToList();

            var childNavModelRws = new List<NavigationModelRw>();

            foreach (var childNavigationModel in childNavigationModels)
            {
                var navigationModel = TreeBuild_Recurse(childNavigationModel, jobModels, navigationModels);
                childNavModelRws.Add(navigationModel);
            }

            // Jobs whose ParentId is this folder become leaf items with no children.
            var parentJobs = jobModels.Where(x => x.ParentId == item.Id)
                .Select(x => new NavigationModelRw(x)).ToList();

            // Folders are put before jobs here. The top level of GetNavigationHierarchy uses the
            // same order.
            var childrenList = childNavModelRws.Concat(parentJobs).ToList();
            currentNavigationModel.SetChildren(childrenList);

            return currentNavigationModel;
        }

        /// <inheritdoc />
        public string Create(DatabaseModelTypeEnumRw type, string name, string parentId = null)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["type"] = type.ToString(),
                ["name"] = name,
                ["parentId"] = parentId
            });

            _logger.LogDebug("Create {type} '{name}'", type.ToString(), name);

            lock (_lock)
            {
                // The id is made before any checks. If CollisionCheck throws, it is dropped and
                // nothing is stored.
                var newId = Utility.CreateId();
                var saveNavigationModels = _databaseRepositoryService.GetNavigation(_jobType);
                // The hierarchy is needed only to resolve parentId. Building it may also save
                // repairs, which is why the raw navigation list is read before it.
                var navigationModelRws = GetNavigationHierarchy();
                var parent = NavigationModelRw.GetNavigationItemById(parentId, navigationModelRws);
                // When the given parent is a job, the new item goes into that job's folder.
                // Example: creating under job J in folder F uses F; under a root job, ParentId
                // becomes null.
                parentId = parent?.Type == DatabaseModelTypeEnumRw.Job ? parent.ParentId : parentId;

                // Read after the parent is resolved, so the collision check sees the current jobs
                // of the target folder.
                var saveProjectModels = _databaseRepositoryService.GetJobs(_jobType).ToList();

                //To determine if a collision occurs, we will look at the parentId value.
                CollisionCheck(type, name, parentId, saveProjectModels, saveNavigationModels);

                // A new folder lives only in the in-memory navigation list until the SetNavigation
                // call at the end of the method.
                if (type == DatabaseModelTypeEnumRw.Folder)
                {
                    saveNavigationModels.Add(
                        new SaveNavigationModel
                        {
                            Id = newId,
                            ParentId = parentId,
                            Name = name
                        });
                }
                else if (type == DatabaseModelTypeEnumRw.Job)
                {
                    // Only DataCollection and StandardIntegration create a job record. For any
                    // other job type nothing is stored for a Job, though the new id is still
                    // returned.
                    if (_jobType == JobTypeEnum.DataCollection)
                    {
                        _databaseRepositoryService.SetJob(_jobType,
                            new SaveDataCollectionModelRw
                            {
                                Id = newId,
                                ParentId = parentId,
                                Name = name
                            }
                        );

                        // The bare job is stored first so that GetJob can load it back as a full
                        // model, with its path taken from a rebuilt hierarchy, before defaults are
                        // added.
                        var job = GetJob(newId);

                        if (job is DataCollectionProjectModelRw dataCollect)
                        {
                            // The built-in notifications take their text from the default templates.
                            _messageTemplateRepositoryService.LoadDefaults();
                            dataCollect.CreateDefaults(_messageTemplateRepositoryService);
                        }

                        // SaveJob keeps the stored ParentId and Name, so the defaults are saved
                        // without moving or renaming the new job.
                        SaveJob(job);
                    }
                    else if (_jobType == JobTypeEnum.StandardIntegration)
                    {
                        // A standard integration job is stored with only id, parent and name. No
                        // defaults are created for it.
                        _databaseRepositoryService.SetJob(_jobType,
                            new SaveJobModelRw
                            {
                                Id = newId,
                                ParentId = parentId,
                                Name = name
                            }
                        );
                    }
                }

                // Navigation is saved for every type, including Job, where the list may only hold
                // repairs or may be unchanged.
                _databaseRepositoryService.SetNavigation(_jobType, saveNavigationModels, true);

                return newId;
            }
        }

        /// <inheritdoc />
        public void Rename(string id, string name)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = id,
                ["name"] = name
            });

            lock (_lock)
            {
                // Ids are searched first among jobs, then among folders. If the id matches
                // neither, the navigation list is saved unchanged.
                var jobModels = _databaseRepositoryService.GetJobs(_jobType);
                var jobModel = jobModels.FirstOrDefault(x => x.Id == id);

                var saveNavigationModels = _databaseRepositoryService.GetNavigation(_jobType);
                var saveNavigationModel = saveNavigationModels.FirstOrDefault(x => x.Id == id);

                if (jobModel != null)
                {
                    // The name check runs against the item's current folder, without the item
                    // itself, so a change of letter case is allowed. A clash throws before
                    // anything is changed.
                    CollisionCheck(DatabaseModelTypeEnumRw.Job, name, jobModel.ParentId, jobModels.Where(x => x.Id != id).ToList(), saveNavigationModels);

                    jobModel.Name = name;
                    _databaseRepositoryService.SetJob(_jobType, jobModel);
                }
                else if (saveNavigationModel != null)
                {
                    // Folders are checked only against sibling folders, with the renamed folder
                    // itself left out. A folder may therefore share a name with a job in the same
                    // parent.
                    CollisionCheck(DatabaseModelTypeEnumRw.Folder, name, saveNavigationModel.ParentId, jobModels,
                        saveNavigationModels.Where(x => x.Id != id).ToList());

                    saveNavigationModel.Name = name;
                }

                // Saves the folder rename, which so far exists only on the in-memory list item. A
                // job rename was already saved by SetJob.
                _databaseRepositoryService.SetNavigation(_jobType, saveNavigationModels, true);
            }
        }

        /// <inheritdoc />
        public void Move(string id, string parentId, bool copy)
        {
            // A single move is a one-item MoveMultiple, so it follows the same parent resolution
            // and collision renaming.
            MoveMultiple([id], parentId, copy);
        }

        /// <inheritdoc />
        public void MoveMultiple(List<string> selectedItemIds, string parentId, bool copy)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["ids"] = selectedItemIds.ToDelimitedList(", "),
                ["parentId"] = parentId,
                ["copy"] = copy.ToString()
            });
            lock (_lock)
            {
                var navigationModels = _databaseRepositoryService.GetNavigation(_jobType);
                // Used both to resolve a job destination to its folder and to give copied jobs the
                // source path parts.
                var navigationModelRws = GetNavigationHierarchy();
                var parent = NavigationModelRw.GetNavigationItemById(parentId, navigationModelRws);
                // As in Create, dropping onto a job means dropping into that job's folder.
                parentId = parent?.Type == DatabaseModelTypeEnumRw.Job ? parent.ParentId : parentId;
                // Moving an item into itself or into another selected item is ignored without
                // error, and nothing is saved.
                if (selectedItemIds.Contains(parentId)) return;

                var jobModels = _databaseRepositoryService.GetJobs(_jobType).ToList();

                // Items are handled in list order. Job changes are written at once through SetJob,
                // while folder changes stay in navigationModels until the SetNavigation call after
                // the loop.
                foreach (var id in selectedItemIds)
                {
                    var folder = navigationModels.FirstOrDefault(x => x.Id == id);
                    if (folder != null)
                    {
                        // Expands the source folder to list all its descendant ids, so a move into
                        // its own subtree can be refused.
                        var folderRw = TreeBuild_Recurse(folder, jobModels, navigationModels);
                        var children = folderRw.Children
                            .Flatten(x => x.Children)
                            .Select(x => x.Id)
                            .ToList();

                        // Example: moving folder A into A/B/C throws here, because C is a
                        // descendant of A.
                        if (children.Contains(parentId))
                        {
                            throw new Exception("The destination is a subfolder of the source.");
                        }

                        // MoveFolder returns the updated list, and later iterations work on it, so
                        // later name checks see folders placed earlier.
                        navigationModels = MoveFolder(id, parentId, copy, navigationModels, jobModels);
                        continue;
                    }

                    var job = _databaseRepositoryService.GetJob(_jobType, id);
                    // Picks a free name in the destination. Example: "Job" becomes "Job (1)" when
                    // "job" already exists there, since the check ignores letter case.
                    var name = GetNameWithoutCollision(
                        DatabaseModelTypeEnumRw.Job,
                        job.Name,
                        parentId,
                        jobModels,
                        navigationModels
                    );

                    if (copy)
                    {
                        // The copy gets the source job's folder path parts, or null when the job
                        // is at the root.
                        var jobSourceNavModel = NavigationModelRw.GetNavigationItemById(job.ParentId, navigationModelRws);
                        // The copy is built through the job type's own model and turned back into
                        // a save model, then given a fresh id and the destination. The source job
                        // is left unchanged.
                        if (_jobType == JobTypeEnum.StandardIntegration)
                        {
                            var model = new JobModelRw(job, jobSourceNavModel?.PathParts).ToSaveModel();
                            model.Id = Utility.CreateId();
                            model.ParentId = parentId;
                            model.Name = name;
                            _databaseRepositoryService.SetJob(_jobType, model);
                        }
                        else if (_jobType == JobTypeEnum.DataCollection)
                        {
                            var model = new DataCollectionProjectModelRw(job, jobSourceNavModel?.PathParts).ToSaveModel();
                            model.Id = Utility.CreateId();
                            model.ParentId = parentId;
                            model.Name = name;
                            _databaseRepositoryService.SetJob(_jobType, model);
                        }
                    }
                    else if (job.ParentId != parentId)
                    {
                        // Runs only when the job really changes folder. A move into its current
                        // folder would find the job itself as a clash and rename it to "Name (1)",
                        // so that case is skipped.
                        job.ParentId = parentId;
                        job.Name = name;
                        _databaseRepositoryService.SetJob(_jobType, job);
                    }

                    // Read again so that the next item's name check sees this one in the destination.
                    jobModels = _databaseRepositoryService.GetJobs(_jobType).ToList();
                }

                // Saves all folder moves and copies from this call in one write.
                _databaseRepositoryService.SetNavigation(_jobType, navigationModels, true);
            }
        }

        /// <summary>
        /// Moves or copies one folder and returns the changed navigation list, which the caller
        /// must keep using. A move only changes the folder's ParentId and name, so its subtree
        /// follows it. A copy creates a new folder and copies its jobs and subfolders recursively,
        /// each with new ids.
        /// </summary>
        private List<SaveNavigationModel> MoveFolder(
            string sourceId,
            string parentId,
            bool copy,
            List<SaveNavigationModel> navigationModels,
            List<ISaveProjectModelRw> jobModels
        )
        {
            var folder = navigationModels.FirstOrDefault(x => x.Id == sourceId);

            // Callers only pass ids they found in the list, so this throws only if the list
            // changes underneath them.
            if (folder == null) throw new Exception($"Missing folder '{sourceId}'");

            // The folder's name is made unique among folders in the destination before either a
            // copy or a move.
            var name = GetNameWithoutCollision(
                DatabaseModelTypeEnumRw.Folder,
                folder.Name,
                parentId,
                jobModels,
                navigationModels
            );
            if (copy)
            {
                // The copy gets a new id. The copied jobs and subfolders below point at this id.
                var newId = Utility.CreateId();
                navigationModels.Add(
                    new SaveNavigationModel
                    {
                        Id = newId,
                        ParentId = parentId,
                        Name = name
                    }
                );

                // Copied jobs keep their names because the new folder starts empty. The copies are
                // built through the model of the folder's job type.
                var moveJobs = jobModels.Where(x => x.ParentId == sourceId).ToList();
                foreach (var job in moveJobs)
                {
                    // Copies are made with null path parts. Each gets a new id and points at the
                    // new folder; its name is left as it is.
                    var jobCopyModel = _jobType == JobTypeEnum.DataCollection ? new DataCollectionProjectModelRw(job, null).ToSaveModel() : new JobModelRw(job, null).ToSaveModel();
                    jobCopyModel.Id = Utility.CreateId();
                    jobCopyModel.ParentId = newId;

                    _databaseRepositoryService.SetJob(_jobType, jobCopyModel);
                }

                // The new folder's ParentId is the destination, not sourceId, so it is not in this
                // list and is not copied into itself.
                var moveFolders = navigationModels.Where(x => x.ParentId == sourceId).ToList();
                foreach (var navigationModel in moveFolders)
                {
                    // Subfolders are copied with copy forced to true. Their names are checked
                    // inside the new folder, which starts empty, so they normally keep their
                    // names.
                    navigationModels = MoveFolder(navigationModel.Id, newId, true, navigationModels, jobModels);
                }
            }
            else if (folder.ParentId != parentId)
            {
                // When the folder already sits in the destination, nothing changes, which also
                // keeps its own name from clashing with itself.
                folder.ParentId = parentId;
                folder.Name = name;
            }

            return navigationModels;
        }

        /// <summary>
        /// Throws when a job (among jobs) or a folder (among folders) with the same name, ignoring
        /// letter case, already exists under parentId. Jobs and folders are checked separately, so
        /// a job and a folder may share a name. A null parentId means the root.
        /// </summary>
        private void CollisionCheck(DatabaseModelTypeEnumRw type, string sourceName, string parentId,
            List<ISaveProjectModelRw> jobModels, List<SaveNavigationModel> navigationModels)
        {
            // Example: creating job "Report" beside an existing "REPORT" throws, because both
            // names lower-case to "report".
            if (type == DatabaseModelTypeEnumRw.Job &&
                jobModels.FirstOrDefault(x => x.ParentId == parentId && x.Name.ToLower() == sourceName.ToLower()) !=
                null)
                throw new Exception($"An item by the name '{sourceName}' already exists in this folder.");
            // A folder with a null name compares as an empty string, so it clashes only with an
            // empty sourceName.
            if (type == DatabaseModelTypeEnumRw.Folder &&
                navigationModels.FirstOrDefault(x => x.ParentId == parentId && (x.Name?.ToLower() ?? string.Empty) == sourceName.ToLower()) !=
                null)
                throw new Exception($"An item by the name '{sourceName}' already exists in this folder.");
        }

        /// <summary>
        /// Adds " (n)" with n counting up from 1 until the name is free. Example: with "Data" and
        /// "Data (1)" in the folder, the result is "Data (2)". Each suffix is added to the original
        /// name, not to the previous try.
        /// </summary>
        private string GetNameWithoutCollision(DatabaseModelTypeEnumRw type, string sourceName, string parentId,
            List<ISaveProjectModelRw> jobModels, List<SaveNavigationModel> navigationModels)
        {
            var counter = 0;
            var name = sourceName;
            while (IsCollision(type, name, parentId, jobModels, navigationModels))
            {
                counter++;
                name = $"{sourceName} ({counter})";
            }

            return name;
        }

        /// <summary>
        /// Same matching rules as CollisionCheck, but returns a result instead of throwing. Any
        /// other type never collides.
        /// </summary>
        private bool IsCollision(DatabaseModelTypeEnumRw type, string sourceName, string parentId,
            List<ISaveProjectModelRw> jobModels, List<SaveNavigationModel> navigationModels)
        {
            if (type == DatabaseModelTypeEnumRw.Job)
                return jobModels.Any(x => x.ParentId == parentId && x.Name.ToLower() == sourceName.ToLower());

            return type == DatabaseModelTypeEnumRw.Folder &&
                   navigationModels.Any(x => x.ParentId == parentId && (x.Name?.ToLower() ?? string.Empty) == sourceName.ToLower());
        }

        /// <inheritdoc />
        public void Delete(string id)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = id
            });
            lock (_lock)
            {
                // An id found among folders is deleted as a folder with its whole subtree. Any
                // other id is treated as a job.
                var navigationModels = _databaseRepositoryService.GetNavigation(_jobType);
                var saveNavigationModel = navigationModels.FirstOrDefault(x => x.Id == id);
                if (saveNavigationModel != null)
                {
                    var jobModels = _databaseRepositoryService.GetJobs(_jobType).ToList();
                    // Expands the folder so that jobs and folders at every depth below it are
                    // found, not just direct children.
                    var navigationModelRws = TreeBuild_Recurse(saveNavigationModel, jobModels, navigationModels);
                    var children = navigationModelRws.Children.Flatten(x => x.Children).ToList();

                    // Descendant jobs are deleted in the repository at once. Descendant folders
                    // are only removed from the in-memory list, which is saved by the
                    // SetNavigation call at the end.
                    foreach (var child in children)
                    {
                        if (child.Type == DatabaseModelTypeEnumRw.Job)
                        {
                            _databaseRepositoryService.DeleteJob(_jobType, child.Id);
                        }
                        else
                        {
                            navigationModels.RemoveAll(x => x.Id == child.Id);
                        }
                    }

                    // The folder itself is removed last, after its descendants were collected from
                    // the list that still held it.
                    navigationModels.RemoveAll(x => x.Id == id);

                    _logger.LogDebug("Delete Folder '{name}'", saveNavigationModel.Name);
                }
                else
                {
                    // The job is loaded first and its Id is passed on to DeleteJob.
                    var jobModel = _databaseRepositoryService.GetJob(_jobType, id);
                    _databaseRepositoryService.DeleteJob(_jobType, jobModel.Id);
                }

                _databaseRepositoryService.SetNavigation(_jobType, navigationModels, true);
            }
        }

        /// <inheritdoc />
        public List<IProjectModelRw> GetJobs()
        {
            _logger.LogCall(this);
            // Builds the hierarchy, with any repairs, so each job can be given its folder path
            // parts.
            var navigationModels = GetNavigationHierarchy();
            if (_jobType == JobTypeEnum.DataCollection)
            {
                // Each job's path parts come from its node in the tree. A job missing from the
                // tree gets null path parts.
                return _databaseRepositoryService.GetJobs(_jobType)
                    .Select(x => new DataCollectionProjectModelRw(x,
                        NavigationModelRw
                            .GetNavigationItemById(x.Id, navigationModels)?.PathParts)).Cast<IProjectModelRw>().ToList();
            }

            if (_jobType == JobTypeEnum.StandardIntegration)
            {
                return _databaseRepositoryService.GetJobs(_jobType)
                    .Select(x => new JobModelRw(x,
                        NavigationModelRw
                            .GetNavigationItemById(x.Id, navigationModels)?.PathParts)).Cast<IProjectModelRw>().ToList();
            }

            // Job types other than the two handled above yield an empty list.
            return new List<IProjectModelRw>();
        }

        public string GetJobEtag(string id)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = id
            });
            // Reads the etag straight from the stored job. The hierarchy is not built.
            return _databaseRepositoryService.GetJob(_jobType, id).Etag;
        }

        public List<IProjectModelRw> GetJobsByIdNameOrPath(string itemIdNameOrPath)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["itemIdNameOrPath"] = itemIdNameOrPath
            });

            // Example: " /Folder/Sub/ " becomes "Folder/Sub", so leading or trailing slashes and
            // spaces don't affect the lookup.
            itemIdNameOrPath = itemIdNameOrPath.Trim().Trim('/');
            var navigationModelRws = GetNavigationHierarchy();

            // Tries id, then path, then name. The first match wins, so an id takes precedence over
            // an item whose path or name equals the same text.
            var navModelRw = NavigationModelRw.GetNavigationItemById(itemIdNameOrPath, navigationModelRws)
                             ?? NavigationModelRw.GetNavigationItemByPath(itemIdNameOrPath, navigationModelRws)
                             ?? NavigationModelRw.GetNavigationItemByName(itemIdNameOrPath, navigationModelRws);

            if (navModelRw != null)
            {
                // Each job returned by the matched node is loaded through GetJobInternal, so the
                // same parameter clean-up and provider upgrade apply as in GetJob.
                return navModelRw.GetJobs().Select(x => GetJobInternal(x)).ToList();
            }

            // Thrown when none of the three lookups match.
            throw new Exception($"Unable to find item '{itemIdNameOrPath}'");
        }

        /// <inheritdoc />
        public IProjectModelRw GetJob(string id)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = id
            });
            var navigationModelRws = GetNavigationHierarchy();

            // The job's tree node supplies both its id and its path parts to GetJobInternal.
            var jobNavModelRw = NavigationModelRw.GetNavigationItemById(id, navigationModelRws);

            return GetJobInternal(jobNavModelRw);
        }

        /// <summary>
        /// Loads the stored job and wraps it in the model for this job type. For
        /// StandardIntegration, it removes unused job parameters when a variable service is
        /// present, and saves and reloads the job when VerifyReportProviders returns true. Any
        /// other job type is returned as a DataCollectionProjectModelRw.
        /// </summary>
        private IProjectModelRw GetJobInternal(NavigationModelRw jobNavModelRw)
        {
            var saveJobModel = _databaseRepositoryService.GetJob(_jobType, jobNavModelRw.Id);

            if (_jobType == JobTypeEnum.StandardIntegration)
            {
                var job = new JobModelRw(saveJobModel, jobNavModelRw.PathParts);

                // Cleanup orphaned job variables when a VariableService is available.
                if (_variableService != null)
                {
                    // Each parameter name is passed to DeleteJobParameterIfUnused together with
                    // the variable service.
                    job.GetJobParameterNames().ForEach(x => job.DeleteJobParameterIfUnused(_variableService, x));
                }

                // Upgrade Report Providers
                if (_sourceReportRepositoryService != null &&
                    job.VerifyReportProviders(_sourceReportRepositoryService))
                {
                    // Saves the upgraded providers, then reads the job back so the returned model
                    // matches what is stored, including its new etag.
                    SaveJob(job);
                    saveJobModel = _databaseRepositoryService.GetJob(_jobType, jobNavModelRw.Id);
                    job = new JobModelRw(saveJobModel, jobNavModelRw.PathParts);
                }

                return job;
            }

            // Not limited to DataCollection: any job type other than StandardIntegration ends up
            // here.
            return new DataCollectionProjectModelRw(saveJobModel, jobNavModelRw.PathParts);
        }


        /// <inheritdoc />
        public void SaveJob(IProjectModelRw job)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = job.Id
            });

            // The model is saved with the ParentId and Name currently stored, so SaveJob never
            // moves or renames a job. Those changes go through Move and Rename.
            var saveProjectModel = job.ToSaveModel();
            var saveModel = _databaseRepositoryService.GetJob(_jobType, job.Id);

            // Needs a stored job with this id. It runs without taking _lock.
            saveProjectModel.ParentId = saveModel.ParentId;
            saveProjectModel.Name = saveModel.Name;

            _databaseRepositoryService.SetJob(_jobType, saveProjectModel);
        }

        public string SaveJobAs(IProjectModelRw job, string newName)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["id"] = job.Id,
                ["newName"] = newName
            });

            // Builds a new job from the model's contents. The source job is left unchanged.
            var saveProjectModel = job.ToSaveModel();
            lock (_lock)
            {
                // These lists are read with job.Type, while the stored source and the write below
                // use _jobType.
                var jobs = _databaseRepositoryService.GetJobs(job.Type);
                var navigations = _databaseRepositoryService.GetNavigation(job.Type);
                // Checks newName against jobs in the folder named by the model's ParentId,
                // ignoring letter case, before anything is written.
                CollisionCheck(DatabaseModelTypeEnumRw.Job, newName, saveProjectModel.ParentId, jobs, navigations);

                var saveModel = _databaseRepositoryService.GetJob(_jobType, job.Id);
                saveProjectModel.ParentId = saveModel.ParentId;
                // The new id and name turn the save into a new job in the source job's stored
                // folder.
                saveProjectModel.Id = Utility.CreateId();
                saveProjectModel.Name = newName;

                _databaseRepositoryService.SetJob(_jobType, saveProjectModel);
                // Saves the navigation list that was read above, unchanged.
                _databaseRepositoryService.SetNavigation(_jobType, navigations, true);
            }

            return saveProjectModel.Id;
        }

        /// <inheritdoc />
        public Task<byte[]> GetJobsExportZip(List<string> selectedItemIds)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["ids"] = selectedItemIds.ToDelimitedList(", ")
            });
            var importModel = GetExportModelForSelectedItems(selectedItemIds);
            // The repository builds the zip synchronously. Task.FromResult only fits the
            // task-returning signature.
            return Task.FromResult(_databaseRepositoryService.GetJobsExportAsZipBytes(_jobType, importModel));
        }

        /// <inheritdoc />
        public async Task ImportJobsZip(Stream zipStream, string parentId, bool overwrite)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["parentId"] = parentId
            });

            // Turns the zip contents into a migration model of navigation and job models, which
            // then goes through the same import path as a migration model passed in directly.
            var importModel = await _databaseRepositoryService.GetImportModelFromZipStream(_jobType, zipStream);

            await ImportMigrationModel(importModel, parentId, overwrite);
        }

        /// <inheritdoc />
        public async Task ImportMigrationModel(MigrationModelRw importModel, string parentId, bool overwrite)
        {
            _logger.LogCall(this, new Dictionary<string, string>
            {
                ["parentId"] = parentId
            });

            // Runs first, so every imported folder and job gets a new id and cannot overwrite an
            // existing item with the same id. Only name clashes remain to be checked.
            SetUniqueImportModelIds(importModel);

            // Without overwrite, any name clash throws ImportCollisionException before anything is
            // written. With overwrite, clashing items are replaced below.
            if (!overwrite)
            {
                //Check to see if a standard collision will occur
                CheckForImportCollision(importModel, parentId);
            }

            // Only the writing step is locked. The collision check above reads without the lock.
            lock (_lock)
            {
                ResolveImportModelConflicts(importModel, parentId);
            }

            // Called after all folders and jobs are written.
            _databaseRepositoryService.OnImportJobs();
        }

        /// <inheritdoc />
        public async Task SendJobsToWorkspace(List<string> selectedItemIds, string workspaceId)
        {
            // Exports the selection from this workspace, the same way as a zip download.
            var zipBytes = await GetJobsExportZip(selectedItemIds);

            // The target workspace's own services are used, so the import goes to that workspace's
            // database and not this one.
            var scope = _workspaceServiceScopeProvider.GetWorkspaceServiceProviderById(workspaceId);
            var databaseService = scope.GetService<IJobDatabaseServiceRw>();

            var databaseRepositoryService = scope.GetRequiredService<IDatabaseRepositoryServiceRw>();
            var navigationModels = databaseRepositoryService.GetNavigation(_jobType);
            // Looks for a root folder named exactly "Imports", case-sensitive, and creates one if
            // none exists.
            var importNavModel = navigationModels.FirstOrDefault(x => x.ParentId == null && x.Name == "Imports");
            var importNavId = importNavModel == null
                ? databaseService.Create(DatabaseModelTypeEnumRw.Folder, "Imports")
                : importNavModel.Id;

            // The subfolder name uses the local time with dots instead of colons, in the pattern
            // "Import_yyyy-MM-dd HH.mm.ss".
            var newImportName = $"Import_{DateTime.Now:yyyy-MM-dd HH.mm.ss}";
            // Every send goes into a new subfolder, so the top-level check for imported items is
            // made against an empty folder.
            var importFolderId = databaseService.Create(DatabaseModelTypeEnumRw.Folder, newImportName, importNavId);

            await using Stream memStream = new MemoryStream(zipBytes);
            // Imports without overwrite, so a clash ends in ImportCollisionException instead of
            // replacing items.
            await databaseService.ImportJobsZip(memStream, importFolderId, false);
        }


        /// <summary>
        /// Determine if an import collision will occur if a standard import is done
        /// </summary>
        /// <param name="importModel">A migration model</param>
        /// <param name="parentId">The parentId of the current project folder</param>
        /// <exception cref="ImportCollisionException">Thrown when a collision occurs</exception>
        private void CheckForImportCollision(MigrationModelRw importModel, string parentId)
        {
            // Names are compared case-sensitively here, unlike CollisionCheck.
            var navModels = _databaseRepositoryService.GetNavigation(_jobType);
            var saveProjectModels = _databaseRepositoryService.GetJobs(_jobType);
            // Each imported item adds at most one to its counter, because the two tests below need
            // opposite states of its ParentId.
            var jobCollisions = 0;
            var folderCollisions = 0;

            // A job with a parent is compared with jobs under the same ParentId. A top-level job,
            // with a null ParentId, is compared with jobs in the target folder.
            foreach (var importJob in importModel.SaveProjectModels)
            {
                //If a job named the same as the imported job is found in the same folder
                if (saveProjectModels.Any(x => x.ParentId == importJob.ParentId &&
                                               importJob.ParentId != null && x.Name == importJob.Name))
                {
                    jobCollisions++;
                }

                //If a job named the same as a top-level imported job is found in the target folder
                if (saveProjectModels.Any(x => x.ParentId == parentId &&
                                               importJob.ParentId == null && x.Name == importJob.Name))
                {
                    jobCollisions++;
                }
            }

            foreach (var importFolder in importModel.NavigationModels)
            {
                //If a folder named the same as the imported folder is found in the same parent folder
                if (navModels.Any(x => x.ParentId == importFolder.ParentId &&
                                       importFolder.ParentId != null && x.Name == importFolder.Name))
                {
                    folderCollisions++;
                }

                //If a folder named the same as a top-level imported folder is found in the target folder
                if (navModels.Any(x => x.ParentId == parentId &&
                                       importFolder.ParentId == null && x.Name == importFolder.Name))
                {
                    folderCollisions++;
                }
            }

            // The counts and the model go into the exception for the caller.
            if (jobCollisions > 0 || folderCollisions > 0)
                throw new ImportCollisionException(importModel, jobCollisions, folderCollisions);
        }

        /// <summary>
        /// Builds an export model from the selected ids. Selected folders become roots and bring
        /// their full subtrees. Directly selected jobs also become roots unless already included.
        /// Each job is added once, and each folder once.
        /// </summary>
        private MigrationModelRw GetExportModelForSelectedItems(List<string> selectedItemIds)
        {
            var allNavigationModels = _databaseRepositoryService.GetNavigation(_jobType);
            // Selected folders start the export list. Their descendants are added in the loop.
            var navigationModels = allNavigationModels.Where(model => selectedItemIds.Contains(model.Id)).ToList();

            var saveProjectModels = _databaseRepositoryService.GetJobs(_jobType);
            var selectedProjectModels = new List<ISaveProjectModelRw>();

            // Handle the selected items
            foreach (var id in selectedItemIds)
            {
                var folder = allNavigationModels.FirstOrDefault(model => model.Id == id);
                if (folder != null)
                {
                    // Clearing the parent makes the selected folder a root in the export, so an
                    // import places it under the target folder. The same object is in
                    // navigationModels, so the exported entry has the null parent too.
                    folder.ParentId = null;
                    // Expands the folder so its jobs and subfolders at every depth are exported
                    // with their own ParentIds, which keeps the inner structure.
                    var childItems = TreeBuild_Recurse(folder, saveProjectModels, allNavigationModels);
                    foreach (var child in childItems.Children.Flatten(x => x.Children).ToList())
                    {
                        if (child.Type == DatabaseModelTypeEnumRw.Job)
                        {
                            var childJob = _databaseRepositoryService.GetJob(_jobType, child.Id);
                            // Skips jobs already added through another selected folder.
                            if (!selectedProjectModels.Select(x => x.Id).ToList().Contains(childJob.Id))
                            {
                                selectedProjectModels.Add(childJob);
                            }
                        }
                        else if (child.Type == DatabaseModelTypeEnumRw.Folder)
                        {
                            var childFolder = allNavigationModels.FirstOrDefault(model => model.Id == child.Id);
                            if (childFolder != null)
                            {
                                // Skips folders already in the list, whether selected directly or
                                // reached through an earlier folder.
                                if (!navigationModels.Select(x => x.Id).ToList().Contains(childFolder.Id))
                                {
                                    navigationModels.Add(childFolder);
                                }
                            }
                        }
                    }
                }
                else if (!selectedProjectModels.Select(x => x.Id).ToList().Contains(id))
                {
                    var job = _databaseRepositoryService.GetJob(_jobType, id);
                    // A directly selected job is also exported as a root item, detached from its
                    // current folder, unless a selected folder listed before it already holds it.
                    job.ParentId = null;
                    selectedProjectModels.Add(job);
                }
            }

            // The export holds only the collected folders and jobs.
            return new MigrationModelRw
            {
                NavigationModels = navigationModels,
                SaveProjectModels = selectedProjectModels
            };
        }

        /// <summary>
        /// Sets all the Job and Folder Ids to a unique value
        /// We will use this when a standard import is performed
        /// </summary>
        /// <param name="importModel">An imported migration model</param>
        private void SetUniqueImportModelIds(MigrationModelRw importModel)
        {
            // Both lists are changed in place, so the caller's model carries the new ids.
            var saveNavModels = importModel.NavigationModels;
            var saveProjectModels = importModel.SaveProjectModels;

            //Generate a list of unique Ids for all nav and project models
            var dictionary = new Dictionary<string, string>();
            // Maps each old id to a new id. Keys are replaced if an id is met more than once, so
            // every old id ends with a single new id.
            foreach (var item in saveNavModels)
            {
                // Descendants of each folder are also mapped. This covers the jobs too, though the
                // job loop below gives each job another new id before any is used.
                dictionary[item.Id] = Utility.CreateId();

                foreach (var subItem in TreeBuild_Recurse(item, saveProjectModels, saveNavModels).Children
                             .Flatten(x => x.Children).ToList())
                {
                    dictionary[subItem.Id] = Utility.CreateId();
                }
            }

            // Jobs at the root of the import are mapped here as well, so every job has an entry.
            foreach (var item in saveProjectModels)
            {
                dictionary[item.Id] = Utility.CreateId();
            }

            //Replace the Ids with the new unique ones
            foreach (var item in saveNavModels)
            {
                // Ids and parent ids go through the same map, so parent links inside the import
                // still match. Example: folder "a" under "r" becomes "x" under "y" when r→y and
                // a→x.
                item.Id = dictionary[item.Id];
                if (item.ParentId != null)
                {
                    // A non-null ParentId must name a folder in the import, or the lookup throws
                    // KeyNotFoundException. Root items keep their null parent.
                    item.ParentId = dictionary[item.ParentId];
                }
            }

            foreach (var item in saveProjectModels)
            {
                item.Id = dictionary[item.Id];
                if (item.ParentId != null)
                {
                    item.ParentId = dictionary[item.ParentId];
                }
            }
        }

        ///<summary>When a standard collision occurs, automatically resolve the conflicts and replace existing files</summary>
        ///<param name="importMigrationModel">An imported migration model</param>
        ///<param name="parentId">The current project parentId when the import is being done</param>
        private void ResolveImportModelConflicts(MigrationModelRw importMigrationModel, string parentId)
        {
            // Replaces clashing items, then writes the import. Top-level imported folders and jobs
            // are given the target parentId. An existing folder or job of the same exact name in
            // that folder is deleted first, a folder with its whole subtree. Imported items below
            // the top level keep their remapped parents.
            var navModels = _databaseRepositoryService.GetNavigation(_jobType);
            // Only root folders of the import can clash with existing items. Their subfolders
            // point at new ids.
            var importNavigationModels =
                importMigrationModel.NavigationModels.Where(model => model.ParentId == null);
            var saveProjectModels = _databaseRepositoryService.GetJobs(_jobType);

            //Delete the existing folders and jobs when a collision occurs
            foreach (var importNavigationModel in importNavigationModels)
            {
                if (importNavigationModel.ParentId == null)
                {
                    importNavigationModel.ParentId = parentId;
                }

                // Exact, case-sensitive name match in the target folder, the same rule
                // CheckForImportCollision uses for top-level items.
                var existingNavigationModel = navModels.FirstOrDefault(x =>
                    x.ParentId == importNavigationModel.ParentId && x.Name == importNavigationModel.Name);

                if (existingNavigationModel != null)
                {
                    // Expands the existing folder so all its jobs and subfolders are removed
                    // before the folder is replaced.
                    var nModel = TreeBuild_Recurse(existingNavigationModel, saveProjectModels, navModels);
                    var children = nModel.Children.Flatten(x => x.Children).ToList();
                    foreach (var child in children)
                    {
                        if (child.Type == DatabaseModelTypeEnumRw.Job)
                        {
                            _databaseRepositoryService.DeleteJob(_jobType, child.Id);
                        }
                        else if (child.Type == DatabaseModelTypeEnumRw.Folder)
                        {
                            navModels.RemoveAll(model => model.Id == child.Id);
                        }
                    }

                    // Removes the clashing folder by parent and name, which drops every existing
                    // folder of that exact name in the target.
                    navModels.RemoveAll(model =>
                        model.ParentId == importNavigationModel.ParentId && model.Name == importNavigationModel.Name);
                }
            }

            // All imported folders are added after the clashes are removed, so the saved list has
            // only the imported copy of each replaced name.
            navModels.AddRange(importMigrationModel.NavigationModels);

            // Navigation is saved before any imported job is written.
            _databaseRepositoryService.SetNavigation(_jobType, navModels, true);

            // Only top-level jobs can clash. The job list was read before the folder deletions
            // above.
            var importSaveProjectModels = importMigrationModel.SaveProjectModels
                .Where(model => model.ParentId == null);

            foreach (var model in importSaveProjectModels)
            {
                if (model.ParentId == null)
                {
                    model.ParentId = parentId;
                }

                // Same exact-name rule as for folders. A matching existing job is deleted before
                // the import writes its own.
                var existingSaveProjectModel = saveProjectModels.FirstOrDefault(x =>
                    x.ParentId == model.ParentId && x.Name == model.Name);

                if (existingSaveProjectModel != null)
                {
                    _databaseRepositoryService.DeleteJob(_jobType, existingSaveProjectModel.Id);
                }
            }

            // Writes every imported job. Root jobs go into the target folder; the others keep
            // their remapped folder ids.
            foreach (var importModel in importMigrationModel.SaveProjectModels)
            {
                if (importModel.ParentId == null)
                {
                    importModel.ParentId = parentId;
                }

                _databaseRepositoryService.SetJob(_jobType, importModel);
            }
        }
    }
}

/*
 * Read-write counterpart for jobs and navigation trees. Every operation is scoped by a
 * JobTypeEnum, so one repository serves several job types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IDatabaseRepositoryServiceRw : IDisposable
{
    event Action<bool> OnNavigationUpdated;
    event Action<string> OnJobUpdated;

    void DeleteDatabase();

    List<SaveNavigationModel> GetNavigation(JobTypeEnum jobType);
    /// <summary>
    /// raiseEvent defaults to true; when false, the navigation is saved without raising
    /// OnNavigationUpdated.
    /// </summary>
    void SetNavigation(JobTypeEnum jobType, List<SaveNavigationModel> navigationModels, bool raiseEvent = true);
    List<StorageItem> GetJobsMetadata(JobTypeEnum jobType);
    List<ISaveProjectModelRw> GetJobs(JobTypeEnum jobType);
    ISaveProjectModelRw GetJob(JobTypeEnum jobType, string id);
    void SetJob(JobTypeEnum jobType, ISaveProjectModelRw job);
    void DeleteJob(JobTypeEnum jobType, string id);
    /// <summary>
    /// Export and import of jobs go through MigrationModelRw for the given job type.
    /// </summary>
    byte[] GetJobsExportAsZipBytes(JobTypeEnum jobType, MigrationModelRw exportMigrationModel);
    Task<MigrationModelRw> GetImportModelFromZipStream(JobTypeEnum jobType, Stream zipStream);
    void OnImportJobs();
}

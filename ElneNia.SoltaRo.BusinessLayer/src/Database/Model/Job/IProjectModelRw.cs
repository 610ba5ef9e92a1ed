/*
 * Contract for a project model with saved Id, Name, Etag and ParentId plus derived Type and
 * PathParts. It converts to a plugin save model and reloads state from another instance. It syncs
 * report worksheets through the source report service and plugin host, and exposes metadata typed
 * or raw. It also checks report providers against the repository service.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ISaveProjectModelRw = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.ISaveProjectModelRw;
using JobTypeEnum = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobTypeEnum;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;

public interface IProjectModelRw
{
    // Saved properties
    string Id { get; set; }
    string Name { get; set; }
    string Etag { get; set; }
    string ParentId { get; set; }

    // Synthesized properties
    JobTypeEnum Type { get; }
    List<string> PathParts { get; set; }

    void ReloadInitialState(IProjectModelRw newJob);

    ISaveProjectModelRw ToSaveModel();

    Task SyncReportWorksheets(
        ISourceReportService sourceReportService,
        IPluginServiceProviderHostRw pluginServiceProviderHost);
        
    /// <summary>
    /// T must be a class implementing ISerializableType with a parameterless constructor, and the
    /// result may be null.
    /// </summary>
    T? GetMetadata<T>() where T : class, ISerializableType, new();
    SerializableMetadataModel GetMetadata();
    
    bool VerifyReportProviders(ISourceReportRepositoryService sourceReportRepositoryService);
}

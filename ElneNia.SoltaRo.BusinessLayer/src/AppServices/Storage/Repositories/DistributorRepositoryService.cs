/*
 * Keeps one settings object per distributor in "Distributors/{DistributorID}.json", stored as a
 * one-element list. Construction makes sure each plugin distribution reported by
 * PluginFactoryService has stored settings, creating defaults where none are found. Reads return
 * the first element of each stored list, and the typed getter falls back to a fresh default
 * instance. Writes go through SetDistributorSettings under an audit object context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class DistributorRepositoryService : IDistributorRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;
    
    private readonly ILogger _logger;

    public DistributorRepositoryService(IRepositoryStorageService repositoryStorageService, IAuditService auditService, ILogger<IDistributorRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        
        _logger = LogUtils.GetLoggerOrDefault<IDistributorRepositoryService>(logger);
        ContextualLoggerUtils.LogConstruction(_logger, this);
        
        // Make sure all known plugins have a distribution with default settings configured.
        foreach (var distributionInfo in PluginFactoryService.GetPluginDistributionInfos())
        {
            // The existence check looks up the file by the distribution info's DistributionId.
            var model = _repositoryStorageService
                .GetItem<List<IDistributorSettings>>($"Distributors/{distributionInfo.DistributionId}.json")?
                .FirstOrDefault();
            
            if(model == null)
                SetDistributorSettings(Activator.CreateInstance(distributionInfo.DistributorType) as IDistributorSettings);
        }
    }

    public List<IDistributorSettings> GetAllDistributorSettings(bool enabledOnly = true)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "enabledOnly", enabledOnly.ToString()}
        });
        
        // Reads every item in the Distributors folder and keeps the first element of each stored
        // list.
        var ret = _repositoryStorageService
            .GetItems<List<IDistributorSettings>>("Distributors")
            .Select(x => x.FirstOrDefault()).ToList();

        return enabledOnly 
            ? ret.Where(x=>x.Enabled).ToList() 
            : ret;
    }

    public IDistributorSettings? GetDistributorSettings(string distributorId)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "distributorId", distributorId }
        });
        
        return _repositoryStorageService.GetItem<List<IDistributorSettings>>($"Distributors/{distributorId}.json")?.FirstOrDefault();
    }

    /// <summary>
    /// A new T supplies both the DistributorID to look up and the fallback, so missing or
    /// differently typed stored settings yield defaults that are not saved.
    /// </summary>
    public T GetDistributorSettings<T>() where T: class, IDistributorSettings, new()
    {
        // This method retrieves a distributors settings specific that is described by a class
        var instance = new T();
        var settingsId = instance.DistributorID;

        return GetDistributorSettings(settingsId) as T ?? instance;
    }

    public void SetDistributorSettings(IDistributorSettings setting)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "id", setting.DistributorID }
        });
        
        // Audited under the Datasource category with the object type "Distributor" and the
        // distributor's name.
        using (_auditService.SetObjectContext(ObjectCategoryEnum.Datasource, "Distributor", setting.DistributorName))
        {

            _repositoryStorageService.SetItem($"Distributors/{setting.DistributorID}.json",
                new List<IDistributorSettings>() { setting });
        }
    }
}

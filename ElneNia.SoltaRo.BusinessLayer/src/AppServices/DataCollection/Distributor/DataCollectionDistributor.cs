/*
 * Registers data collection as a distributor under the id "datacollection": rather than sending
 * output anywhere, it hands the single produced file to IDataCollectionService.RefreshInputForm
 * for its project. SetJobStepInfo has to run before Distribute, since it supplies the project id
 * that Distribute passes on; testing, tokenizing, error files and loading details do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Distributor;

public class DataCollectionDistributor : IDistributor
{
    private readonly IDataCollectionService _dataCollectionService;
    private string _projectId;
    public static string DistributorID => "datacollection";
    public static string DistributorName => "Data Collection";
    public string ID => DistributorID;
    public string Name => DistributorName;

    public DataCollectionDistributor(IDataCollectionService dataCollectionService)
    {
        _dataCollectionService = dataCollectionService;
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        // A missing ProjectId property yields an empty string, not null.
        _projectId = distributorMetadata.GetProperty("ProjectId", "");
    }

    public Task Test()
    {
        return Task.CompletedTask;
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
    }

    public DistributionDetails GetDistributionDetails()
    {
        // No distributor fields are stored, matching LoadFromDistributionDetails ignoring what it
        // is given.
        return new DistributionDetails(ID) { DistributorFields = new Dictionary<string, string>() };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
    }

    public Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken)
    {
        // Zero or several files throw, naming the count and project, so exactly one file reaches
        // the service.
        if (files.Count != 1) throw new Exception($"Expected 1 file, got '{files.Count}'. Project '{_projectId}'");
        var file = files.Single();
        // Runs synchronously; the returned task is already complete, and an exception from the
        // service reaches the caller directly rather than through the task.
        _dataCollectionService.RefreshInputForm(_projectId, job, file.OutputFileName, file.SourceStream);
        return Task.CompletedTask;
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    public async Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null)
    {
        // Always reports no connection error.
        return await Task.FromResult(string.Empty);
    }

    public void Dispose()
    {
    }
}

/*
 * Uploads each output of a job step to one SharePoint folder through the Graph drive client.
 * SetJobStepInfo reads the folder address, ExecuteTokenizer resolves its tokens, and Distribute
 * uploads file by file. GetDistributionDetails and LoadFromDistributionDetails keep that single
 * address under the OutputFilePath key, which differs from the step's SharePointFilePath.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;

/// <summary>
/// Uploads a job step's outputs into the SharePoint folder given by its full address
/// (SharePointFilePath), creating the folder when it is missing.
/// </summary>
public class SharePointDistributor : IDistributor
{
    public static string DistributorID => "sharepoint";
    public static string DistributorName => "SharePoint";
    public string ID => DistributorID;
    public string Name => DistributorName;

    private readonly SharePointDistributorSettings _settings;
    private readonly IOffice365ServiceFactory _office365ServiceFactory;

    public string OutputFilePath { get; set; }

    public SharePointDistributor(SharePointDistributorSettings settings, IOffice365ServiceFactory office365ServiceFactory)
    {
        _settings = settings;
        _office365ServiceFactory = office365ServiceFactory;
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        // A missing SharePointFilePath gives an empty string, which Distribute rejects.
        OutputFilePath = distributorMetadata.GetProperty("SharePointFilePath", "");
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        OutputFilePath = replacer.TokenizeText(OutputFilePath);
    }

    public DistributionDetails GetDistributionDetails()
    {
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string> { { "OutputFilePath", OutputFilePath } }
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        OutputFilePath = details.DistributorFields.GetValueOrDefault("OutputFilePath", "");
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files,
        ILogger logger, CancellationToken cancellationToken)
    {
        // This check runs before any upload, so a step without a folder fails without sending
        // anything.
        if (string.IsNullOrWhiteSpace(OutputFilePath))
        {
            throw new Exception("Missing SharePoint folder for step");
        }

        var client = new GraphDriveClient(_office365ServiceFactory, logger);
        // Files are uploaded in order, and cancellation is checked before each one, so files
        // already uploaded stay in place when the token fires.
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Outputs with no content are skipped rather than uploaded as empty files.
            if (!file.SourceStream.HasContent())
            {
                continue;
            }

            // The stream is rewound so the whole output is uploaded even if it was read before.
            file.SourceStream.Rewind();
            // The address is built per file from the folder and the output name, so every file
            // lands in the same folder under its own name.
            await client.CreateFolderAndFile(new SharePointUrl(OutputFilePath, file.OutputFileName), file.SourceStream);
        }
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    public Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null)
    {
        // Always reports no error; the settings are checked only in Test.
        return Task.FromResult(string.Empty);
    }

    public async Task Test()
    {
        _settings.CheckThrowValid();
        // Validates the settings, then checks the settings' test site folder, passing a NullLogger
        // because Test has no logger.
        await new GraphSharePointClient(_office365ServiceFactory, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance).CheckSiteFolderExists(_settings.TestSiteUrl);
    }

    public void Dispose()
    {
    }
}

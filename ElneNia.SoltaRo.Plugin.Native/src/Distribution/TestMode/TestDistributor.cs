/*
 * Writes a job step's output files into a local test folder instead of delivering them anywhere.
 * The constructor stamps the instance with a timestamp. SetJobStepInfo must then run to set
 * BasePath and StepName from the step metadata. Distribute copies each file stream into
 * BasePath\StepName. The test, tokenizer, error-file and connection hooks do nothing, and
 * GetDistributionDetails reports the two path values.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.Utils.Static;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;

public class TestDistributor : IDistributor
{
    private string? _recipientDirectory;
    public static string DistributorID => "testmode";
    public static string DistributorName => "Test Mode";

    public string ID => DistributorID;
    public string Name => DistributorName;
    public string BasePath { get; set; }
    public string StepName { get; set; }
    public string PathDate { get; }

    public TestDistributor(TestDistributorSettings settings)
    {
        // The sortable "s" format gives yyyy-MM-ddTHH:mm:ss. Replacing '-', 'T' and ':' yields
        // yyyy_MM_dd_HH_mm_ss, which has no colon and so stays valid as a Windows folder name.
        PathDate = DateTime.Now.ToString("s").Replace("-", "_").Replace("T", "_").Replace(":", "_");
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        // When no TestFolderName is supplied, the folder falls back to "Job Test " plus the
        // construction timestamp, so runs started in different seconds get separate folders.
        var testFolderName = distributorMetadata.GetProperty("TestFolderName", "");
        if (string.IsNullOrEmpty(testFolderName))
        {
            testFolderName = "Job Test " + PathDate;
        }
        StepName = distributorMetadata.GetProperty("StepName", "");
        // Example: an OutputFilePath of D:\out and no folder name give D:\out\Job Test
        // yyyy_MM_dd_HH_mm_ss. An empty OutputFilePath leaves a path relative to the working
        // directory.
        BasePath = Path.Combine(distributorMetadata.GetProperty("OutputFilePath", ""), testFolderName);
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
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>
            {
                { "StepName", StepName },
                { "BasePath", BasePath }
            }
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken)
    {
        // Relies on SetJobStepInfo having run first; while BasePath or StepName is still null,
        // Path.Combine throws ArgumentNullException.
        var testDirectory = Path.Combine(BasePath, StepName);

        if (!Directory.Exists(testDirectory))
        {
            Directory.CreateDirectory(testDirectory);
        }

        foreach (var file in files)
        {
            var targetFile = Path.Combine(_recipientDirectory ?? testDirectory, file.OutputFileName);

            if (string.IsNullOrEmpty(testDirectory))
            {
                throw new Exception("Missing output path for step");
            }

            if (!Directory.Exists(testDirectory))
            {
                Directory.CreateDirectory(testDirectory);
            }

            logger.LogDebug("Source file: " + file.OutputFileName);
            logger.LogDebug("target file: " + targetFile);

            // File.Create overwrites an existing file of the same name, so a repeated output name
            // keeps only the last copy. The stream is disposed at the end of each iteration.
            using var fs = File.Create(targetFile);
            // The second argument is the rewind flag of the ElneNia.Utils extension: the source is
            // rewound before the copy, and both streams after it.
            await file.SourceStream.CopyToAsync(fs, true);
            fs.Close();
        }
        
        logger.LogDebug("Copy success!");
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    public async Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger? logger = null)
    {
        return await Task.FromResult(string.Empty);
    }

    public void Dispose()
    {
    }
}

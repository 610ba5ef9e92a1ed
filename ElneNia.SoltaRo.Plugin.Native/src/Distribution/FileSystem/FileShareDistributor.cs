/*
 * Turns a step's stored OutputFilePath into a folder and writes each job output file into it as a
 * new file. SetJobStepInfo loads the path from step metadata, and ExecuteTokenizer then rewrites
 * it in place, so Distribute must run after tokenising or it writes to the untokenised path.
 * GetDistributionDetails and LoadFromDistributionDetails round-trip the same single field.
 * ConnectionError checks reachability on a tokenised copy of the path, so it can run before the
 * job does.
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

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;

/// <summary>
/// Copies the job's output files into the step's network folder ("OutputFilePath"), after its
/// tokens are replaced.
/// </summary>
public class FileShareDistributor : IDistributor
{
    public static string DistributorID => "file";
    public static string DistributorName => "Network Folder";

    public string ID => DistributorID;
    public string Name => DistributorName;
    /// <summary>
    /// Empty until SetJobStepInfo or LoadFromDistributionDetails runs; Distribute refuses to run
    /// while it is empty.
    /// </summary>
    public string OutputFilePath { get; set; } = string.Empty;

    public FileShareDistributor(FileShareDistributorSettings settings)
    {
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        OutputFilePath = distributorMetadata.GetProperty("OutputFilePath", "");
    }

    public Task Test()
    {
        return Task.CompletedTask;
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        // Replaces the stored path with its tokenised form, so a second call tokenises the already
        // expanded path again.
        OutputFilePath = replacer.TokenizeText(OutputFilePath);
    }

    public DistributionDetails GetDistributionDetails()
    {
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>
            {
                { "OutputFilePath", OutputFilePath }
            }
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        // A missing key leaves the path empty, which makes Distribute throw.
        OutputFilePath = details.DistributorFields.GetValueOrDefault("OutputFilePath", "");
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(OutputFilePath))
        {
            throw new Exception("Missing output path for step");
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // OutputFileName may hold subfolders, e.g. output path \\srv\out and name Q1/a.xlsx
            // give \\srv\out\Q1/a.xlsx, whose parent folders the next line creates.
            var targetFile = Path.Combine(OutputFilePath, file.OutputFileName);
            // Creates every missing folder level; the null-forgiving operator relies on the
            // combined path having a parent, which holds while OutputFilePath is non-empty.
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);

            logger.LogDebug("target file: " + targetFile);

            // Rewinds so the copy starts at the first byte whatever position earlier readers left;
            // File.Create truncates any existing target file.
            file.SourceStream.Rewind();
            // The await using closes each target file at the end of its loop pass, before the next
            // file is opened.
            await using var fs = File.Create(targetFile);
            await file.SourceStream.CopyToAsync(fs, cancellationToken);
        }

        logger.LogDebug("Copy success!");
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    /// <summary>
    /// A path that still holds tokens can't be checked until the job runs.
    /// </summary>
    public Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger? logger = null)
    {
        // Tokenises a copy and leaves OutputFilePath unchanged, so this check can run before
        // ExecuteTokenizer.
        var path = tokenReplacer.TokenizeText(OutputFilePath);
        if (string.IsNullOrEmpty(path) || tokenReplacer.ContainsTokens(path))
        {
            return Task.FromResult(string.Empty);
        }

        try
        {
            // Creating the folder doubles as the reachability check, so a passing check leaves the
            // folder in place; an existing folder is left as it is.
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Network folder can't be reached");
            return Task.FromResult($"{DistributorName}: Unable to reach '{path}'.");
        }

        // An empty string means no error.
        return Task.FromResult(string.Empty);
    }

    public void Dispose()
    {
    }
}

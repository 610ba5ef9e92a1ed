/*
 * Holds one Google Drive destination and uploads a job's output files to it. The destination is
 * three values: the account to impersonate, a drive id and a folder path. They are filled from the
 * job step metadata or restored from stored DistributionDetails, and ExecuteTokenizer can then
 * replace tokens in them. Test, ConnectionError and Distribute each build a SheetsDriveService
 * from the settings' key JSON and application name together with the current ImpersonateEmail.
 * Distribute copies each file with content into a fresh stream and passes it to the service with a
 * target Drive type.
 */
using Aspose.Cells.Drawing;
using Google;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Google.Services;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;

public class SheetsDistributor : IDistributor
{
    private readonly SheetsDistributorSettings _sheetSettings;
    public static string DistributorID => "sheets";

    public static string DistributorName => "Google Drive";
    public string Name => DistributorName;
    public string ID => DistributorID;
    public string? ImpersonateEmail { get; set; }
    public string? FolderPath { get; set; }
    public string? DriveId { get; set; }


    public SheetsDistributor(SheetsDistributorSettings sheetSettings)
    {
        _sheetSettings = sheetSettings;
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        // The impersonated account is read from the "EmailTo" key. Any key that is absent falls
        // back to an empty string.
        var impersonateEmail = distributorMetadata.GetProperty("EmailTo", "");
        var driveId = distributorMetadata.GetProperty("DriveId", "");
        var folderPath = distributorMetadata.GetProperty("FolderPath", "");

        ImpersonateEmail = impersonateEmail;
        FolderPath = folderPath;
        DriveId = driveId;
    }

    public async Task Test()
    {
        // Validating first means a missing key or application name fails with its own message
        // before any service is built.
        _sheetSettings.CheckThrowValid();
        var service = new SheetsDriveService(_sheetSettings.KeyJson, _sheetSettings.ApplicationName, ImpersonateEmail);
        // Listing folders from an empty path works as a connectivity probe, and its result is
        // discarded.
        await service.GetFolders("", null);
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        ImpersonateEmail = replacer.TokenizeText(ImpersonateEmail);
        FolderPath = replacer.TokenizeText(FolderPath);
        DriveId = replacer.TokenizeText(DriveId);
    }

    public DistributionDetails GetDistributionDetails()
    {
        // These keys match the ones LoadFromDistributionDetails reads back, where an absent key
        // becomes an empty string.
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>()
            {
                {"ImpersonateEmail",ImpersonateEmail!},
                {"FolderPath",FolderPath!},
                {"DriveId",DriveId!}
            }
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        ImpersonateEmail = details.DistributorFields.GetValueOrDefault("ImpersonateEmail", "");
        FolderPath = details.DistributorFields.GetValueOrDefault("FolderPath", "");
        DriveId = details.DistributorFields.GetValueOrDefault("DriveId", "");
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken)
    {
        // One service, bound to the impersonated account, is shared by every file in the list.
        var service = new SheetsDriveService(_sheetSettings.KeyJson, _sheetSettings.ApplicationName, ImpersonateEmail);
        foreach (var file in files)
        {
            var outputPath = file.OutputFileName;
            if (string.IsNullOrEmpty(outputPath))
            {
                // Throwing here stops the loop, so files earlier in the list have already been
                // uploaded.
                throw new Exception("Missing output path for step");
            }

            // Files without content are skipped without any message.
            if (file.SourceStream.HasContent())
            {
                using var outputStream = streamFactory.CreateStream();
                // The source is rewound so its whole content is copied even after an earlier read.
                // The output is then rewound so the upload starts at byte zero.
                file.SourceStream.Rewind();
                file.SourceStream.CopyTo(outputStream, true);
                outputStream.Rewind();

                // mimeType, taken from the output file name, stays the content type of the upload,
                // while driveType is the requested type in Drive. For example, an XLSX file named
                // "report.xlsx" keeps the MIME type found for ".xlsx" as its content type but is
                // given the Google spreadsheet type as its target.
                var mimeType = ContentTypeUtil.Instance.GetMimeType(file.OutputFileName);
                var driveType = mimeType;
                if (file.FileType == JobStepOutputFileType.XLSX)
                {
                    driveType = "application/vnd.google-apps.spreadsheet";
                }
                else if (file.FileType == JobStepOutputFileType.PowerPoint)
                {
                    driveType = "application/vnd.google-apps.presentation";
                }
                

                await service.CreateOrUpdateFile(DriveId, FolderPath, outputPath, driveType, outputStream, mimeType!);
            }
        }

        logger.LogDebug("Copy success!");
    }

    public void SendErrorsFile(string errorsFile)
    {
        
    }

    public async Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null)
    {
        try
        {
            // While the email still holds unreplaced tokens, the real account is unknown, so the
            // check is skipped and reported as no error.
            if (tokenReplacer.ContainsTokens(ImpersonateEmail))
            {
                return string.Empty;
            }
            
            var service = new SheetsDriveService(_sheetSettings.KeyJson, _sheetSettings.ApplicationName, ImpersonateEmail);
            await service.Test();
        }
        catch
        {
            return "Google Sheets: Unable to connect.";
        }

        return string.Empty;

    }

    public void Dispose()
    {
    }
}

/*
 * Runs the Google plugin's distributor and report provider against an in-process drive server from
 * GoogleDriveStandIn. The assertions read that server's files, parents, MIME types, contents and
 * signed-in users directly. InitializeAsync points SheetsDriveService.BaseUrl at the server and
 * builds service-account key JSON around a freshly generated RSA key, with the token endpoint on
 * the same server, so authentication never leaves the process. The settings checks and the
 * missing-base-folder error are tested as well.
 */
using System.Security.Cryptography;
using ClosedXML.Excel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;
using ElneNia.SoltaRo.Plugin.Google.Plugin;
using ElneNia.SoltaRo.Plugin.Google.Services;
using ElneNia.SoltaRo.Plugin.Google.SourceReportProvider;
using ElneNia.Utils.Service;
using GoogleDrive;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Google.Tests;

public class GoogleJobsTests : IAsyncLifetime
{
    private GoogleDriveStandIn _drive;
    private string _keyJson;
    private IPluginServiceProvider _plugin;

    public async Task InitializeAsync()
    {
        _drive = await GoogleDriveStandIn.StartAsync();
        // BaseUrl is static and is set before any distributor or provider is created, so every
        // client built in these tests uses this server.
        SheetsDriveService.BaseUrl = _drive.BaseUrl;
        // A new 2048-bit key is generated for each test and exported as PKCS#8 PEM, the form the
        // private_key field of service-account key JSON holds.
        using var rsa = RSA.Create(2048);
        _keyJson = JsonConvert.SerializeObject(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "reports", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "reports@reports.iam.example",
            ["client_id"] = "1", ["token_uri"] = _drive.BaseUrl + "token"
        });
        // The provider is built with null services and a null logger.
        _plugin = new GoogleFactoryProvider().CreateServiceProvider(null, NullLogger.Instance);
    }

    public async Task DisposeAsync() => await _drive.DisposeAsync();

    /// <summary>
    /// Builds an in-memory xlsx with a Budget sheet holding a1 in A1. ToArray copies out all bytes
    /// regardless of the stream position, so no rewind is needed.
    /// </summary>
    private static byte[] Xlsx(string a1)
    {
        using var book = new XLWorkbook();
        book.AddWorksheet("Budget").Cell("A1").Value = a1;
        var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task A_drive_step_uploads_xlsx_as_a_sheet_and_other_files_as_they_are_into_its_folder_as_the_impersonated_user()
    {
        var settings = new SheetsDistributorSettings { Enabled = true, ApplicationName = "SoltaRo", KeyJson = _keyJson };
        using var distributor = _plugin.CreateDistributor(settings, NullLogger.Instance);
        // The job step names, under EmailTo, the user to act as, and a slash-separated FolderPath
        // whose folders are created nested, as the parent check below shows.
        distributor.SetJobStepInfo(new PropertyStorageBag(new SavePropertyStorageBag
        {
            Id = SheetsDistributor.DistributorID,
            Settings = new() { ["EmailTo"] = "ann@contoso.example", ["FolderPath"] = "Reports/2024" }
        }));

        // Distributing twice checks that the second run updates the existing files: Single fails
        // on duplicates, and A1 must end up holding second.
        foreach (var version in new[] { "first", "second" })
        {
            await distributor.Distribute(new StreamFactory(), null, null,
            [
                new SendFile { OutputFileName = "Sales.xlsx", SourceStream = new MemoryStream(Xlsx(version)), FileType = JobStepOutputFileType.XLSX },
                new SendFile { OutputFileName = "Notes.pdf", SourceStream = new MemoryStream("%PDF-1.4"u8.ToArray()), FileType = JobStepOutputFileType.PDF }
            ], NullLogger.Instance, default);
        }

        // The inner folder's parent must be the Reports folder, so the path was created as a chain
        // and not as one folder name.
        var year = _drive.Files.Single(x => x.Name == "2024" && x.Parent == _drive.Files.Single(y => y.Name == "Reports").Id);
        var sheet = _drive.Files.Single(x => x.Name == "Sales.xlsx");
        Assert.Equal(year.Id, sheet.Parent);
        // The xlsx is stored converted to a Google spreadsheet, while the PDF keeps its own MIME
        // type.
        Assert.Equal("application/vnd.google-apps.spreadsheet", sheet.MimeType);
        Assert.Equal("second", new XLWorkbook(new MemoryStream(sheet.Content)).Worksheet(1).Cell("A1").GetString());
        Assert.Equal("application/pdf", _drive.Files.Single(x => x.Name == "Notes.pdf").MimeType);
        // Every request signed in as the EmailTo user and as no one else.
        Assert.Equal("ann@contoso.example", Assert.Single(_drive.SignedInAs.Distinct()));
    }

    [Fact]
    public async Task Google_drive_as_a_report_source_lists_its_base_folder_and_loads_a_sheet_as_a_workbook()
    {
        // Reports gets one subfolder (Archive) and one spreadsheet (Budget) holding Revenue.
        var reports = _drive.Add("root", "Reports", GoogleDriveStandIn.FolderType);
        _drive.Add(reports.Id, "Archive", GoogleDriveStandIn.FolderType);
        _drive.Add(reports.Id, "Budget", SheetsDriveService.SpreadsheetMimeType, Xlsx("Revenue"));
        var provider = _plugin.CreateReportProvider(new GoogleDriveReportProviderSettings
        {
            Enabled = true, ApplicationName = "SoltaRo", KeyJson = _keyJson, UserEmail = "ann@contoso.example", BaseFolder = "Reports"
        }, NullLogger.Instance);

        // Listings are relative to BaseFolder, so Archive is the only folder and Budget the only
        // file.
        Assert.Equal("Archive", Assert.Single(await provider.GetFolders()).Name);
        var file = Assert.Single(await provider.GetFiles());
        var loaded = await provider.LoadWorkbook(new StreamFactory(), file);

        // The spreadsheet's drive name is used as the report file name, with no extension added.
        Assert.Equal("Budget", loaded.ReportFile.Filename);
        Assert.Equal("Revenue", loaded.Workbook.Worksheets[0].Cells["A1"].StringValue);
    }

    [Fact]
    public async Task Settings_without_a_key_or_name_and_a_missing_base_folder_are_refused()
    {
        // The distributor without KeyJson and the provider without ApplicationName both fail
        // CheckThrowValid with a plain Exception.
        Assert.Throws<Exception>(() => new SheetsDistributorSettings { Enabled = true, ApplicationName = "SoltaRo" }.CheckThrowValid());
        Assert.Throws<Exception>(() => new GoogleDriveReportProviderSettings { KeyJson = _keyJson }.CheckThrowValid());

        // Creating the provider succeeds even though the folder does not exist. Only
        // TestConnection looks the folder up.
        var provider = _plugin.CreateReportProvider(new GoogleDriveReportProviderSettings
        {
            ApplicationName = "SoltaRo", KeyJson = _keyJson, BaseFolder = "Missing"
        }, NullLogger.Instance);
        var error = await Assert.ThrowsAsync<Exception>(provider.TestConnection);
        Assert.Contains("base folder not found", error.Message);
    }
}

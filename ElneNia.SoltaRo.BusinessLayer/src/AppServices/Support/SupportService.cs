/*
 * Collects support material and uploads it to the support server: the latest repository backup,
 * one job run's history database, or the install's Logs folder. Each send reads the licence key,
 * builds the payload as a zip byte array in memory, and POSTs it as multipart form data with the
 * key in the query string. The send returns the server's response body as text. GetAppLogsZip
 * builds the log zip that SendAppLogsToSupport uploads. ClearAppLogs deletes the same Logs folder,
 * which GetLogFolder derives from the bootstrapper's install path.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Support
{
    public class SupportService : ISupportService
    {
        private readonly IServerLicenseProvider _licensingService;
        private readonly IRepositoryBackupService _repositoryBackupService;
        private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
        private readonly IJobHistoryDatabaseRepositoryService _jobHistoryDatabaseRepositoryService;
        private readonly ILogger<ISupportService> _logger;

        public SupportService(IServerLicenseProvider licensingService, IRepositoryBackupService repositoryBackupService, IBootstrapperSettingsService bootstrapperSettingsService, IJobHistoryDatabaseRepositoryService jobHistoryDatabaseRepositoryService = null, ILogger<ISupportService> logger = null)
        {
            _licensingService = licensingService;
            _repositoryBackupService = repositoryBackupService;
            _bootstrapperSettingsService = bootstrapperSettingsService;
            // Left null when the caller omits this optional argument; only SendHistoryToSupport
            // uses it.
            _jobHistoryDatabaseRepositoryService = jobHistoryDatabaseRepositoryService;
            // A missing logger leaves _logger null, because the null-conditional call is skipped.
            _logger = logger?.GetLoggerOrDefault<ISupportService>();
        }

        /// <summary>
        /// Sends the backup file to the vendor's support server
        /// </summary>
        /// <returns></returns>
        public async Task<string> SendBackupToSupport()
        {
            // The licence key is placed unencoded into the upload URL's query string below.
            var key = _licensingService.GetLicense().LicenseKey;
            var filePath = _repositoryBackupService.GetLatestBackup();
            // The whole backup is loaded into memory as one zip byte array before any network call
            // is made.
            var buffer = _repositoryBackupService.GetBackupFileAsZip(filePath);

            using var client = new HttpClient();
            // The multipart boundary is built from the current local time in invariant culture, so
            // it changes with every request.
            using var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            // The payload goes in a single form field named "files", and the backup's path serves
            // as the file name.
            content.Add(new StreamContent(new MemoryStream(buffer)), "files", filePath);

           using var response = await client.PostAsync($"https://updates.vendor.example/almefen/api/Support/Upload?key={key}", content);
           // PostAsync does not throw on an error status, so a failed upload still returns the
           // server's body text to the caller.
           return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Sends the zipped execution database of one run to the vendor's support server
        /// </summary>
        public async Task<string> SendHistoryToSupport(string executionId)
        {
            var key = _licensingService.GetLicense().LicenseKey;
            // The upload name is the execution id plus ".zip", so id "abc" is sent as "abc.zip".
            var filePath = $"{executionId}.zip";
            // The database is taken from History storage, so only runs kept in history can be
            // sent.
            var buffer = _jobHistoryDatabaseRepositoryService.GetJobExecutionDatabaseFileAsZip(executionId, JobDatabaseStorageType.History);

            using var client = new HttpClient();
            using var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            content.Add(new StreamContent(new MemoryStream(buffer)), "files", filePath);

            using var response = await client.PostAsync($"https://updates.vendor.example/almefen/api/Support/Upload?key={key}", content);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Sends the zipped application logs to the vendor's support server
        /// </summary>
        /// <returns></returns>
        public async Task<string> SendAppLogsToSupport()
        {
            var key = _licensingService.GetLicense().LicenseKey;
            // The name is stamped with local time, using dots between hour, minute and second.
            var filePath = $"SoltaRo_Logs_{DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip";
            var buffer = GetAppLogsZip();

            using var client = new HttpClient();
            using var content = new MultipartFormDataContent("Upload----" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            content.Add(new StreamContent(new MemoryStream(buffer)), "files", filePath);

            using var response = await client.PostAsync($"https://updates.vendor.example/almefen/api/Support/Upload?key={key}", content);
            return await response.Content.ReadAsStringAsync();
        }

        public void ClearAppLogs()
        {
            // Removes the whole Logs folder, not just its files.
            FileStorageService.DeleteDirectory(GetLogFolder());
        }

        /// <summary>
        /// The Logs folder of the install, where the program writes its log.
        /// </summary>
        private string GetLogFolder() => Path.Combine(_bootstrapperSettingsService.GetInstallPath(), "Logs");

        public byte[] GetAppLogsZip()
        {
            var logFolder = GetLogFolder();
            byte[] retVal;
            using var compressedFileStream = new MemoryStream();

            //Create an archive and store the stream in memory.
            using (var zipArchive = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, true))
            {
                // The archive was opened with leaveOpen true, so disposing it at the end of this
                // block finishes the zip while the memory stream stays readable below.
                zipArchive.CreateEntryFromDirectory(logFolder, "");
            }

            compressedFileStream.Flush();
            compressedFileStream.Rewind();
            // MemoryStream.ToArray copies every written byte whatever the stream position.
            retVal = compressedFileStream.ToArray();
            return retVal;
        }
    }
}

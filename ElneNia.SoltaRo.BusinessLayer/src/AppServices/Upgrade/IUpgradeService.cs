/*
 * Lists, deletes, downloads and uploads application versions; listing and downloading take the JS
 * runtime from the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;

public interface IUpgradeService
{
    Task<List<VersionModel>> GetAllVersions(IJSRuntime jsRuntime);

    Task DeleteVersion(string version);
    
    /// <summary>
    /// Download progress can be reported through an optional handler, which is null by default.
    /// </summary>
    Task DownloadVersion(IJSRuntime jsRuntime, string version, string filename,
                         HttpClientDownloadWithProgress.ProgressChangedHandler progressChangedHandler = null);

    void UploadVersion(Stream zipFile, string filename);
}

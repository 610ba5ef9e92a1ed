/*
 * Edits a job's static burst sets, where each set pairs a value for every burst parameter with a
 * contact. The sets live in the job's static burst metadata. Every change (add, delete, Excel
 * import) edits that metadata list first, then calls LoadBurstSets and StateHasChanged so the
 * displayed copy follows it. Import reads the first visible worksheet, with a header row, and
 * replaces all sets. Export writes the parameter names plus "Contact" as headers and one row per
 * set. JavaScript receives a .NET reference once, so it can call UploadBurstSetFile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Aspose.Cells;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components;

public partial class StaticBurstSets
{
    /// <summary>
    /// Created on the first parameter pass and kept afterward, so the script is handed a single
    /// reference however often parameters are set again.
    /// </summary>
    private DotNetObjectReference<StaticBurstSets> _dotNetObjectReference;

    [Parameter] public JobModelRw Job { get; set; }

    [Inject] private IJSRuntime JsRuntime { get; set; }

    [Inject] private IContactService _contactService { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private IDebugSettingsService _debugSettingsService { get; set; }

    /// <summary>
    /// A snapshot rebuilt by LoadBurstSets from the metadata list; changes made only here are lost
    /// at the next reload.
    /// </summary>
    public List<SaveBurstSetModel> BurstSetModels { get; set; } = [];
    public JobBurstStaticMetadata JobBurstStaticMetadataInstance { get; set; }
    public List<string> BurstParameterNames { get; set; }
    public List<ContactSelectViewModel> Contacts { get; set; }

    /// <summary>
    /// The parameter names joined with ", ", for example "Region, Year", so its value changes
    /// whenever the parameter list does.
    /// </summary>
    public string TreeListKey { get; set; }

    protected override void OnInitialized()
    {
        Contacts = _contactService.GetContacts()
            .Select(x => new ContactSelectViewModel(x.Id, x.Name))
            .ToList();
        // The metadata object is read once here; every later reload copies from this same
        // instance.
        JobBurstStaticMetadataInstance = Job.GetMetadata<JobBurstStaticMetadata>();

        base.OnInitialized();
    }

    protected override async Task OnParametersSetAsync()
    {
        try
        {
            LoadBurstSets();

            // Skips the script call on later parameter passes, once the reference exists.
            if (_dotNetObjectReference is null)
            {
                _dotNetObjectReference = DotNetObjectReference.Create(this);
                await JsRuntime.InvokeAsync<object>("setBurstSetInstance", _dotNetObjectReference);
            }

            await base.OnParametersSetAsync();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Rebuilds the parameter names, their joined key and the set list, in that order, from the job
    /// and the stored metadata instance.
    /// </summary>
    private void LoadBurstSets()
    {
        BurstParameterNames = Job.GetBurstParameterNames().ToList();
        TreeListKey = BurstParameterNames.ToDelimitedList(", ");

        BurstSetModels = JobBurstStaticMetadataInstance.BurstSets.ToList();
    }

    public void OnAddSet()
    {
        try
        {
            JobBurstStaticMetadataInstance.BurstSets.Add(new SaveBurstSetModel());
            LoadBurstSets();

            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    #region XML
    [JSInvokable]
    public Task UploadBurstSetFile(string filename)
    {
        // Outside QA mode the call returns at once and the file is never opened.
        if (!_debugSettingsService.IsQAMode)
            return Task.CompletedTask;

        var document = new Workbook(filename);
        LoadBurstSetFile(document);

        return Task.CompletedTask;
    }
    #endregion

    #region Excel
    public async Task OnImport(InputFileChangeEventArgs obj)
    {
        try
        {
            // Save to memory
            var ms = new MemoryStream();
            // A file larger than 200,000,000 bytes makes the stream throw; the catch below shows
            // that as an error.
            await using var readStream = obj.File.OpenReadStream(maxAllowedSize: 200000000);

            var read = 0;
            var totalRead = 0;
            var buffer = new byte[10240];
            // Copies in 10 KB chunks until ReadAsync returns 0 at end of stream.
            while ((read = await readStream.ReadAsync(buffer)) != 0)
            {
                totalRead += read;
                // Save to memory stream
                await ms.WriteAsync(buffer, 0, read);
            }

            var document = AsposeUtils.LoadWorkbook(ms);
            var worksheet = document.Worksheets.Where(ws => ws.VisibilityType == VisibilityType.Visible)
                .FirstOrDefault();
            if (worksheet is null)
                return;

            // Exports from cell (0,0) through the last used cell, with the first row as column
            // names. For example, a last cell at row 9, column 2 gives 10 rows by 3 columns, so 9
            // data rows.
            var dt = worksheet.Cells.ExportDataTable(0, 0, worksheet.Cells.LastCell.Row + 1,
                worksheet.Cells.LastCell.Column + 1, true);

            // Replaces every existing set rather than merging, and passes "," as the separator.
            JobBurstStaticMetadataInstance.BurstSets = BurstSetUtils.LoadFromDataTable(dt, ",", _contactService);
            LoadBurstSets();

            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Repeats OnImport's sheet handling but has no catch, so exceptions go back to the JavaScript
    /// caller.
    /// </summary>
    private void LoadBurstSetFile(Workbook workbook)
    {
        var worksheet = workbook.Worksheets.Where(ws => ws.VisibilityType == VisibilityType.Visible)
            .FirstOrDefault();
        if (worksheet is null)
            return;

        var dt = worksheet.Cells.ExportDataTable(0, 0, worksheet.Cells.LastCell.Row + 1,
            worksheet.Cells.LastCell.Column + 1, true);

        JobBurstStaticMetadataInstance.BurstSets = BurstSetUtils.LoadFromDataTable(dt, ",", _contactService);
        LoadBurstSets();

        StateHasChanged();
    }

    public void OnExport()
    {
        try
        {
            // ToDictionary throws if two contacts share an Id; the catch then shows the error and
            // no file is saved.
            var contactDic = Contacts.ToDictionary(x => x.Id, x => x.Name);

            var wb = new Workbook();
            var ws = wb.Worksheets[0];

            var tableHeaders = new List<string>();
            foreach (var t in BurstParameterNames)
            {
                tableHeaders.Add(t);
            }
            tableHeaders.Add("Contact");
            ws.Cells.ImportArray(tableHeaders.ToArray(), 0, 0, false);

            var row = 1;
            foreach (var set in BurstSetModels)
            {
                var tableRow = new List<string>();
                foreach (var column in BurstParameterNames)
                {
                    // A parameter the set lacks leaves a null cell. Semicolons become commas, so
                    // "A;B" is written as "A,B", matching the "," separator that import uses.
                    tableRow.Add(set.GetParameter(column)?.Value.GetValue()
                        .Replace(";", ","));
                }

                // A contact Id not found among the loaded contacts leaves the Contact cell null.
                tableRow.Add(contactDic.GetValueOrDefault(set.ContactId));
                ws.Cells.ImportArray(tableRow.ToArray(), row, 0, false);
                row++;
            }

            var ms = new MemoryStream();
            wb.Save(ms, SaveFormat.Xlsx);
            ms.Rewind();
            // ToArray returns the whole stream content whatever the current position is.
            var bytes = ms.ToArray();
            FileExporter.Save(JsRuntime, bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "burstsets.xlsx");
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }
    #endregion

    #region Delete Set

    private async Task OnDeleteSet(SaveBurstSetModel burstSetModel)
    {
        try
        {
            // If the user declines, the list stays untouched and nothing re-renders.
            var confirm = await _notificationService.ShowConfirm("Delete Set",
                "Are you sure you want to delete this burst set?");
            if (!confirm) return;

            // Removes the first matching entry from the metadata list; the displayed copy is then
            // rebuilt from it.
            JobBurstStaticMetadataInstance.BurstSets.Remove(burstSetModel);
            LoadBurstSets();

            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    #endregion
}

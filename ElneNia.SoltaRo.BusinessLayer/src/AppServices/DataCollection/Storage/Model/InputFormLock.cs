/*
 * InputFormLockFile is a serialized lock record for a form, stamped with the local creation time.
 * InputFormLock is a disposable handle whose Dispose asks the data collection service to unlock
 * that form, so a using block releases it.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

[SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
public class InputFormLockFile
{
    public InputFormLockFile()
    {
    }

    public InputFormLockFile(string formId)
    {
        Id = formId;
    }

    [JsonProperty]
    public string Id { get; set; }

    /// <summary>
    /// Set when the object is constructed; when Newtonsoft.Json loads a stored record, the saved
    /// value replaces it.
    /// </summary>
    [JsonProperty]
    public DateTime DateCreate { get; set; } = DateTime.Now;
}

public class InputFormLock : IDisposable
{
    private readonly IDataCollectionService _dataCollectionService;

    /// <summary>
    /// The constructor does not take the lock; it only records what Dispose will release.
    /// </summary>
    public InputFormLock(string projectId, string formId, string contactId, IDataCollectionService dataCollectionService)
    {
        _dataCollectionService = dataCollectionService;
        ProjectId = projectId;
        FormId = formId;
        ContactId = contactId;
    }

    public string ProjectId { get; }
    public string FormId { get; }
    public string ContactId { get; }

    public void Dispose()
    {
        _dataCollectionService.UnlockForm(ProjectId, FormId);
    }
}

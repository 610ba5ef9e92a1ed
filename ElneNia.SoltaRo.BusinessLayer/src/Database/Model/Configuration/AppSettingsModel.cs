using System;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

/// <summary>
/// Represents the application-wide settings, such as display limits and the default numeric format.
/// </summary>
public class AppSettingsModel
{
    /// <summary>
    /// Cloned from the saved settings at construction; ToSaveModel and Clone hand out further
    /// clones, while GetMetadata returns this live instance.
    /// </summary>
    private readonly SerializableMetadataModel _serializableMetadata;

    /// <summary>
    /// Gets or sets the maximum number of journal entries to display.
    /// </summary>
    public int MaxJournalEntriesToDisplay { get; set; }

    /// <summary>
    /// Gets or sets the default format used to display numeric values.
    /// </summary>
    public string DefaultNumericFormat { get; set; }

    private readonly object _lock = new();

    /// <summary>
    /// Creates the settings model from its saved representation.
    /// </summary>
    public AppSettingsModel(SaveAppSettingsModel saveAppSettingsModel)
    {
        // Null input raises ArgumentException rather than ArgumentNullException.
        if (saveAppSettingsModel == null) throw new ArgumentException("saveAppSettingsModel cannot be null.");

        DefaultNumericFormat = saveAppSettingsModel.DefaultNumericFormat;
        MaxJournalEntriesToDisplay = saveAppSettingsModel.MaxJournalEntriesToDisplay;
        _serializableMetadata = saveAppSettingsModel.Metadata.Clone();
    }

    /// <summary>
    /// Reloads the initial state of the settings model.
    /// </summary>
    public void ReloadInitialState(AppSettingsModel appSettingsModel)
    {
        if (appSettingsModel == null) throw new ArgumentException("saveAppSettingsModel cannot be null.");
        // MaxJournalEntriesToDisplay and DefaultNumericFormat are restored; the metadata keeps
        // its current value.
        MaxJournalEntriesToDisplay = appSettingsModel.MaxJournalEntriesToDisplay;
        DefaultNumericFormat = appSettingsModel.DefaultNumericFormat;
    }

    /// <summary>
    /// Converts the current settings into their saved representation. The conversion is thread-safe.
    /// </summary>
    public SaveAppSettingsModel ToSaveModel()
    {
        // The lock covers only building the save model; property setters do not take it, so it
        // does not stop concurrent writes.
        lock (_lock)
        {
            return new SaveAppSettingsModel
            {
                MaxJournalEntriesToDisplay = MaxJournalEntriesToDisplay,
                DefaultNumericFormat = DefaultNumericFormat,
                Metadata = _serializableMetadata.Clone()
            };
        }
    }

    /// <summary>
    /// Retrieves an instance of the specified metadata type. The operation is thread-safe.
    /// </summary>
    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        lock (_lock)
        {
            return _serializableMetadata.GetMetadata<T>();
        }
    }

    /// <summary>
    /// Retrieves the serialized metadata of the settings. The operation is thread-safe.
    /// </summary>
    public SerializableMetadataModel GetMetadata()
    {
        lock (_lock)
        {
            return _serializableMetadata;
        }
    }

    /// <summary>
    /// Creates a copy of the settings model through its saved representation.
    /// </summary>
    public AppSettingsModel Clone()
    {
        // Cloning goes through ToSaveModel, so the copy gets its own metadata clone.
        return new AppSettingsModel(ToSaveModel());
    }
}

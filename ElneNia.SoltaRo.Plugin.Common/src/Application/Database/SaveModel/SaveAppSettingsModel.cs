/*
 * Saved application settings. New instances default to showing 500 journal entries, use the "N2"
 * numeric format string, and carry a metadata object.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

public class SaveAppSettingsModel
{
    public int MaxJournalEntriesToDisplay { get; set; } = 500;

    public string DefaultNumericFormat { get; set; } = "N2";

    public SerializableMetadataModel Metadata { get; set; } = new();
}

/*
 * Options for a data collection: approval switches, three optional dates, and the messages shown
 * while the project is paused or stopped.
 */
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

public class SaveDataCollectionOptionsModel
{
    [JsonProperty] public bool RequireApprovals { get; set; }
    [JsonProperty] public bool UseAddressBookForApprovers { get; set; }
    [JsonProperty] public bool AllowApproversToEditForms { get; set; }
    /// <summary>
    /// These dates are nullable, so each can be left unset independently of the others.
    /// </summary>
    [JsonProperty] public DateTime? StartDate { get; set; }
    [JsonProperty] public DateTime? SubmissionDeadline { get; set; }
    [JsonProperty] public DateTime? ApprovalDeadline { get; set; }
    /// <summary>
    /// New instances start with the built-in texts returned by the helpers below. A stored message
    /// replaces them on load, so a stored empty string stays empty rather than falling back to the
    /// default.
    /// </summary>
    [JsonProperty] public string PausedMessage { get; set; } = GetDefaultPausedMessage();
    [JsonProperty] public string StoppedMessage { get; set; } = GetDefaultStoppedMessage();

    private static string GetDefaultPausedMessage()
    {
        return "This project is currently paused. Please check back later for updates.";
    }

    private static string GetDefaultStoppedMessage()
    {
        return "This project is currently stopped. Please check back later for updates.";
    }
}

/*
 * Checks that property bags kept per distributor id survive a save and reload, that GetSaveModel
 * gives a snapshot that later edits do not change, and that keys never set fall back to the given
 * default.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;

namespace ElneNia.SoltaRo.Plugin.Common.Tests;

public class PropertyStorageTests
{
    [Fact]
    public void Values_set_per_distributor_are_read_back_after_saving_and_loading()
    {
        // Null means no saved bags. GetStorageBag creates a bag on first use, as the file bag
        // shows.
        var storage = new PropertyStorage(null);
        storage.SetStorageBagValue("email", "EmailSubject", "Monthly report");
        storage.GetStorageBag("email").SetProperty("AttachFiles", true.ToString());
        storage.GetStorageBag("file").SetProperty("FileLocation", @"\\server\share");

        var saved = storage.GetSaveModel();
        // This change comes after GetSaveModel, and the loaded storage must still hold the earlier
        // subject.
        storage.SetStorageBagValue("email", "EmailSubject", "changed after saving");
        var loaded = new PropertyStorage(saved);

        var email = loaded.GetStorageBag("email");
        Assert.Equal("Monthly report", email.GetProperty("EmailSubject", ""));
        // Values are stored as strings, so booleans go through ToString on the way in and
        // bool.Parse on the way out.
        Assert.True(bool.Parse(email.GetProperty("AttachFiles", "false")));
        Assert.Equal("", email.GetProperty("EmailTo", ""));
        Assert.Equal(["email", "file"], loaded.GetStorageBags().Select(x => x.Id));
    }
}

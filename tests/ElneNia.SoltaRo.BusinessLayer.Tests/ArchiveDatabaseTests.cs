/*
 * Exercises the archive database end to end. A logger obtained for a job writes a message, a named
 * file and a HAR archive between BeginLogConsumer and an awaited EndLogConsumer. Each kind of
 * entry is then read back through the database's own query methods. The second test checks that a
 * HAR response with status 204, no status text and an empty body still becomes a stored entry.
 * Each test owns a temporary session folder and a database, and both are disposed when the test
 * ends.
 */
using System.Text;
using ElneNia.HttpRecorder.Logging;
using ElneNia.HttpRecorder.Repositories.HAR;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class ArchiveDatabaseTests
{
    [Fact]
    public async Task ArchiveLog_RecordsAMessageAFileAndAHarEntry_AndListsThem()
    {
        using var folder = new DisposableSessionFolder(TempFolder.Create(), NullLogger.Instance);
        // Compression is enabled only in this test, so the file text and the HAR body below are
        // checked for an exact round trip with it on.
        using var database = new SqlLiteDatabaseReaderWriter("archive", folder, NullLogger.Instance)
        {
            VerboseLogging = true,
            TraceLogging = true,
            EnableCompression = true
        };
        // The consumer is started before anything is logged and ended before any query, so every
        // read below comes after the logged items have been taken in.
        database.BeginLogConsumer();

        var logger = database.GetLogger("Job1");
        logger.LogInformation("Job started");
        logger.LogItem("Inputs", "values.txt", "a,b,c");
        var archive = new HttpArchive();
        archive.Log.Entries.Add(new Entry
        {
            Request = new Request { Method = "GET", Url = new Uri("http://127.0.0.1:5000/api/v1/Cubes") },
            Response = new Response { Status = 200, StatusText = "OK", Content = new Content { Size = 12, Text = "{\"value\":[]}" } }
        });
        ((IHarLogger)logger).LogHarArchive("tm1", archive);
        // EndLogConsumer is awaited, not just called, so the queries that follow do not run while
        // the consumer is still finishing.
        await database.EndLogConsumer();

        Assert.Contains(database.GetMessageEntries("Job1"), x => x.Message == "Job started");

        // Exactly one file entry must come back with descendants included, and its bytes must
        // decode as UTF-8 to the text that was logged.
        var file = Assert.Single(database.GetFileEntries(includeDescendants: true));
        Assert.Equal("values.txt", file.Filename);
        Assert.Equal("a,b,c", Encoding.UTF8.GetString(file.GetFileData()));

        // Only one HAR entry is expected, because the archive held a single request and response.
        var har = Assert.Single(database.GetHarEntries());
        Assert.Equal("http://127.0.0.1:5000/api/v1/Cubes", har.Url);
        Assert.Equal(200, har.ResponseStatusCode);
        // The stored archive is parsed back, and its single response body must equal the JSON text
        // that was logged.
        Assert.Equal("{\"value\":[]}", har.GetHttpArchive().Log.Entries.Single().Response.Content.Text);
    }

    [Fact]
    public async Task ArchiveLog_KeepsAHarEntryWhoseResponseHasNoStatusText()
    {
        using var folder = new DisposableSessionFolder(TempFolder.Create(), NullLogger.Instance);
        using var database = new SqlLiteDatabaseReaderWriter("archive", folder, NullLogger.Instance) { VerboseLogging = true, TraceLogging = true };
        database.BeginLogConsumer();

        var logger = database.GetLogger("Job1");
        var archive = new HttpArchive();
        // The response sets no StatusText and has a zero-size empty body, yet the entry must still
        // be stored with its 204 status.
        archive.Log.Entries.Add(new Entry
        {
            Request = new Request { Method = "GET", Url = new Uri("http://127.0.0.1:5000/api/v1/Cubes") },
            Response = new Response { Status = 204, Content = new Content { Size = 0, Text = "" } }
        });
        ((IHarLogger)logger).LogHarArchive("tm1", archive);
        await database.EndLogConsumer();

        Assert.Equal(204, Assert.Single(database.GetHarEntries()).ResponseStatusCode);
    }
}

/*
 * Exercises the ElneNia.Utils helpers one per test: the file logger's level filter, exclusion
 * between LockFile holders, zip entry helpers and CombineZipArchives, stream helpers, both
 * encryption helpers, typed XML reads and optional attribute writes, and DeepCopy. Every file goes
 * under a fresh GUID name in a utils-tests folder of the temp directory, so runs never share a
 * file.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Security;
using Microsoft.Extensions.Logging;

namespace ElneNia.Utils.Tests;

public class HelperTests
{
    private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), "utils-tests", Guid.NewGuid() + extension);

    [Fact]
    public void FileLoggerWritesOnlyEnabledLevelsWithExceptionDetails()
    {
        var path = TempPath(".log");
        // Verbose and trace logging are off, so information lines are dropped and warnings are
        // kept. The logger is disposed before the file is read back.
        using (var logger = new FileLogger(path, verboseLogging: false, traceLogging: false))
        {
            logger.LogInformation("quiet line");
            logger.LogWarning(new InvalidOperationException("boom"), "loud line {Number}", 7);
        }

        var text = File.ReadAllText(path);
        Assert.DoesNotContain("quiet line", text);
        // The message is rendered with its argument after a tab, and the exception's message is
        // written too.
        Assert.Contains("\tloud line 7", text);
        Assert.Contains("boom", text);
    }

    [Fact]
    public async Task LockFileExcludesASecondHolderUntilReleased()
    {
        var path = TempPath(".lock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var first = new LockFile(path);
        // The second LockFile is built on another thread because its constructor blocks while the
        // first holds the file.
        var second = Task.Run(() => new LockFile(path));
        // After 700 ms the second holder must still be waiting; it completes only once the first
        // is disposed.
        await Task.Delay(700);
        Assert.False(second.IsCompleted);
        first.Dispose();
        (await second).Dispose();
    }

    [Fact]
    public void ZipHelpersWriteReadAndCombineEntries()
    {
        using var factory = new StreamFactory();
        var first = factory.CreateStream();
        // leaveOpen is true so the stream outlives the archive and can be rewound and read below.
        using (var zip = new ZipArchive(first, ZipArchiveMode.Create, true))
        {
            zip.ZipItem("details.txt", "hello");
            zip.ZipStream("data.bin", "payload".ToStream(Encoding.UTF8));
        }
        var second = factory.CreateStream();
        using (var zip = new ZipArchive(second, ZipArchiveMode.Create, true))
        {
            // A non-string item is written as JSON and reads back below as [1,2].
            zip.ZipItem("jobs.json", new[] { 1, 2 });
        }
        // Both streams sit at their end after writing, and CombineZipArchives must read them from
        // the start.
        first.Rewind();
        second.Rewind();

        using var combined = new ZipArchive(ZipUtils.CombineZipArchives(new List<Stream> { first, second }, factory));
        Assert.Equal("hello", ZipUtils.ZipReadEntry(combined, "details.txt"));
        Assert.Equal("payload", ZipUtils.ZipReadEntry(combined, "data.bin"));
        Assert.Equal("[1,2]", ZipUtils.ZipReadEntry(combined, "jobs.json"));
        // A missing entry yields null, not an exception.
        Assert.Null(ZipUtils.ZipReadEntry(combined, "missing.json"));
    }

    [Fact]
    public void StreamContentsAreReadAndTheStreamIsLeftRewound()
    {
        var stream = "line 1\nline 2".ToStream(Encoding.UTF8);
        Assert.Equal("line 1\nline 2", stream.ReadContents());
        // ReadAllLines works on the same stream right after ReadContents, which holds because
        // ReadContents leaves the stream rewound.
        Assert.Equal(new List<string> { "line 1", "line 2" }, stream.ReadAllLines());

        var path = TempPath(".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        stream.SaveToFile(path);
        var loaded = new MemoryStream();
        loaded.LoadFromFile(path);
        // Comparing the Base64 of both streams checks the file round trip byte for byte.
        Assert.Equal(stream.ToBase64String(), loaded.ToBase64String());
    }

    [Fact]
    public void AesRoundTripsAndRefusesForeignText()
    {
        var secret = "Server=db;Password=p@ss";
        var encrypted = AesSecurity.Encrypt(secret);

        Assert.NotEqual(secret, encrypted);
        Assert.Equal(secret, AesSecurity.Decrypt(encrypted));
        // Valid Base64 that Encrypt never produced must fail to decrypt rather than return text.
        Assert.ThrowsAny<Exception>(() => AesSecurity.Decrypt(Convert.ToBase64String(Encoding.UTF8.GetBytes("not encrypted at all"))));
    }

    [Fact]
    public void XmlHelpersReadWithDefaultsAndWriteOnlySetAttributes()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<report id=\"12\" visible=\"1\"><text>Sales</text><date>2024-03-01</date></report>");
        var node = doc.DocumentElement!;
        // Select converts the node text to the type of the default, and returns the default when
        // the path matches nothing. Attribute value 1 reads as true.
        Assert.Equal(12, node.Select("@id", -1));
        Assert.Equal(-1, node.Select("@missing", -1));
        Assert.True(node.Select("@visible", false));
        Assert.Equal("Sales", node.Select("text", ""));
        Assert.Equal(new DateTime(2024, 3, 1), node.Select("date", DateTime.MinValue));

        // UTF-16 bytes with a byte order mark; the helper detects the encoding and strips the
        // mark.
        var utf16 = Encoding.Unicode.GetBytes("\uFEFF<?xml version=\"1.0\"?><a/>");
        Assert.Equal("<?xml version=\"1.0\"?><a/>", utf16.GetCleanXmlFromUnknownEncodingByteArray());

        var output = new StringBuilder();
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            writer.WriteStartElement("include");
            // A null value writes no attribute at all, while numbers and booleans are written as
            // text, so only versionID and attributes appear.
            writer.WriteAttribute("versionName", (string)null);
            writer.WriteAttribute("versionID", 3);
            writer.WriteAttribute("attributes", true);
            writer.WriteEndElement();
        }
        Assert.Equal("<include versionID=\"3\" attributes=\"true\" />", output.ToString());
    }

    [Fact]
    public void RijndaelDecryptGivesBackTheEncryptedText()
    {
        var encrypted = RijndaelSecurity.Encrypt("abc", "pass");
        Assert.Equal("abc", RijndaelSecurity.Decrypt(encrypted, "pass"));
    }

    [Fact]
    public void DeepCopyCreatesTheDestinationForTopLevelFiles()
    {
        var source = Directory.CreateDirectory(TempPath(""));
        File.WriteAllText(Path.Combine(source.FullName, "a.txt"), "one");
        var destination = TempPath("");

        // The destination does not exist yet, and DeepCopy must create it even when the source
        // holds only top-level files.
        source.DeepCopy(destination);

        Assert.Equal("one", File.ReadAllText(Path.Combine(destination, "a.txt")));
    }
}

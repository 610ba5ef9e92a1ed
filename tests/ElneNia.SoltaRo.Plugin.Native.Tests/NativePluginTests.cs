/*
 * Exercises the native plugin through the IPluginServiceProvider that NativeFactoryProvider
 * builds. It covers the row, sort, page-break, resize and setting formulas run by TestEvaluator
 * over Aspose workbooks, list parameters, the file-share, test-mode and Slack distributors, the
 * export provider, and the built-in and network report providers. Each test gets its own temp
 * folder for the files it writes, deleted in Dispose. The provider's services are a workspace
 * locator returning ws1, a repository storage service and an audit service, all created with
 * NSubstitute. The built-in provider test backs the repository with files in the temp folder.
 */
using System.Data;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Plugin.Native.Plugin;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.Plugin.Tests;
using ElneNia.Utils.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using Slack;

namespace ElneNia.SoltaRo.Plugin.Native.Tests;

public class NativePluginTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so every test gets a separate folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("native").FullName;
    private readonly IRepositoryStorageService _repository = Substitute.For<IRepositoryStorageService>();
    private readonly IPluginServiceProvider _provider;

    public NativePluginTests()
    {
        var workspace = Substitute.For<IWorkspaceLocator>();
        // ws1 becomes part of the built-in provider's storage path asserted below.
        workspace.GetWorkspaceId().Returns("ws1");
        var services = new ServiceCollection()
            .AddSingleton(workspace)
            .AddSingleton(_repository)
            .AddSingleton(Substitute.For<IAuditService>())
            .BuildServiceProvider();
        IPluginFactory factory = new NativeFactoryProvider();
        _provider = factory.CreateServiceProvider(services, NullLogger.Instance);
    }

    /// <summary>
    /// The delete is recursive, so nested folders such as Run 1/Step A go too.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Text starting with = becomes a formula and anything else a value. TestEvaluator then
    /// registers the plugin's formulas, recalculates and runs the calculation services, which apply
    /// the row and sheet changes the tests check.
    /// </summary>
    private async Task<Worksheet> Calculate(params (string cell, object value)[] cells)
    {
        var workbook = new Workbook();
        var sheet = workbook.Worksheets[0];
        foreach (var (cell, value) in cells)
        {
            if (value is string s && s.StartsWith("="))
                sheet.Cells[cell].Formula = s;
            else
                sheet.Cells[cell].PutValue(value);
        }
        await new TestEvaluator().Run(_provider, workbook);
        return sheet;
    }

    [Fact]
    public async Task RwZero_DeletesOrHidesTheSuppressedRow()
    {
        // RWZERO(1) in row 2 removes that row, so last moves from A3 to A2. Row indexes are
        // zero-based: after the removal, sheet row 5 (with RWSUPPRESS hide) is index 3 and is
        // hidden, while row 6 (RWZERO(0)) is index 4 and is not.
        var sheet = await Calculate(("A1", "keep"), ("A2", "gone"), ("B2", "=RWZERO(1)"), ("A3", "last"),
            ("A5", "hidden"), ("B5", "=RWSUPPRESS(TRUE,\"rows\",\"hide\")"), ("B6", "=RWZERO(0)"));
        Assert.Equal("last", sheet.Cells["A2"].StringValue);
        Assert.True(sheet.Cells.Rows[3].IsHidden);
        Assert.False(sheet.Cells.Rows[4].IsHidden);
    }

    [Fact]
    public async Task RwSort_SortsTheRangeByItsKeys()
    {
        var sheet = await Calculate(("A1", "b"), ("B1", 2), ("A2", "c"), ("B2", 1), ("A3", "a"), ("B3", 3),
            ("D1", "=RWSORT(A1:B3,2,FALSE)"));
        // The keys in column B are 2, 1 and 3 for b, c and a. The expected order a, b, c therefore
        // matches keys 3, 2, 1 under the FALSE flag.
        Assert.Equal(new[] { "a", "b", "c" }, new[] { "A1", "A2", "A3" }.Select(x => sheet.Cells[x].StringValue));
    }

    [Fact]
    public async Task RwPageBreak_SetsABreakAtTheFormulasRow()
    {
        // A5 is row index 4, so its break is set before that row. C2 asks for a vertical break
        // after column C (index 2), giving column 3. RWPAGEBREAK(0) adds nothing, as the
        // single-element lists show.
        var sheet = await Calculate(("A5", "=RWPAGEBREAK(1)"), ("C2", "=RWPAGEBREAK(1,\"vertical\",\"after\")"), ("A9", "=RWPAGEBREAK(0)"));
        Assert.Equal(new[] { 4 }, sheet.HorizontalPageBreaks.Select(x => x.Row));
        Assert.Equal(new[] { 3 }, sheet.VerticalPageBreaks.Select(x => x.Column));
    }

    [Fact]
    public async Task RwResize_GrowsAndShrinksTheRange()
    {
        // Growing A2:B2 to three rows inserts rows, so below moves from A3 to A5, and B2's formula
        // is copied with its relative reference shifted: =A3*10, then =A4*10. Shrinking F1:H1 to
        // one column keeps F1 and clears G1.
        var sheet = await Calculate(("A2", 1), ("B2", "=A2*10"), ("A3", "below"), ("D1", "=RWRESIZE(A2:B2,3)"),
            ("F1", "x"), ("G1", "y"), ("H1", "z"), ("F3", "=RWRESIZE(F1:H1,1,\"columns\")"));
        Assert.Equal("=A3*10", sheet.Cells["B3"].Formula);
        Assert.Equal("=A4*10", sheet.Cells["B4"].Formula);
        Assert.Equal("below", sheet.Cells["A5"].StringValue);
        Assert.Equal("x", sheet.Cells["F1"].StringValue);
        Assert.True(string.IsNullOrEmpty(sheet.Cells["G1"].StringValue));
    }

    [Fact]
    public async Task RwSetting_IsReadFromTheWorkbook()
    {
        var workbook = new Workbook();
        workbook.Worksheets[0].Cells["A1"].Formula = "=RWSETTING(\"Pause\",0)";
        var evaluator = new TestEvaluator();
        await evaluator.Run(_provider, workbook);
        // Exactly one request is cached after the run, and it succeeded with the default 0 written
        // to A1.
        var setting = Assert.Single(evaluator.Formulas.GetAllFormulas());
        Assert.True(setting.IsSuccess);
        Assert.Equal("0", workbook.Worksheets[0].Cells["A1"].StringValue);
    }

    [Fact]
    public async Task TextListParameter_ResolvesItsValues()
    {
        var factory = new NativeFactoryProvider();
        // A LIST import takes a semicolon-separated string, and its save model rebuilds the same
        // items through CreateParameterInstance.
        var imported = await factory.ImportParameterValue(null!, "LIST", "North;South");
        Assert.Equal(new[] { "North", "South" }, await imported.GetItems(null!));
        var restored = factory.CreateParameterInstance(imported.GetSaveModel());
        Assert.Equal(new[] { "North", "South" }, await restored.GetItems(null!));
        // API list values are split by their own Delimiter, here a comma. A SQLQuery parameter
        // resolves to null from this provider.
        var resolved = await _provider.ResolveApiParameter(new ApiParameter { Type = ApiParameterTypeEnum.ListValueModel, Value = "a,b", Delimiter = "," });
        Assert.Equal(new[] { "a", "b" }, await resolved.GetItems(null!));
        Assert.Null(await _provider.ResolveApiParameter(new ApiParameter { Type = ApiParameterTypeEnum.SQLQuery }));
    }

    /// <summary>
    /// Turns key/value pairs into a property bag. A repeated key makes ToDictionary throw.
    /// </summary>
    private static PropertyStorageBag Bag(params (string key, string value)[] settings) =>
        new(new SavePropertyStorageBag { Settings = settings.ToDictionary(x => x.key, x => x.value) });

    /// <summary>
    /// Each file's content is "content of " plus its name, which the assertions compare against.
    /// </summary>
    private static List<ISendFile> Files(params string[] names) => names.Select(name =>
    {
        var file = Substitute.For<ISendFile>();
        file.OutputFileName.Returns(name);
        file.SourceStream.Returns(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("content of " + name)));
        return file;
    }).ToList();

    [Fact]
    public async Task FileShareDistributor_WritesTheOutputsIntoTheTokenizedFolder()
    {
        var replacer = Substitute.For<ITokenReplacer>();
        // Any text passed through the replacer has %Region% turned into North.
        replacer.TokenizeText(Arg.Any<string>()).Returns(x => x.Arg<string>().Replace("%Region%", "North"));
        using var distributor = _provider.CreateDistributor(new FileShareDistributorSettings(), NullLogger.Instance);
        distributor.SetJobStepInfo(Bag(("OutputFilePath", Path.Combine(_dir, "%Region%"))));
        // The tokenizer runs after the step info is set and before Distribute, so the folder is
        // resolved to North when the file is written.
        distributor.ExecuteTokenizer(replacer);
        await distributor.Distribute(new StreamFactory(), null!, null!, Files("Sales North.xlsx"), NullLogger.Instance, CancellationToken.None);
        Assert.Equal("content of Sales North.xlsx", File.ReadAllText(Path.Combine(_dir, "North", "Sales North.xlsx")));
        // The distribution details report the resolved folder, not the token pattern.
        Assert.Equal(Path.Combine(_dir, "North"), distributor.GetDistributionDetails().DistributorFields["OutputFilePath"]);

        // An empty bag leaves no OutputFilePath, and Distribute then throws.
        distributor.SetJobStepInfo(Bag());
        await Assert.ThrowsAsync<Exception>(() => distributor.Distribute(new StreamFactory(), null!, null!, Files("x.pdf"), NullLogger.Instance, CancellationToken.None));
    }

    [Fact]
    public async Task TestMode_WritesIntoItsTestFolder()
    {
        using var distributor = _provider.CreateDistributor(new TestDistributorSettings(), NullLogger.Instance);
        // The file lands under OutputFilePath, then TestFolderName, then StepName.
        distributor.SetJobStepInfo(Bag(("OutputFilePath", _dir), ("TestFolderName", "Run 1"), ("StepName", "Step A")));
        await distributor.Distribute(new StreamFactory(), null!, null!, Files("Report.pdf"), NullLogger.Instance, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(_dir, "Run 1", "Step A", "Report.pdf")));
    }

    [Fact]
    public async Task SlackDistributor_PostsToTheApi()
    {
        // SlackStandIn serves the API locally and records each post for the assertions.
        await using var slack = await SlackStandIn.StartAsync("xoxb-1");
        var settings = new SlackDistributorSettings { AccessToken = "xoxb-1", ApiUrl = slack.BaseAddress.ToString() };
        using var distributor = _provider.CreateDistributor(settings, NullLogger.Instance);
        distributor.SetJobStepInfo(Bag(("SlackChannel", "C0FINANCE"), ("SlackMessage", "Monthly pack")));
        // The connection test runs before the first send.
        await distributor.Test();
        await distributor.Distribute(new StreamFactory(), null!, null!, Files("Pack.pdf"), NullLogger.Instance, CancellationToken.None);
        var post = Assert.Single(slack.Posts);
        // One post carries the channel, the message and the file's name and bytes.
        Assert.Equal(("C0FINANCE", "Monthly pack", "Pack.pdf", "content of Pack.pdf"),
            (post.Channel, post.Text, post.FileName, System.Text.Encoding.UTF8.GetString(post.Content)));

        // The preview's test send overrides the channel through the distribution details.
        var details = distributor.GetDistributionDetails();
        // The Channel field set here is read back by LoadFromDistributionDetails. A send with no
        // files still posts the message to the new channel.
        details.DistributorFields["Channel"] = "#test";
        distributor.LoadFromDistributionDetails(details);
        await distributor.Distribute(new StreamFactory(), null!, null!, new List<ISendFile>(), NullLogger.Instance, CancellationToken.None);
        Assert.Equal(("#test", "Monthly pack"), (slack.Posts.Last().Channel, slack.Posts.Last().Text));

        // The distributor shares this settings object, so changing the token after creation makes
        // the connection check fail with this message.
        settings.AccessToken = "wrong";
        Assert.Equal("Slack: Unable to connect.", await distributor.ConnectionError(Substitute.For<ITokenReplacer>()));
    }

    [Fact]
    public void Export_WritesXlsxAndCsv()
    {
        var table = new DataTable();
        table.Columns.Add("Region");
        table.Columns.Add("Amount");
        table.Rows.Add("North", "12");
        // Only the name export_file gives an export provider. Other names give null.
        var export = _provider.CreateExportProvider("export_file", NullLogger.Instance);
        Assert.Null(_provider.CreateExportProvider("other", NullLogger.Instance));
        foreach (var name in new[] { "out.xlsx", "out.csv" })
            export.Export(Bag(("Filename", Path.Combine(_dir, name))), table);

        var sheet = new Workbook(Path.Combine(_dir, "out.xlsx")).Worksheets[0];
        // The DataTable holds 12 as text, yet the xlsx cell reads back with DoubleValue 12.0.
        Assert.Equal(("Region", "North", 12.0), (sheet.Cells["A1"].StringValue, sheet.Cells["A2"].StringValue, sheet.Cells["B2"].DoubleValue));
        // The first CSV line is the header made from the column names.
        Assert.Equal("Region,Amount", File.ReadLines(Path.Combine(_dir, "out.csv")).First());
    }

    private static MemoryStream Xlsx(string a1)
    {
        var workbook = new Workbook();
        workbook.Worksheets[0].Cells["A1"].PutValue(a1);
        var stream = new MemoryStream();
        workbook.Save(stream, SaveFormat.Xlsx);
        // The stream is rewound so that readers start at the first byte.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task BuiltInProvider_ListsAndLoadsItsReports()
    {
        // The repository keeps its items as files under the test folder.
        string Full(string path) => Path.Combine(_dir, path);
        // SetItem creates the parent folder first, then copies the given stream into a new file.
        _repository.When(x => x.SetItem(Arg.Any<string>(), Arg.Any<Stream>())).Do(x =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(x.ArgAt<string>(0)))!);
            using var fs = File.Create(Full(x.ArgAt<string>(0)));
            x.ArgAt<Stream>(1).CopyTo(fs);
        });
        // GetItems lists the files directly inside the mapped folder, with name and size.
        _repository.GetItems(Arg.Any<string>()).Returns(x => Directory.GetFiles(Full(x.Arg<string>()))
            .Select(f => new StorageItem { Name = Path.GetFileName(f), Size = new FileInfo(f).Length }).ToList());
        _repository.ItemExists(Arg.Any<string>()).Returns(x => File.Exists(Full(x.Arg<string>())));
        _repository.GetItemAsStream(Arg.Any<string>(), Arg.Any<StreamFactory>()).Returns(x => new MemoryStream(File.ReadAllBytes(Full(x.Arg<string>()))));

        var settings = new BuiltInReportProviderSettings { RootDisplayName = "Drive", Enabled = true };
        var provider = _provider.CreateReportProvider(settings, NullLogger.Instance);
        // The upload goes through SetItem to the path asserted next, built from the workspace id
        // ws1 and the settings' ProviderInstanceID.
        await provider.UploadFile(null!, "Sales.xlsx", Xlsx("sales"));
        Assert.True(File.Exists(Full($"Segments/ws1/SourceReportProviders/{settings.ProviderInstanceID}/Files/Sales.xlsx")));

        var file = Assert.Single(await provider.GetFiles());
        // The listed file carries the provider's kProviderType and the Excel file type.
        Assert.Equal(("Sales.xlsx", BuiltInReportProvider.kProviderType, ReportSourceFileType.Excel), (file.Filename, file.ProviderType, file.Type));
        var loaded = await provider.LoadWorkbook(new StreamFactory(), file);
        Assert.Equal("sales", loaded.Workbook.Worksheets[0].Cells["A1"].StringValue);
    }

    [Fact]
    public async Task NetworkProvider_ListsAndLoadsFromAFolder()
    {
        // The root holds only the Finance folder, and the workbook sits inside it.
        Directory.CreateDirectory(Path.Combine(_dir, "Finance"));
        using (var fs = File.Create(Path.Combine(_dir, "Finance", "Budget.xlsx")))
            Xlsx("budget").CopyTo(fs);
        var provider = (NetworkReportProvider)_provider.CreateReportProvider(new NetworkReportProviderSettings { NetworkRootPath = _dir, RootDisplayName = "Share" }, NullLogger.Instance);

        var folder = Assert.Single(await provider.GetFolders());
        Assert.Equal("Finance", folder.Name);
        // GetFiles without a folder lists only the root, which has no files.
        Assert.Empty(await provider.GetFiles());
        var file = Assert.Single(await provider.GetFiles(folder));
        // GetOpenFileNetworkPath gives the full path under NetworkRootPath.
        Assert.Equal(Path.Combine(_dir, "Finance", "Budget.xlsx"), provider.GetOpenFileNetworkPath(file));
        var loaded = await provider.LoadWorkbook(new StreamFactory(), file);
        Assert.Equal("budget", loaded.Workbook.Worksheets[0].Cells["A1"].StringValue);
        // A FileId with no file behind it makes LoadReport throw FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => provider.LoadReport(new StreamFactory(), new SourceFileDescriptor { FileId = "missing.xlsx" }));
    }
}

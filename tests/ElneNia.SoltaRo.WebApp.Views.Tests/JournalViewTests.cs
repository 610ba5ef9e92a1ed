/*
 * Checks how the by-account journal report groups entries. It builds a cube with one header, one
 * session and one line dimension, adds three entries, then checks the report's keys, its header
 * order and its line items per account. The Entry helper gives every entry the same header
 * selections and one line per account.
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;
using ElneNia.SoltaRo.WebApp.UI.Reports.ViewModel;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class JournalViewTests
{
    /// <summary>
    /// Each line carries an "Account" selection plus an "Other" selection that no cube dimension
    /// names, so the test can show that line keys ignore selections outside the cube.
    /// </summary>
    private static JournalEntryDto Entry(string number, string year, string entity, params string[] accounts)
    {
        var entry = new JournalEntryDto();
        entry.Descriptor.EntryNumber = number;
        entry.HeaderSelections["Entity"] = entity;
        entry.HeaderSelections["Year"] = year;
        foreach (var account in accounts)
            entry.Lines.Add(new JournalEntryLineDto { LineSelections = new() { ["Account"] = account, ["Other"] = "x" } });
        return entry;
    }

    [Fact]
    public void ByAccountReportGroupsEntriesBySessionThenHeaderSelectionsAndLinesByLineDimensions()
    {
        var save = new SaveCubeModel { Id = "c1", Name = "GL" };
        save.Dimensions.Add(new SaveDimensionModel { Name = "Entity", CubeOrder = 1, JEType = DimensionJournalEntryType.Header });
        save.Dimensions.Add(new SaveDimensionModel { Name = "Year", CubeOrder = 2, JEType = DimensionJournalEntryType.Session });
        save.Dimensions.Add(new SaveDimensionModel { Name = "Account", CubeOrder = 3, JEType = DimensionJournalEntryType.Line });
        var cube = new CubeViewModel(new CubeModel(save), null);

        var report = new JournalEntryByAccountReportViewModel();
        report.AddEntryToReport(cube, Entry("JE1", "FY24", "US01", "4000", "5000"));
        report.AddEntryToReport(cube, Entry("JE2", "FY24", "US01", "4000"));
        report.AddEntryToReport(cube, Entry("JE3", "FY24", "UK01", "4000"));

        // The key joins the session value and then the header value with a bar, so Year comes
        // before Entity: JE1 and JE2 share "FY24|US01", JE3 starts "FY24|UK01", and the keys keep
        // the order the entries were added.
        Assert.Equal(["FY24|US01", "FY24|UK01"], report.ReportItems.Keys);
        var item = report.ReportItems["FY24|US01"];
        Assert.Equal(["Year", "Entity"], item.HeaderElementSelections.Keys);
        // Both US01 entries post to 4000, so that account lists JE1 then JE2; 5000 holds only
        // JE1's second line, and its line selections keep just Account.
        Assert.Equal(["JE1", "JE2"], item.LineItems["4000"].Select(l => l.EntryDescriptor.EntryNumber));
        Assert.Equal(["Account"], item.LineItems["5000"].Single().LineDimensionSelections.Keys);
    }
}

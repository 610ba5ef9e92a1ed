using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.AddIn.COM;
using ElneNia.SoltaRo.AddIn.Data.Cache;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using ElneNia.SoltaRo.AddIn.UI.UISettings;
using ElneNia.SoltaRo.AddIn.XLL;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Journals;
using Microsoft.Office.Interop.Excel;

namespace ElneNia.SoltaRo.AddIn.Tests
{
    /// <summary>
    /// The add-in's jobs in the ExcelHost stand-in, against a loopback server. One class, so the
    /// tests (which share the add-in's settings file and static state) run one after another.
    /// </summary>
    public class AddInJobTests
    {
        private const string Cube = "Journals";

        private static (ApplicationClass app, Worksheet sheet, AddinModule addin, XLLModule xll) LoadExcel()
        {
            var app = new ApplicationClass();
            var sheet = app.Workbooks.Add("Book1.xlsx").Worksheets.Add("Journal");
            sheet.Activate();
            var addin = new AddinModule();
            addin.Connect(app);
            var xll = new XLLModule();
            xll.Connect(app);
            return (app, sheet, addin, xll);
        }

        private static CubeDefinition JournalCube()
        {
            var cube = new CubeDefinition { Name = Cube, PrecisionSetting = 2, IsValidConfiguration = true };
            cube.CubeDimensions.Add(new DimensionDefinition { Name = "Account", Type = DimensionType.Adhoc });
            cube.CubeDimensions.Add(new DimensionDefinition { Name = "Company", Type = DimensionType.Adhoc });
            return cube;
        }

        /// <summary>A journal sheet: header cells, two lines and a blank third, and its entry definition.</summary>
        private static void WriteJournalSheet(Worksheet sheet, AddinModule addin, string account2)
        {
            sheet.Range["B1"].Value = "JE/100";
            sheet.Range["B2"].Value = "Accrual";
            sheet.Range["A5"].Value = "4000";
            sheet.Range["A6"].Value = account2;
            sheet.Range["B5"].Value = "acme";
            sheet.Range["C5"].Value = 100.004;
            sheet.Range["D6"].Value = 100;
            sheet.Range["E5"].Value = "first line";
            var definition = new EntryDefinition
            {
                Name = "Month End", Cube = Cube, Id = "$B$1", Description = "$B$2", Group = "",
                Debits = "$C$5:$C$7", Credits = "$D$5:$D$7", Comments = "$E$5:$E$7"
            };
            definition.LineElems.Add(new EntryDefinitionElem { Dimension = "Account", Element = "$A$5:$A$7" });
            definition.LineElems.Add(new EntryDefinitionElem { Dimension = "Company", Element = "$B$5" });
            addin.CwController.SoltaRoCache.PutCubeDefinitionCache(JournalCube());
            addin.CwController.SoltaRoCache.GetWorkbookDefinitionCache("Book1.xlsx").PutEntryDefinition(ref sheet, definition, true);
        }

        [Fact]
        public void WorksheetFunctions_ReadEntryStatusesThroughTheComAddIn()
        {
            var (_, sheet, addin, xll) = LoadExcel();
            var cell = sheet.Range["F1"];
            using (var server = new LoopbackAppServer())
            {
                server.Entries[Cube] = new Dictionary<string, JournalEntryDto>
                {
                    { "JE/1", new JournalEntryDto { Descriptor = new JournalEntryDescriptorDto { EntryNumber = "JE/1", Status = JournalEntryStatus.Approved, LastAuthor = "ann" } } },
                    { "JE/2", new JournalEntryDto { Descriptor = new JournalEntryDescriptorDto { EntryNumber = "JE/2", Status = JournalEntryStatus.Posted, LastAuthor = "bob" } } }
                };

                // Before a refresh the add-in only knows that the entries are wanted.
                Assert.Equal("Refresh needed...", xll.CallFunction(cell, "CWGetEntryStatus", "TM1:" + Cube, "JE/1"));
                xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/2");
                xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/9");

                addin.CwController.SoltaRoCache.PutCubeDefinitionCache(JournalCube());
                ServiceUtilities.UpdateDirtyCachedEntriesStatus(server.Connect("ann", "secret"), addin.CwController.SoltaRoCache, out var error);
                Assert.Null(error);
            }

            Assert.Equal("Approved", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/1"));
            Assert.Equal((int)JournalEntryStatus.Approved, xll.CallFunction(cell, "CWGetEntryStatusId", Cube, "JE/1"));
            Assert.Equal("ann", xll.CallFunction(cell, "CWGetEntryLastAuthor", Cube, "JE/1"));
            Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryIsApproved", Cube, "JE/1"));
            Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryIsPosted", Cube, "JE/1"));
            Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryIsPosted", Cube, "JE/2"));
            Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryIsReposted", Cube, "JE/2"));
            Assert.StartsWith("Posted by bob on ", (string)xll.CallFunction(cell, "CWGetEntryInfo", Cube, "JE/2"));
            // An entry the server does not know stays unsaved.
            Assert.Equal("Entry not found", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/9"));
            Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryExists", Cube, "JE/9"));
        }

        [Fact]
        public void JournalSheet_IsPackagedSavedApprovedPostedAndDeleted()
        {
            var (_, sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");

            var entry = GeneralUtilities.PackageJournal(addin.CwController, "Month End", out var cube);
            Assert.Equal(Cube, cube);
            Assert.Equal("JE/100", entry.Descriptor.EntryNumber);
            Assert.Equal(2, entry.Lines.Count); // the blank third line is dropped
            Assert.Equal(100.0, entry.Lines[0].DebitAmount); // rounded to the cube's precision
            Assert.Equal("acme", entry.Lines[1].LineSelections["Company"]); // one cell repeats on every line
            Assert.True(GeneralUtilities.ValidateJournalStructure(entry, out _));

            using (var server = new LoopbackAppServer())
            {
                server.Entries[Cube] = new Dictionary<string, JournalEntryDto>();
                var service = server.Connect("ann", "secret");

                var saved = ServiceUtilities.SaveEntryToWebService(service, Cube, entry, out var error);
                Assert.Null(error);
                Assert.Equal(JournalEntryStatus.Saved, saved.Descriptor.Status);
                Assert.Equal("first line", ServiceUtilities.GetSingleJeFromWebService(service, Cube, "JE/100", out _).Lines[0].Comment);

                Assert.True(ServiceUtilities.UpdateEntryViaWebService(service, Cube, new Dictionary<string, string>(), JournalEntryAction.Approve, "JE/100", out error), error);
                Assert.True(ServiceUtilities.UpdateEntryViaWebService(service, Cube, new Dictionary<string, string>(), JournalEntryAction.Post, "JE/100", out error), error);
                Assert.Equal(JournalEntryStatus.Posted, server.Entries[Cube]["JE/100"].Descriptor.Status);

                Assert.True(ServiceUtilities.DeleteEntryViaWebService(service, Cube, "JE/100", out error), error);
                Assert.Empty(server.Entries[Cube]);
                Assert.False(ServiceUtilities.UpdateEntryViaWebService(service, Cube, new Dictionary<string, string>(), JournalEntryAction.Post, "JE/100", out error));
                Assert.Contains("does not exist", error);
            }
        }

        [Fact]
        public void UnknownMember_IsReportedAndKnownOnesTakeTheServerSpelling()
        {
            var (_, sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "9999");
            var cache = addin.CwController.SoltaRoCache;
            var entry = GeneralUtilities.PackageJournal(addin.CwController, "Month End", out _);

            using (var server = new LoopbackAppServer())
            {
                server.Members["Account"] = new List<string> { "4000", "5000" };
                server.Members["Company"] = new List<string> { "ACME" };
                GeneralUtilities.SetCachedElementMappingsFromJournalEntry(cache, Cube, entry);
                ServiceUtilities.ValidateDirtyCachedElementMappings(server.Connect("ann", "secret"), Cube, cache, out var error);
                Assert.Null(error);
            }

            GeneralUtilities.ValidateElementsInJournalEntryFromCache(cache, Cube, entry, out var invalid);
            Assert.Equal(new[] { "Account" }, invalid.Keys);
            Assert.Equal("9999", Assert.Single(invalid["Account"]).UserSpecifiedName);
            Assert.Equal("ACME", entry.Lines[0].LineSelections["Company"]);
        }

        [Fact]
        public void Settings_AreSavedAndReadBack()
        {
            var view = new SettingsViewClass(new ClientSettingsService()) { ServerUrl = "127.0.0.1", PortNumber = 8123, UseSsl = false };
            Assert.True(view.SaveSettings());

            var reloaded = new ClientSettingsService().CurrentSettings;
            Assert.Equal("127.0.0.1", reloaded.ServerAddress);
            Assert.Equal(8123, reloaded.ServerPort);
            Assert.False(reloaded.UseSSL);
        }
    }
}

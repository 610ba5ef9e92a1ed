/*
 * Drives the add-in, its worksheet functions and its helper utilities against an in-memory Excel
 * workbook and a local journal server, asserting on the messages shown, the cells selected and
 * what the server ends up holding. Each test builds its own Excel with LoadExcel and usually
 * writes the same journal sheet with WriteJournalSheet, which also puts the cube definition and
 * two entry definitions into the add-in's cache. A test that needs a connected add-in starts a
 * JournalServer, then either logs a fresh session on with LogOn(NewSession(port)) or sets the
 * add-in's private session through ConnectAndRefresh, which also refreshes the entry statuses.
 * Statuses are then read back through XLLModule.CallFunction, and ribbon buttons are pressed by
 * their control ids. The order matters: definitions must exist before packaging, and a logon and
 * refresh must come before the worksheet functions report anything but "Refresh needed...".
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElneNia.SoltaRo.AddIn.COM;
using ElneNia.SoltaRo.AddIn.Data.Cache;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using ElneNia.SoltaRo.AddIn.UI.Journals;
using ElneNia.SoltaRo.AddIn.UI.Login;
using ElneNia.SoltaRo.AddIn.UI.UISettings;
using ElneNia.SoltaRo.AddIn.XLL;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.Toolkit.Office.Excel.Utils;
using Microsoft.Office.Interop.Excel;

namespace ElneNia.SoltaRo.AddIn.Tests
{
    /// <summary>
    /// The add-in's jobs in the ExcelHost stand-in, against a loopback server. One class, so the
    /// tests (which share the add-in's settings file and static state) run one after another.
    /// </summary>
    public class AddInJobTests
    {
        /// <summary>
        /// The cube name shared by the cached cube definition, the entry definitions and the
        /// server's entry store; the worksheet functions take it as their first argument.
        /// </summary>
        private const string Cube = "Journals";
        /// <summary>
        /// Control id of the ribbon drop-down of entry definitions; in these tests item 1 picks
        /// Month End (JE/100 in B1) and item 2 picks Reversal (JE/200 in C1).
        /// </summary>
        private const string DropDown = "SoltaRo.Journals.DropDown.SelectEntry";

        /// <summary>
        /// A fresh Excel application per call, with one workbook named Book1.xlsx, since the
        /// definition cache is looked up by that name, and an active sheet named Journal; the
        /// ribbon add-in and the worksheet-function module are both connected to it.
        /// </summary>
        private static (Worksheet sheet, AddinModule addin, XLLModule xll) LoadExcel()
        {
            var app = new ApplicationClass();
            var sheet = app.Workbooks.Add("Book1.xlsx").Worksheets.Add("Journal");
            // The sheet is activated before the add-in connects, so whatever the add-in reads from
            // the active sheet on connect is this one.
            sheet.Activate();
            var addin = new AddinModule();
            addin.Connect(app);
            var xll = new XLLModule();
            xll.Connect(app);
            return (sheet, addin, xll);
        }

        /// <summary>
        /// Precision 2 is what rounds the debit 100.004 written in C5 to 100.0 when an entry is
        /// packaged.
        /// </summary>
        private static CubeDefinition JournalCube()
        {
            var cube = new CubeDefinition { Name = Cube, PrecisionSetting = 2, IsValidConfiguration = true };
            cube.CubeDimensions.Add(new DimensionDefinition { Name = "Account", Type = DimensionType.Adhoc });
            cube.CubeDimensions.Add(new DimensionDefinition { Name = "Company", Type = DimensionType.Adhoc });
            return cube;
        }

        /// <summary>
        /// A journal sheet: entry numbers in B1 and C1, two lines and a blank third, and two entry
        /// definitions over them, stored in the sheet as the Edit Entry dialog stores them.
        /// </summary>
        private static void WriteJournalSheet(Worksheet sheet, AddinModule addin, string account2)
        {
            // Traced through the definitions below: row 5 is account 4000, debit 100.004, no
            // credit, comment "first line"; row 6 is account account2 with a credit of 100; row 7
            // is blank in every column.
            sheet.Range["B1"].Value = "JE/100";
            sheet.Range["C1"].Value = "JE/200";
            sheet.Range["B2"].Value = "Accrual";
            sheet.Range["A5"].Value = "4000";
            sheet.Range["A6"].Value = account2;
            sheet.Range["B5"].Value = "acme";
            sheet.Range["C5"].Value = 100.004;
            sheet.Range["D6"].Value = 100;
            sheet.Range["E5"].Value = "first line";
            // The cube definition must be in the cache before the entry definitions that name it
            // are stored and packaged.
            addin.CwController.SoltaRoCache.PutCubeDefinitionCache(JournalCube());
            // Both definitions read the same line ranges and differ only in the cell holding the
            // entry number.
            foreach (var (name, id) in new[] { ("Month End", "$B$1"), ("Reversal", "$C$1") })
                PutDefinition(sheet, addin, name, id, "$C$5:$C$7", "$D$5:$D$7", "$E$5:$E$7", "$A$5:$A$7");
        }

        /// <summary>
        /// Description always comes from B2 and the Company dimension from the single cell B5,
        /// which is repeated on every line; Account takes the given range, which may be a single
        /// cell as well.
        /// </summary>
        private static void PutDefinition(Worksheet sheet, AddinModule addin, string name, string id, string debits, string credits, string comments, string accounts)
        {
            var definition = new EntryDefinition { Name = name, Cube = Cube, Id = id, Description = "$B$2", Group = "", Debits = debits, Credits = credits, Comments = comments };
            definition.LineElems.Add(new EntryDefinitionElem { Dimension = "Account", Element = accounts });
            definition.LineElems.Add(new EntryDefinitionElem { Dimension = "Company", Element = "$B$5" });
            // The definition is stored in the sheet itself through the workbook's cache, which
            // takes the sheet by ref; packaging later reads it back from there.
            addin.CwController.SoltaRoCache.GetWorkbookDefinitionCache("Book1.xlsx").PutEntryDefinition(ref sheet, definition, true);
        }

        /// <summary>
        /// A server whose journal cube starts with no entries, whose Account members are 4000 and
        /// 5000, and whose only Company member is ACME in upper case; the tests use this to check
        /// members against the sheet's lower-case acme.
        /// </summary>
        private static LoopbackAppServer JournalServer()
        {
            var server = new LoopbackAppServer();
            server.Entries[Cube] = new Dictionary<string, JournalEntryDto>();
            server.Members["Account"] = new List<string> { "4000", "5000" };
            server.Members["Company"] = new List<string> { "ACME" };
            return server;
        }

        /// <summary>A session pointed at the server, logged on as the logon dialog does after Connect.</summary>
        private static UserSession LogOn(UserSession session, string password, string user = "ann")
        {
            // Logging on without first confirming the server answers would turn a missing server
            // into a logon failure that is harder to read.
            Assert.True(session.CheckIfServerIsAvailable());
            // The view's Login is called with the password, as the logon dialog would call it; the
            // caller checks ConnectedToSoltaRo when it cares about the outcome.
            new LoginViewClass { UserId = user, CachedUserSession = session }.Login(password);
            return session;
        }

        /// <summary>
        /// Points a new session at the loopback address and the given port with SSL off, so every
        /// test can reach the server that it started.
        /// </summary>
        private static UserSession NewSession(int port)
        {
            var settings = new ClientSettingsService();
            settings.CurrentSettings.ServerAddress = "127.0.0.1";
            settings.CurrentSettings.ServerPort = port;
            settings.CurrentSettings.UseSSL = false;
            return new UserSession(settings);
        }

        /// <summary>The add-in logged on to the server (as after Connect and the logon dialog), its ribbon refreshed.</summary>
        private static void ConnectAndRefresh(AddinModule addin, LoopbackAppServer server)
        {
            // The session property is not public, so it is set by reflection; the refresh
            // afterwards is what lets the worksheet functions report the server's statuses instead
            // of "Refresh needed...".
            typeof(AddinModule).GetProperty("CachedSoltaRoSession", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addin, LogOn(NewSession(server.Port), "secret"));
            addin.CwRefreshEntryStatusesForActiveSheet();
        }

        /// <summary>
        /// One long scenario, because each step depends on the server state that the previous one
        /// left: save both entries, approve and post JE/100, change statuses on the server side,
        /// save again, and finally act through the VBA macro entry point.
        /// </summary>
        [Fact]
        public void AddIn_SavesInBatchApprovesAndPostsFromTheRibbon_AndTheWorksheetFunctionsFollow()
        {
            using (var server = JournalServer())
            {
                // Settings saved from the Settings dialog are what the add-in connects with.
                Assert.True(new SettingsViewClass(new ClientSettingsService()) { ServerUrl = "127.0.0.1", PortNumber = server.Port, UseSsl = false }.SaveSettings());
                // Excel is loaded only after the settings are saved, so the add-in's session picks
                // up this server's port.
                var (sheet, addin, xll) = LoadExcel();
                WriteJournalSheet(sheet, addin, "5000");
                var cell = sheet.Range["G1"];
                // Before any logon and refresh the function answers "Refresh needed..." whatever
                // it is asked, here even with a prefixed cube name.
                Assert.Equal("Refresh needed...", xll.CallFunction(cell, "CWGetEntryStatus", "TM1:" + Cube, "JE/100"));

                // This logs on the add-in's own session, built from the saved settings, instead of
                // a new one; after the refresh JE/100 is known to be missing on the server.
                LogOn((UserSession)typeof(AddinModule).GetProperty("CachedSoltaRoSession", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addin), "secret");
                addin.CwRefreshEntryStatusesForActiveSheet();
                Assert.Equal("Entry not found", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/100"));
                // A number typed in the cell that the function names arrives as a double; it is
                // looked up by its text, as any entry the add-in has not read yet.
                Assert.Equal("Refresh needed...", xll.CallFunction(cell, "CWGetEntryStatus", Cube, 100.0));

                // Answer returns the message boxes shown during the call; the batch action shows
                // one summary listing each definition in the sheet.
                var summary = MessageBoxes.Answer(() => addin.CwExecuteActionForAllJournals("Save"));
                Assert.Equal("Results of batch Save operation:\n\n  Month End - Journal has been Saved: JE/100\n  Reversal - Journal has been Saved: JE/200", Assert.Single(summary));
                // The Refresh button reloads the statuses, so the functions now see what the save
                // did on the server.
                addin.ClickRibbonControl("SoltaRo.Connect.Btn.Refresh");
                Assert.Equal("Saved", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/200"));

                // Item 1 is Month End, so the approve and post buttons that follow act on JE/100
                // only, which is why JE/200 stays unapproved.
                addin.SelectRibbonItem(DropDown, 1);
                Assert.Equal(new[] { "Month End - Journal has been Approved: JE/100" },
                    MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.ApproveEntry")));
                // The flag functions return 1 or 0 rather than a boolean.
                Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryIsApproved", Cube, "JE/100"));
                Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryIsPosted", Cube, "JE/100"));

                Assert.Equal(new[] { "Month End - Journal has been Posted: JE/100" },
                    MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.PostEntry")));
                Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryIsPosted", Cube, "JE/100"));
                // The status id is the numeric value of the JournalEntryStatus member.
                Assert.Equal((int)JournalEntryStatus.Posted, xll.CallFunction(cell, "CWGetEntryStatusId", Cube, "JE/100"));
                Assert.Equal("ann", xll.CallFunction(cell, "CWGetEntryLastAuthor", Cube, "JE/100"));
                Assert.StartsWith("Posted by ann on ", (string)xll.CallFunction(cell, "CWGetEntryInfo", Cube, "JE/100"));
                Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryIsApproved", Cube, "JE/200"));
                Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryExists", Cube, "JE/200"));

                // An unposted entry is shown as reposted, and its flag says so.
                server.Entries[Cube]["JE/100"].Descriptor.Status = JournalEntryStatus.Unposted;
                // The server's status was changed directly, so only a refresh brings it into the
                // add-in.
                addin.ClickRibbonControl("SoltaRo.Connect.Btn.Refresh");
                Assert.Equal("Reposted", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/100"));
                Assert.Equal(1, xll.CallFunction(cell, "CWGetEntryIsReposted", Cube, "JE/100"));

                // A deleted entry (the server keeps it, marked Deleted) no longer exists and is at no stage of the workflow.
                server.Entries[Cube]["JE/200"].Descriptor.Status = JournalEntryStatus.Deleted;
                // The entry is kept on the server and only its status changes, so a refresh reads
                // it as Deleted rather than as missing.
                addin.ClickRibbonControl("SoltaRo.Connect.Btn.Refresh");
                Assert.Equal("Deleted", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/200"));
                Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryExists", Cube, "JE/200"));
                Assert.Equal(0, xll.CallFunction(cell, "CWGetEntryIsReposted", Cube, "JE/200"));

                // Saved again from the ribbon, the entry's status follows the server.
                addin.SelectRibbonItem(DropDown, 2);
                Assert.Equal(new[] { "Reversal - Journal has been Saved: JE/200" },
                    MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.SaveEntry")));
                Assert.Equal("Saved", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/200"));

                // The macro a workbook's VBA calls: one definition by name, the action in any case.
                Assert.Equal(new[] { "Reversal - Journal has been Approved: JE/200" }, MessageBoxes.Answer(() => addin.CwExecuteActionForSingleJournal("Reversal", "approve")));
                // An action name matching none of the known ones is refused with a message box,
                // and no server call is expected.
                Assert.Equal(new[] { "You have specified an invalid journal entry action: \n\nRevise" }, MessageBoxes.Answer(() => addin.CwExecuteActionForSingleJournal("Reversal", "Revise")));
                // Acting through the macro does not refresh the statuses itself, so the test
                // refreshes before reading the approved status.
                addin.CwRefreshEntryStatusesForActiveSheet();
                Assert.Equal("Approved", xll.CallFunction(cell, "CWGetEntryStatus", Cube, "JE/200"));
            }
        }

        /// <summary>
        /// Packaging reads the sheet without any server: the number from B1, three rows of which
        /// the blank one is dropped, and the amounts rounded to the cube's precision.
        /// </summary>
        [Fact]
        public void PackageJournal_ReadsTheSheetByItsDefinition()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");

            var entry = GeneralUtilities.PackageJournal(addin.CwController, "Month End", out var cube);
            Assert.Equal(Cube, cube);
            Assert.Equal("JE/100", entry.Descriptor.EntryNumber);
            Assert.Equal(2, entry.Lines.Count); // the blank third line is dropped
            Assert.Equal(100.0, entry.Lines[0].DebitAmount); // rounded to the cube's precision
            Assert.Equal("first line", entry.Lines[0].Comment);
            Assert.Equal("acme", entry.Lines[1].LineSelections["Company"]); // one cell repeats on every line
            Assert.True(GeneralUtilities.ValidateJournalStructure(entry, out _));
        }

        [Fact]
        public void PackageJournal_AnEmptyOneCellComment_GivesTheLineNoComment()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            // With one-cell ranges the definition packages exactly one line; the comment cell E6
            // is empty, and the test expects a null comment rather than an empty string.
            PutDefinition(sheet, addin, "One Line", "$B$1", "$C$5", "$D$5", "$E$6", "$A$5");
            Assert.Null(Assert.Single(GeneralUtilities.PackageJournal(addin.CwController, "One Line", out _).Lines).Comment);
        }

        [Fact]
        public void PackageJournal_InAGermanExcel_KeepsALineOfHalfAUnitWhoseAccountIsMissing()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            // Row 7 now has a debit of 0.5 but no account; at precision 2 the amount stays 0.5,
            // which is not zero, so the line must survive packaging.
            sheet.Range["C7"].Value = 0.5; // the account cell A7 is left empty
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so any text round trip of 0.5 that
            // assumed a dot would lose or misread the amount.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(3, GeneralUtilities.PackageJournal(addin.CwController, "Month End", out _).Lines.Count);
            }
            finally
            {
                // The culture is restored in finally so that a failed assertion does not leave the
                // other tests in this class running under de-DE.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PackageJournal_AfterASheetItReferencesIsRenamed_ReadsTheSameCells()
        {
            var (sheet, addin, _) = LoadExcel();
            // A second sheet in the same workbook holds the entry number that the new definition
            // points to.
            var numbers = ((Workbook)sheet.Parent).Worksheets.Add("Numbers");
            numbers.Range["B1"].Value = "JE/300";
            WriteJournalSheet(sheet, addin, "5000");
            // A cell picked on another sheet comes from the reference picker as 'Sheet'!$B$1.
            PutDefinition(sheet, addin, "Picked", "'Numbers'!$B$1", "$C$5:$C$7", "$D$5:$D$7", "$E$5:$E$7", "$A$5:$A$7");
            // The rename happens after the definition is stored, and the edit on the next line
            // makes the add-in read the sheet's definitions again, so JE/300 must still be found
            // through the renamed sheet.
            numbers.Name = "Entry Numbers";
            sheet.Range["B2"].Value = "Accrual"; // an edit reads the sheet's definitions again
            Assert.Equal("JE/300", GeneralUtilities.PackageJournal(addin.CwController, "Picked", out _).Descriptor.EntryNumber);
            // A sheet whose name holds an apostrophe or a '!' is quoted as Excel quotes it.
            numbers.Name = "Ann's Numbers!";
            // In Excel quoting the apostrophe is doubled and the whole name is wrapped in quotes;
            // the sheet is renamed back afterwards and the same cell is still expected to be
            // found.
            PutDefinition(sheet, addin, "Typed", "'Ann''s Numbers!'!$B$1", "$C$5:$C$7", "$D$5:$D$7", "$E$5:$E$7", "$A$5:$A$7");
            numbers.Name = "Numbers";
            sheet.Range["B2"].Value = "Accrual";
            Assert.Equal("JE/300", GeneralUtilities.PackageJournal(addin.CwController, "Typed", out _).Descriptor.EntryNumber);
        }

        [Fact]
        public void PackageJournal_OfADefinitionWhoseNameHoldsAQuote_FindsItInTheSheet()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            // The quotes in the definition name must survive being stored in and read back from
            // the sheet; C1 gives JE/200.
            PutDefinition(sheet, addin, "Accrual \"Q4\"", "$C$1", "$C$5:$C$7", "$D$5:$D$7", "$E$5:$E$7", "$A$5:$A$7");
            Assert.Equal("JE/200", GeneralUtilities.PackageJournal(addin.CwController, "Accrual \"Q4\"", out _).Descriptor.EntryNumber);
        }

        [Fact]
        public void PackageJournal_OnASheetWhoseNameHoldsAnExclamationMarkOrAnApostrophe_ReadsItsDefinitionsCells()
        {
            // Each name gets a new Excel from LoadExcel, so the two runs share no workbook.
            foreach (var name in new[] { "Done! Journal", "Ann's Journal" })
            {
                var (sheet, addin, _) = LoadExcel();
                sheet.Name = name;
                WriteJournalSheet(sheet, addin, "5000");
                Assert.Equal("JE/100", GeneralUtilities.PackageJournal(addin.CwController, "Month End", out _).Descriptor.EntryNumber);
            }
        }

        [Fact]
        public void Save_OfAmountRowsOnOneAccountCell_SendsEachRowAsALineOnThatAccount()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            // A single account cell with two amount rows: row 5 gives debit 100.004 rounded to 100
            // and no credit, row 6 gives credit 100, and both lines take account 4000 from A5;
            // comments are an empty reference.
            PutDefinition(sheet, addin, "Same Account", "$B$1", "$C$5:$C$6", "$D$5:$D$6", "", "$A$5");
            using (var server = JournalServer())
            {
                // The action's message is passed as the assertion message, so a failed save shows
                // its cause.
                Assert.True(GeneralUtilities.PerformJournalAction(addin.CwController, LogOn(NewSession(server.Port), "secret"), "Same Account", JournalEntryStatus.Saved, out var message), message);
                var lines = server.Entries[Cube]["JE/100"].Lines;
                // The Company value arrives as ACME although B5 holds acme, matching the server's
                // member list.
                Assert.Equal(new[] { ("4000", "ACME", 100.0, 0.0), ("4000", "ACME", 0.0, 100.0) }, lines.Select(l => (l.LineSelections["Account"], l.LineSelections["Company"], l.DebitAmount, l.CreditAmount)));
            }
        }

        [Fact]
        public void ClosingTheActiveWorkbook_TurnsTheRibbonToTheWorkbookExcelActivates()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, _) = LoadExcel();
                WriteJournalSheet(sheet, addin, "5000");
                ConnectAndRefresh(addin, server);
                // Book2 becomes active and is then closed, which leaves Excel to activate Book1
                // again; the ribbon must follow that workbook rather than keep the closed one.
                var book2 = sheet.Application.Workbooks.Add("Book2.xlsx");
                book2.Worksheets.Add("Notes").Activate();
                book2.Close();

                addin.SelectRibbonItem(DropDown, 2);
                Assert.Empty(MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.GoToSelected")));
                // The external-style address includes the workbook and sheet, so the test also
                // proves the selection moved in Book1's Journal sheet.
                Assert.Equal("[Book1.xlsx]Journal!$C$1", ((Range)sheet.Application.Selection).Address(true, true, XlReferenceStyle.xlA1, true, null));
            }
        }

        [Fact]
        public void SwitchingSheets_ListsEachSheetsEntries_AndTheEntryPickedOnASheetIsPickedAgainOnReturn()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, _) = LoadExcel();
                var other = ((Workbook)sheet.Parent).Worksheets.Add("Other");
                WriteJournalSheet(sheet, addin, "5000");
                // Item 2 (Reversal) is picked on Journal before switching; on returning to that
                // sheet the same item is expected to be picked again.
                ConnectAndRefresh(addin, server);
                addin.SelectRibbonItem(DropDown, 2);

                other.Activate(); // no definitions: only "All Entries" is listed
                Assert.Empty(MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.GoToSelected")));
                sheet.Activate();
                Assert.Empty(MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.GoToSelected")));
                Assert.Equal("[Book1.xlsx]Journal!$C$1", ((Range)sheet.Application.Selection).Address(true, true, XlReferenceStyle.xlA1, true, null));
            }
        }

        [Fact]
        public void Disconnect_ForgetsTheStatuses_AndTurnsTheRibbonBackToConnect()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, xll) = LoadExcel();
                WriteJournalSheet(sheet, addin, "5000");
                ConnectAndRefresh(addin, server);
                // After the refresh the function knows the server's answer; the Disconnect below
                // must drop that knowledge.
                Assert.Equal("Entry not found", xll.CallFunction(sheet.Range["G1"], "CWGetEntryStatus", Cube, "JE/100"));

                addin.ClickRibbonControl("SoltaRo.Connect.Btn.Disconnect");
                Assert.Equal("Refresh needed...", xll.CallFunction(sheet.Range["G1"], "CWGetEntryStatus", Cube, "JE/100"));
                // While disconnected the journal controls refuse to be used at all; the test
                // expects an exception, not a message.
                Assert.Throws<System.InvalidOperationException>(() => addin.SelectRibbonItem(DropDown, 1));
                Assert.Throws<System.InvalidOperationException>(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.SaveEntry"));
                // The Connect button is a private field of the module, read by reflection to
                // confirm it is enabled again.
                Assert.True(((AddinExpress.MSO.ADXRibbonButton)typeof(AddinModule).GetField("adxRibbonButtonConnect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addin)).Enabled);
            }
        }

        [Fact]
        public void NewEntry_WithNoWorksheetActive_IsRefusedWithAMessage()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, _) = LoadExcel();
                ConnectAndRefresh(addin, server);
                // The new workbook becomes active with no worksheet in it; even though the add-in
                // is connected, the test expects this message and no editor to open.
                sheet.Application.Workbooks.Add("Book2.xlsx"); // active, with no worksheet (as a chart sheet is)
                Assert.Equal(new[] { "You must first connect to SoltaRo!" }, MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.AddEntry")));
            }
        }

        [Fact]
        public void EntryEditor_RefusesDebitsThatCoverFewerLinesThanTheOtherLineSettings()
        {
            var (sheet, addin, _) = LoadExcel();
            // Builds a multi-value setting on this sheet for the given range.
            MultiValueJournalSetting Lines(string formula) => new MultiValueJournalSetting { CurrentWorksheet = sheet, SettingFormula = formula, SettingLabel = "Account:" };
            var view = new JournalDefinitionViewClass
            {
                CachedController = addin.CwController, SelectedJournalCubeName = Cube, SelectedJournalDefinitionName = "Month End",
                JournalNumber = new SingleValueJournalSetting { CurrentWorksheet = sheet, SettingFormula = "$B$1" },
                JournalDescription = new SingleValueJournalSetting { CurrentWorksheet = sheet, SettingFormula = "$B$2" },
                JournalDebitSelections = Lines("$C$5:$C$6"), JournalCreditSelections = Lines("$D$5:$D$7"),
                JournalLineMemberSelections = { Lines("$A$5:$A$7") }
            };
            // The debits cover rows 5 to 6, two cells, while the credits and the accounts cover
            // rows 5 to 7, three cells, so validation fails and reports it in a single message
            // box.
            var message = Assert.Single(MessageBoxes.Answer(() => Assert.False(view.IsCurrentEntryDefinitionValid())));
            Assert.EndsWith("\n\n- Number of debit amounts not compatible with one or more other line settings.", message);
        }

        [Fact]
        public void EntryEditor_SavesANewDefinitionInTheSheet_AsThePackagingReadsIt()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            var cube = JournalCube();
            // The cube is put into the cache again with a third dimension, typed Text, under the
            // same name; the editor is expected to offer it as a header selection, read from B3.
            cube.CubeDimensions.Add(new DimensionDefinition { Name = "Source", Type = DimensionType.Text });
            addin.CwController.SoltaRoCache.PutCubeDefinitionCache(cube);
            sheet.Range["B3"].Value = "Adj";
            // The editor as New Entry opens it: the cube's dimensions, then the references the user picks.
            var view = new JournalDefinitionViewClass { CachedController = addin.CwController, CurrentWorksheet = sheet, SelectedJournalCubeName = Cube, SelectedJournalDefinitionName = "Accrual" };
            // Selecting the cube fills the editor's settings from the cube's dimensions, so the
            // indexed settings used below exist only after this call.
            view.UpdateFormWithCubeSelection();
            // A null group formula and an empty comments formula leave those settings without a
            // reference.
            foreach (var (setting, formula) in new[] { (view.JournalNumber, "$B$1"), (view.JournalDescription, "$B$2"), (view.JournalGroup, null), (view.JournalSessionAndHeaderMemberSelections[0], "$B$3") })
            {
                setting.CurrentWorksheet = sheet;
                setting.SettingFormula = formula;
            }
            foreach (var (setting, formula) in new[] { (view.JournalDebitSelections, "$C$5:$C$7"), (view.JournalCreditSelections, "$D$5:$D$7"), (view.JournalCommentSelections, ""), (view.JournalLineMemberSelections[0], "$A$5:$A$7"), (view.JournalLineMemberSelections[1], "$B$5") })
            {
                setting.CurrentWorksheet = sheet;
                setting.SettingFormula = formula;
            }
            Assert.True(view.IsCurrentEntryDefinitionValid());
            // The definition built by the editor is stored as PutDefinition stores its own, so
            // packaging below reads it back in the same way.
            addin.CwController.SoltaRoCache.GetWorkbookDefinitionCache("Book1.xlsx").PutEntryDefinition(ref sheet, view.BuildEntryDefinitionFromCurrent(), true);

            var entry = GeneralUtilities.PackageJournal(addin.CwController, "Accrual", out var cubeName);
            Assert.Equal((Cube, "JE/100", "Adj"), (cubeName, entry.Descriptor.EntryNumber, entry.HeaderSelections["Source"]));
            Assert.Equal(new[] { "4000", "5000" }, entry.Lines.Select(line => line.LineSelections["Account"]));

            // Opened again by Edit Entry, the editor shows the stored references (with their sheet, as Excel gives a name's reference).
            var sheetView = addin.CwController.SoltaRoCache.GetWorkbookDefinitionCache("Book1.xlsx").GetSheetEntryView("Journal");
            var edit = new JournalDefinitionViewClass { CachedController = addin.CwController, CurrentWorksheet = sheet, AvailableJournalCubes = new List<string> { Cube }, AvailableJournalDefinitions = sheetView.GetEntryDefinitionList(), SelectedJournalDefinitionName = "Accrual" };
            // Loading the stored definition into the editor should show no message box.
            var shown = MessageBoxes.Answer(() => edit.UpdateFormWithJournalSelection());
            Assert.Empty(shown);
            // The stored references come back prefixed with their sheet name, while the empty
            // comments reference stays empty.
            Assert.Equal(("Journal!$B$1", "Journal!$B$3", "Journal!$A$5:$A$7", "Journal!$B$5", "Journal!$C$5:$C$7", ""), (edit.JournalNumber.SettingFormula, edit.JournalSessionAndHeaderMemberSelections[0].SettingFormula, edit.JournalLineMemberSelections[0].SettingFormula, edit.JournalLineMemberSelections[1].SettingFormula, edit.JournalDebitSelections.SettingFormula, edit.JournalCommentSelections.SettingFormula));
        }

        [Fact]
        public void RangeInvoke_GivesTheAddressOfTheSelection_AsTheReferencePickerAsksForIt()
        {
            // Only a bare workbook is needed here; no add-in is connected.
            var sheet = new ApplicationClass().Workbooks.Add("Book1.xlsx").Worksheets.Add("Journal");
            // The picker passes three of Address's five optional arguments, late-bound.
            Assert.Equal("$B$2:$C$4", RangeUtilities.RangeInvoke<string>(sheet.Range["B2:C4"].Areas[1], "Address", new object[] { true, true, XlReferenceStyle.xlA1 }));
        }

        [Fact]
        public void GetCleanName_OfAWorkbookName_IsTheName()
        {
            var book = new ApplicationClass().Workbooks.Add("Book1.xlsx");
            book.Worksheets.Add("Journal").Range["A1"].Value = "JE/100";
            // The workbook-level name is expected back exactly as it was added.
            Assert.Equal("Total", NamedRangeUtilities.GetCleanName(book.Names.Add("Total", "=Journal!$A$1")));
        }

        [Fact]
        public void JournalWorkflow_SavesApprovesDeletesAndPosts()
        {
            var (sheet, addin, _) = LoadExcel();
            WriteJournalSheet(sheet, addin, "5000");
            using (var server = JournalServer())
            {
                // A separate session logged on here; the add-in's own session is not used by
                // PerformJournalAction in this test.
                var session = LogOn(NewSession(server.Port), "secret");
                Assert.True(session.ConnectedToSoltaRo);
                // Runs one action on Month End, JE/100, and returns only its message, whatever the
                // outcome.
                string Act(JournalEntryStatus status)
                {
                    GeneralUtilities.PerformJournalAction(addin.CwController, session, "Month End", status, out var message);
                    return message;
                }

                // The server cannot validate the members (its cube is gone): the add-in says so, not that they are invalid.
                var entries = server.Entries[Cube];
                // Without the cube on the server, member validation cannot run; the entry store is
                // put back before the real saves.
                server.Entries.Remove(Cube);
                Assert.Equal("Failed to read/validate specified elements for entry. Failed to validate elements.", Act(JournalEntryStatus.Saved));
                server.Entries[Cube] = entries;

                Assert.Equal("Journal has been Saved: JE/100", Act(JournalEntryStatus.Saved));
                // The second line's Company reaches the server spelled as the server's member,
                // ACME.
                Assert.Equal("ACME", server.Entries[Cube]["JE/100"].Lines[1].LineSelections["Company"]);
                Assert.Equal("Journal has been Approved: JE/100", Act(JournalEntryStatus.Approved));
                // A plain save is refused once the entry is approved.
                Assert.Equal("Cannot save an approved or posted entry: JE/100", Act(JournalEntryStatus.Saved));
                // Edited in the sheet, an approved entry is approved again with its new lines; unchanged, it is already approved.
                sheet.Range["C5"].Value = 120;
                sheet.Range["D6"].Value = 120;
                Assert.Equal("Journal has been Approved: JE/100", Act(JournalEntryStatus.Approved));
                Assert.Equal((120.0, JournalEntryStatus.Approved), (server.Entries[Cube]["JE/100"].Lines[0].DebitAmount, server.Entries[Cube]["JE/100"].Descriptor.Status));
                // Approving again with no change in the sheet is reported as already done instead
                // of being sent.
                Assert.Equal("This entry has already been updated, as specified, in SoltaRo: JE/100", Act(JournalEntryStatus.Approved));
                Assert.Equal("This entry has been deleted: JE/100", Act(JournalEntryStatus.Deleted));
                // The entry is kept on the server, marked Deleted; the post that follows is still
                // expected to succeed.
                Assert.Equal(JournalEntryStatus.Deleted, server.Entries[Cube]["JE/100"].Descriptor.Status); // kept, marked deleted

                Assert.Equal("Journal has been Posted: JE/100", Act(JournalEntryStatus.Posted));
                Assert.Equal(JournalEntryStatus.Posted, server.Entries[Cube]["JE/100"].Descriptor.Status);
                // After the post, deleting is refused by the add-in with its own message.
                Assert.Equal("Cannot delete a posted entry: JE/100", Act(JournalEntryStatus.Deleted));

                // A delete the server refuses (it deletes only saved or approved entries) is reported as failed.
                server.Entries[Cube]["JE/100"].Descriptor.Status = JournalEntryStatus.Unposted;
                // An Unposted entry is neither saved nor approved, so the server refuses the
                // delete and the add-in reports it as failed.
                Assert.Equal("Failed to delete the specified entry: JE/100", Act(JournalEntryStatus.Deleted));
            }
        }

        [Fact]
        public void GoTo_AfterTheEntryEditorWasClosedOnAnotherSheet_SelectsTheEntryOfTheSheetTheRibbonLists()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, _) = LoadExcel();
                var other = ((Workbook)sheet.Parent).Worksheets.Add("Other");
                // Both sheets carry the same two definitions, so item 2 exists on either sheet but
                // points at a different sheet's C1.
                WriteJournalSheet(sheet, addin, "5000");
                WriteJournalSheet(other, addin, "5000");
                ConnectAndRefresh(addin, server);

                // While the Edit Entry dialog is open the user picks a reference on the other sheet, then closes the dialog there.
                addin.OnStartEditingJournalsEventHandler(null, null);
                other.Activate();
                addin.OnFinishedEditingJournalsEventHandler(null, null);

                addin.SelectRibbonItem(DropDown, 2);
                Assert.Empty(MessageBoxes.Answer(() => addin.ClickRibbonControl("SoltaRo.Journals.Btn.GoToSelected")));
                // The ribbon must list the entries of Other, the sheet active when editing
                // finished, so Reversal resolves to Other's C1.
                Assert.Equal("[Book1.xlsx]Other!$C$1", ((Range)sheet.Application.Selection).Address(true, true, XlReferenceStyle.xlA1, true, null));
            }
        }

        [Fact]
        public void RunningApp_ConnectsAndRefreshesItsCubes_AndRefusesAWrongPasswordAndAnUnknownMember()
        {
            var (sheet, addin, _) = LoadExcel();
            // Account 9999 in A6 is not a member the app knows, which is what the first save below
            // trips on.
            WriteJournalSheet(sheet, addin, "9999");
            using (var app = new RealAppServer())
            {
                Assert.False(LogOn(NewSession(app.Port), "wrong", RealAppServer.User).ConnectedToSoltaRo);
                // A failed logon is reported through a message box; the test reads the last one
                // shown.
                Assert.StartsWith("Error connecting to SoltaRo Server:", System.Windows.MessageBox.Shown[System.Windows.MessageBox.Shown.Count - 1]);

                var session = LogOn(NewSession(app.Port), RealAppServer.Password, RealAppServer.User);
                Assert.True(session.ConnectedToSoltaRo);
                // The cube definitions are loaded from the app into the add-in's cache, replacing
                // nothing the test relies on; the app's cube lists Company before Account.
                GeneralUtilities.AddCwMetadataToCache(addin.CwController, session);
                var cube = addin.CwController.SoltaRoCache.GetCubeDefinitionCache(Cube);
                Assert.True(cube.IsValidConfiguration);
                Assert.Equal(new[] { "Company", "Account" }, cube.LineDimensions.Select(d => d.Name));

                // The save is refused before sending, because one element, the 9999 account, fails
                // validation on the app.
                Assert.False(GeneralUtilities.PerformJournalAction(addin.CwController, session, "Month End", JournalEntryStatus.Saved, out var message));
                Assert.StartsWith("This entry has 1 elements that are not valid in SoltaRo: JE/100", message);
                Assert.Contains("Account (1 elements)", message);

                // With the member mended, the app refuses the save (no journals database here): the add-in says so.
                sheet.Range["A6"].Value = "5000";
                Assert.False(GeneralUtilities.PerformJournalAction(addin.CwController, session, "Month End", JournalEntryStatus.Saved, out message));
                Assert.Equal("Failed to save journal entry.", message);
            }
        }

        [Fact]
        public void MacroWritingIntoAnotherWorkbook_LeavesTheActiveWorkbooksEntries()
        {
            using (var server = JournalServer())
            {
                var (sheet, addin, _) = LoadExcel();
                // A second workbook with a Journal sheet of the same name but no definitions;
                // Book1's sheet is made active again before its entries are written.
                var other = sheet.Application.Workbooks.Add("Book2.xlsx").Worksheets.Add("Journal"); // same sheet name, no entries
                sheet.Activate();
                WriteJournalSheet(sheet, addin, "5000");
                ConnectAndRefresh(addin, server);
                // The write into the other workbook must not make the add-in take that workbook's
                // empty Journal sheet for the active one, so the batch save still covers JE/100
                // and JE/200.
                other.Range["B1"].Value = "JE/900"; // a macro fills the other workbook, then saves this one's entries
                Assert.Equal(new[] { "Results of batch Save operation:\n\n  Month End - Journal has been Saved: JE/100\n  Reversal - Journal has been Saved: JE/200" },
                    MessageBoxes.Answer(() => addin.CwExecuteActionForAllJournals("Save")));
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Xunit;
using CheckRow = MiriVex.frmSystemIntegrity.CheckRow;

namespace MiriVex.Tests
{
    /// <summary>
    /// The window as its user runs it, shown under Xvfb against the stand-in on the port that
    /// tests/App.config names.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Canned answers for runs from the window. They cover the run-log read-back, problem rows
        /// for STK01 and STK06, STK06's choice records and warehouse list, the fix count, the
        /// OBJECT_ID probes and an error for ACC01.
        /// </summary>
        private static readonly string[] Answers =
        {
            "== MAX(PeriodTo)", "columns: Code nvarchar | PeriodTo datetime", "DEB14 | 2026-12-01", "STK01 | 2026-12-01", "STK03 | 2026-12-20",
            "== AS ItemOwn, ISNULL(w.Own, 0) AS WarehousesOwn", "columns: PartNumber nvarchar | ItemOwn float", "D400 | 10",
            "== 'In no warehouse' AS Problem", "columns: PartNumber nvarchar | WareHouse nvarchar", "A100 | NULL", "B200 | OLD",
            "== '(items in no warehouse)'", "columns: Value nvarchar | Warehouse nvarchar | Items int",
            "NULL | (items in no warehouse) | 1", "OLD | OLD | 2",
            "== LTRIM(RTRIM(WarehouseShortName)) AS Warehouse FROM dbo.WareHouse", "columns: Warehouse nvarchar", "MAIN", "SHOP",
            "== FROM #Choices c", "columns: Changed int", "3",
            "== OBJECT_ID('dbo.AccJournalAccounts')", "columns: Ok int", "1",
            "== OBJECT_ID('dbo.InventoryAliasWarehouse', 'U')", "columns: Ok int", "1",
            "== WHERE a.JournalID IS NULL OR NOT EXISTS", "error: Invalid column name 'GLAccountName'.",
        };

        private static T Get<T>(Form form, string name) { return Ui.Get<T>(form, name); }

        /// <summary>
        /// The form's bound list of check rows, one per catalog check.
        /// </summary>
        private static BindingList<CheckRow> Rows(Form form) { return Get<BindingList<CheckRow>>(form, "rows"); }

        private static CheckRow Row(Form form, string code) { return Rows(form).Single(r => r.Code == code); }

        /// <summary>
        /// The DataGridView inside the checks grid control, used to select and focus rows as a user
        /// would.
        /// </summary>
        private static DataGridView ChecksGrid(Form form) { return Ui.Grid(Get<GridControl>(form, "gcChecks")); }

        private static frmSystemIntegrity Open()
        {
            // Installs a WinForms synchronization context, so anything the form posts to the
            // current context runs on this thread when the loop is pumped.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new frmSystemIntegrity();
            form.Show();
            // Pumps the loop once, so the form's load work, such as creating and reading the run
            // log, is done before the test looks.
            Application.DoEvents();
            return form;
        }

        private static void Click(Form form, string button)
        {
            // PerformClick fires the click handler directly, without moving the mouse.
            Get<SimpleButton>(form, button).PerformClick();
        }

        private static void RunAndWait(Form form, string button)
        {
            Click(form, button);
            WaitForRun(form);
        }

        private static void WaitForRun(Form form)
        {
            // Waits for both signs of a finished run together: the Done status and an enabled Run
            // All button.
            Ui.WaitFor(() => Get<LabelControl>(form, "lblStatus").Text.StartsWith("Done") && Get<SimpleButton>(form, "btnRunAll").Enabled);
        }

        /// <summary>Puts the mouse on the middle of a cell, as before a double-click.</summary>
        private static void PointAt(DataGridView grid, int column, int row)
        {
            // The double-click handler works from the mouse position, so the cursor is placed at
            // the cell's centre in screen coordinates.
            Rectangle cell = grid.GetCellDisplayRectangle(column, row, false);
            Cursor.Position = grid.PointToScreen(new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
            Application.DoEvents();
        }

        private static void Focus(Form form, string code)
        {
            DataGridView grid = ChecksGrid(form);
            // A check's position in the bound list matches its grid row, so the list index picks
            // the row.
            grid.CurrentCell = grid.Rows[Rows(form).IndexOf(Row(form, code))].Cells[0];
            Application.DoEvents();
        }

        private static Button Button(Form dialog, string text)
        {
            // Button captions may contain '&' mnemonics, which are removed before comparing.
            return Ui.Find<Button>(dialog, b => b.Text.Replace("&", "") == text);
        }

        private static void Press(Form dialog, string text)
        {
            Button(dialog, text).PerformClick();
        }

        /// <summary>Says Yes to a question, OK to a message.</summary>
        private static void Confirm(Form dialog)
        {
            Press(dialog, Button(dialog, "Yes") != null ? "Yes" : "OK");
        }

        [Fact]
        public void OpensWithEveryCheckTheDatabaseTheYearAndTheCleanDates()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                Assert.Equal(CheckCatalog.All().Select(c => c.Code), Rows(form).Select(r => r.Code));
                Assert.Equal(86, ChecksGrid(form).Rows.Count);
                // The label shows the server with its port, then the database, both taken from the
                // connection string.
                Assert.Equal("Database: 127.0.0.1,14331 / Melvinix", Get<LabelControl>(form, "lblDatabase").Text);
                Assert.Equal(DateTime.Today.AddMonths(-12), Get<DateEdit>(form, "dteFrom").EditValue);
                Assert.Equal(DateTime.Today, Get<DateEdit>(form, "dteTo").EditValue);
                // Opening the form first makes sure the run log exists.
                Assert.Contains("CREATE TABLE dbo.SystemIntegrityLog", db.Batches[0]);
                // The log's end date is kept one day earlier; an undated check never gets one.
                Assert.Equal(new DateTime(2026, 11, 30), Row(form, "DEB14").CleanTo);
                Assert.Null(Row(form, "STK01").CleanTo);
                Assert.Equal("All", Row(form, "STK01").Period);
                // A dated check shows no period until it has run.
                Assert.Equal("", Row(form, "DEB14").Period);
                // The description of the first row, which has focus, is shown as soon as the
                // window opens.
                Assert.StartsWith("STK01  Item stock", Get<MemoEdit>(form, "memoDescription").Text);
            }
        }

        [Fact]
        public void WithoutTheDatabaseItSaysSoAndGoesOn()
        {
            using (frmSystemIntegrity form = Open())
            {
                // The failure appears in the status line, and the window stays usable.
                Assert.StartsWith("The run log could not be opened (", Get<LabelControl>(form, "lblStatus").Text);
                Assert.Equal(86, Rows(form).Count);
                Assert.True(Get<SimpleButton>(form, "btnRunAll").Enabled);
            }
        }

        [Fact]
        public void RunAllShowsLogsAndSumsUpEachCheck()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");

                // One row for each outcome: STK01 has D400, STK04 gets no rows, VAR01 is skipped
                // and ACC01 hits the column error.
                CheckRow found = Row(form, "STK01"), clean = Row(form, "STK04"), skipped = Row(form, "VAR01"), error = Row(form, "ACC01");
                // The grid shows Problems or OK, not the runner's Failed or Passed.
                Assert.Equal(new object[] { "Problems", 1, "1 problem row(s)." }, new object[] { found.Status, found.Problems, found.Message });
                Assert.Equal(new object[] { "OK", 0, "No problems found." }, new object[] { clean.Status, clean.Problems, clean.Message });
                Assert.Equal("Skipped", skipped.Status);
                // Skipped and failed checks show no problem count, rather than zero.
                Assert.Null(skipped.Problems);
                Assert.Equal("Error", error.Status);
                Assert.Null(error.Problems);
                Assert.NotNull(found.Seconds);
                // A dated check that ran shows the period it covered, from the entered From date
                // to the entered To date.
                Assert.Equal(DateTime.Today.AddMonths(-12).ToShortDateString() + " - " + DateTime.Today.ToShortDateString(), Row(form, "STK07").Period);
                // The counts come from this run: STK01 and STK06 returned problem rows, and ACC01
                // raised an error.
                Assert.Matches(@"^Done at \d\d:\d\d: 2 check\(s\) found problems, 1 could not run\.$", Get<LabelControl>(form, "lblStatus").Text);

                // Every run is logged except skipped checks and checks left out as already clean.
                Assert.Equal(Rows(form).Count(r => r.Status != "Skipped" && !r.Message.StartsWith("Already clean")), db.Batches.Count(b => b.StartsWith("INSERT dbo.SystemIntegrityLog")));
                Assert.Contains(db.Batches, b => b.Contains("-- @Code = N'ACC01'") && b.Contains("-- @Status = N'Error'"));

                // The Result cell is tinted by the outcome.
                GridColumn colStatus = Get<GridColumn>(form, "colStatus");
                // Calls the private RowCellStyle handler with fresh event args and reads back the
                // back colour it sets for that row's Result cell.
                Func<string, Color> tint = code =>
                {
                    var e = new RowCellStyleEventArgs(Rows(form).IndexOf(Row(form, code)), colStatus);
                    Ui.Call(form, "gvChecks_RowCellStyle", null, e);
                    return e.Appearance.BackColor;
                };
                Assert.Equal(Color.FromArgb(251, 235, 235), tint("STK01"));
                Assert.Equal(Color.FromArgb(229, 244, 228), tint("STK04"));
                Assert.Equal(Color.FromArgb(249, 238, 218), tint("ACC01"));
                // A skipped check is left untinted.
                Assert.True(tint("VAR01").IsEmpty);
            }
        }

        [Fact]
        public void RunSelectedRunsTheSelectedChecksOnly()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                DataGridView grid = ChecksGrid(form);
                // With no rows selected, Run Selected only shows a message.
                grid.ClearSelection();
                var seen = Ui.Answer(() => Click(form, "btnRunSelected"), d => Press(d, "OK"));
                Assert.Single(seen);
                Assert.All(Rows(form), r => Assert.Equal("Not run", r.Status));

                int before = db.Batches.Count;
                // Rows 0 and 3 are STK01 and STK04 in catalog order.
                grid.Rows[0].Selected = true;
                grid.Rows[3].Selected = true;
                RunAndWait(form, "btnRunSelected");
                Assert.Equal(new[] { "STK01", "STK04" }, Rows(form).Where(r => r.Status != "Not run").Select(r => r.Code));
                // Only the two checks that ran are logged.
                Assert.Equal(2, db.Batches.Skip(before).Count(b => b.StartsWith("INSERT dbo.SystemIntegrityLog")));
            }
        }

        [Fact]
        public void APeriodThatEndsBeforeItStartsIsRefused()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                // From is set after To.
                Get<DateEdit>(form, "dteFrom").DateTime = DateTime.Today;
                Get<DateEdit>(form, "dteTo").DateTime = DateTime.Today.AddDays(-1);
                int before = db.Batches.Count;
                var seen = Ui.Answer(() => Click(form, "btnRunAll"), d => Press(d, "OK"));
                Assert.Single(seen);
                // No batch reaches the server; the single dialog is the refusal.
                Assert.Equal(before, db.Batches.Count);
                Assert.All(Rows(form), r => Assert.Equal("Not run", r.Status));
            }
        }

        [Fact]
        public void ChecksStartAfterTheirCleanPeriodWhenAsked()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                // The period runs from 1 Nov to 10 Dec 2026. The log read-back makes DEB14 clean
                // to 30 Nov and STK03 clean to 19 Dec.
                Get<DateEdit>(form, "dteFrom").DateTime = new DateTime(2026, 11, 1);
                Get<DateEdit>(form, "dteTo").DateTime = new DateTime(2026, 12, 10);
                // Finds the most recent DEB14 batch by text from its SQL.
                Func<string> deb14 = () => db.Batches.Last(b => b.Contains("ISNULL(h.Cancelled, 0) = 0") && b.Contains("MBRED"));

                RunAndWait(form, "btnRunAll");
                // With Since Clean checked, DEB14 starts the day after its clean date, 1 Dec,
                // instead of 1 Nov.
                Assert.Equal(new DateTime(2026, 12, 1).ToShortDateString() + " - " + new DateTime(2026, 12, 10).ToShortDateString(), Row(form, "DEB14").Period);
                // To is sent as 11 Dec, the day after the chosen end, so all of 10 Dec is covered.
                Assert.Contains("-- @From = 2026-12-01 00:00:00.000\n-- @To = 2026-12-11 00:00:00.000", deb14());
                // STK03 is already clean past the To date, so it is left out.
                CheckRow stk03 = Row(form, "STK03");
                Assert.Equal("OK", stk03.Status);
                // 19 Dec is after 10 Dec, so STK03 is not run. It reports OK, gives its clean date
                // and shows no problem count.
                Assert.Equal("Already clean up to " + new DateTime(2026, 12, 19).ToShortDateString() + ".", stk03.Message);
                Assert.Null(stk03.Problems);
                Assert.DoesNotContain(db.Batches, b => b.Contains("-- @Code = N'STK03'"));

                // Unchecking Since Clean makes the entered From apply to every check again.
                Get<CheckEdit>(form, "chkSinceClean").Checked = false;
                RunAndWait(form, "btnRunAll");
                Assert.Contains("-- @From = 2026-11-01 00:00:00.000", deb14());
                Assert.Contains(db.Batches, b => b.Contains("-- @Code = N'STK03'"));
            }
        }

        [Fact]
        public void TheFocusedCheckShowsItsDescriptionAndProblemRows()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");
                // Focusing a row fills the description memo and the problem-rows grid from that
                // check's result.
                Focus(form, "STK06");
                string memo = Get<MemoEdit>(form, "memoDescription").Text;
                // The memo begins with the code, two spaces and the title, then the description on
                // a new line.
                Assert.StartsWith("STK06  Every item is in a real warehouse, once" + Environment.NewLine + "Each item (and each alias)", memo);
                Assert.Contains(Environment.NewLine + "Fix Selected: First asks", memo);
                var table = (DataTable)Get<GridControl>(form, "gcRows").DataSource;
                Assert.Equal(new[] { "A100", "B200" }, table.Rows.Cast<DataRow>().Select(r => (string)r["PartNumber"]));
                // The problem-rows grid takes its columns from the result table, so the answer's
                // WareHouse column appears.
                Assert.NotNull(Get<GridView>(form, "gvRows").Columns["WareHouse"]);

                Focus(form, "DEB01");
                // For a keyed fix, the memo tells the user to select rows first.
                Assert.EndsWith("(select the rows below first)", Get<MemoEdit>(form, "memoDescription").Text);
                Focus(form, "DUP01");
                Assert.EndsWith("No automatic fix: put these right in Melvinix.", Get<MemoEdit>(form, "memoDescription").Text);
            }
        }

        [Fact]
        public void ColumnNamesTellWhatKindOfRecordTheyHold()
        {
            // Matching ignores case: InvoiceNo and INVOICENUMBER both give Invoice.
            Assert.Equal("Invoice", frmSystemIntegrity.KindOfColumn("InvoiceNo"));
            Assert.Equal("Invoice", frmSystemIntegrity.KindOfColumn("INVOICENUMBER"));
            Assert.Equal("Item", frmSystemIntegrity.KindOfColumn("PartNumber"));
            Assert.Equal("Supplier", frmSystemIntegrity.KindOfColumn("ItemSupplier"));
            Assert.Equal("Customer", frmSystemIntegrity.KindOfColumn("client"));
            Assert.Equal("Document", frmSystemIntegrity.KindOfColumn("RefInv"));
            // A name of no known kind, or null, gives null.
            Assert.Null(frmSystemIntegrity.KindOfColumn("Description"));
            Assert.Null(frmSystemIntegrity.KindOfColumn(null));
        }

        [Fact]
        public void DoubleClickingAProblemCellOpensItsRecord()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");
                Focus(form, "STK01");
                DataGridView rows = Ui.Grid(Get<GridControl>(form, "gcRows"));
                // Cell 0,0 is the PartNumber of the D400 row.
                PointAt(rows, 0, 0);
                string opened = null;
                // OpenRecord is a static hook that receives the kind and the value. Returning true
                // means the record was opened.
                frmSystemIntegrity.OpenRecord = (kind, number) => { opened = kind + " " + number; return true; };
                // The hook is static, so the finally clears it for later tests and forms.
                try
                {
                    // The handler is called directly and acts on the cell under the mouse.
                    Ui.Call(form, "gvRows_DoubleClick", null, EventArgs.Empty);
                    Assert.Equal("Item D400", opened);
                    Assert.Equal("Opened Item D400.", Get<LabelControl>(form, "lblStatus").Text);

                    frmSystemIntegrity.OpenRecord = (kind, number) => false;
                    Ui.Call(form, "gvRows_DoubleClick", null, EventArgs.Empty);
                    // When the hook returns false, the status says so and the value is copied to
                    // the clipboard instead.
                    Assert.Equal("Item D400 was not found. D400 copied to the clipboard.", Get<LabelControl>(form, "lblStatus").Text);
                }
                finally { frmSystemIntegrity.OpenRecord = null; }

                // The quantity column names no kind of record, so the check's OpenColumn is opened.
                PointAt(rows, 1, 0);
                // With no hook set, the value is only copied.
                Ui.Call(form, "gvRows_DoubleClick", null, EventArgs.Empty);
                Assert.Equal("D400 copied to the clipboard.", Get<LabelControl>(form, "lblStatus").Text);
                // The clipboard holds the bare value.
                Assert.Equal("D400", Clipboard.GetText());
            }
        }

        [Fact]
        public void FixSelectedAsksWhereMissingWarehousesGoThenFixesLogsAndRunsAgain()
        {
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");
                Focus(form, "STK06");
                DataGridView grid = ChecksGrid(form);
                grid.ClearSelection();
                // Only STK06 is selected, since Fix Selected acts on the selected checks.
                grid.Rows[Rows(form).IndexOf(Row(form, "STK06"))].Selected = true;

                // Cancelled in the choices dialog: nothing changes.
                Ui.Answer(() => Click(form, "btnFix"), d => Press(d, "Cancel"));
                // Cancelling the choices dialog sends no fix batch.
                Assert.DoesNotContain(db.Batches, b => b.Contains("#Choices"));

                // The choices dialog gets a target for row 1, the OLD warehouse. Every other
                // dialog is confirmed.
                var seen = Ui.Answer(() => Click(form, "btnFix"), d =>
                {
                    if (d is frmFixChoices)
                    {
                        DataGridView choices = Ui.Find<DataGridView>(d, g => true);
                        // Row 0, the items in no warehouse, keeps its blank choice and is left out
                        // of the fix.
                        choices.Rows[1].Cells["Move to"].Value = "MAIN";
                        Press(d, "OK");
                    }
                    else Confirm(d);
                });
                Assert.Equal(3, seen.Count);
                WaitForRun(form);

                string fix = db.Batches.Single(b => b.Contains("FROM #Choices c"));
                // Only the OLD row was given a target, so the XML holds a single move.
                Assert.Contains("-- @Choices = N'<c t=\"MAIN\"><f>OLD</f></c>'", fix);
                // The fix runs under the signed-in session's user name.
                Assert.Contains("-- @User = N'" + MelvinixDataLib.AppSession.UserName + "'", fix);
                Assert.Contains(db.Batches, b => b.Contains("-- @Code = N'STK06'") && b.Contains("-- @Status = N'Fixed'") && b.Contains("N'Fix changed 3 row(s).'"));
                // Then STK06 runs again.
                Assert.Contains("'In no warehouse' AS Problem", db.Batches.Last(b => !b.StartsWith("INSERT") && !b.StartsWith("IF OBJECT_ID")));
            }
        }

        [Fact]
        public void AKeyedFixTakesTheProblemRowsSelectedBelow()
        {
            // Only DEB01's query is answered: three rows, two of them INV2.
            using (var db = new StandIn(14331, "== SELECT DISTINCT Reference INTO #J FROM dbo.Journal",
                "columns: InvoiceNumber nvarchar | Inclusive float", "INV1 | 10", "INV2 | 20", "INV2 | 5"))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");
                Focus(form, "DEB01");
                DataGridView grid = ChecksGrid(form), rows = Ui.Grid(Get<GridControl>(form, "gcRows"));
                grid.ClearSelection();
                grid.Rows[Rows(form).IndexOf(Row(form, "DEB01"))].Selected = true;
                // With no problem rows selected, the fix is refused with a message and no batch is
                // sent.
                rows.ClearSelection();
                var seen = Ui.Answer(() => Click(form, "btnFix"), d => Press(d, "OK"));
                Assert.Single(seen);
                Assert.DoesNotContain(db.Batches, b => b.Contains("#Keys"));

                // Rows 1 and 2 both hold INV2.
                rows.Rows[1].Selected = true;
                rows.Rows[2].Selected = true;
                seen = Ui.Answer(() => Click(form, "btnFix"), Confirm);
                Assert.Equal(2, seen.Count);
                // DEB01 runs again; it ends before the stand-in stops.
                WaitForRun(form);
                // The two selected rows give a single key, INV2, because a repeated key is sent
                // only once.
                Assert.Contains("-- @Keys = N'<k>INV2</k>'", db.Batches.Single(b => b.Contains("INTO #Keys")));
            }
        }

        [Fact]
        public void TheChoicesDialogHandsBackEachRecordsChoiceAndTheMoves()
        {
            // Three records: the items in no warehouse, which have a null Value, and two
            // warehouses.
            var records = new DataTable();
            records.Columns.Add("Value");
            records.Columns.Add("Warehouse");
            records.Columns.Add("Items", typeof(int));
            records.Rows.Add(DBNull.Value, "(items in no warehouse)", 1);
            records.Rows.Add("OLD", "OLD", 2);
            records.Rows.Add("X", "X", 1);
            // The arguments are the title, the prompt, the heading of the choice column, the
            // records and the targets offered.
            using (var dialog = new frmFixChoices("STK06 Warehouses", "Choose the warehouse:", "Move to", records, new[] { "MAIN", "SHOP" }.ToList()))
            {
                dialog.Show();
                Application.DoEvents();
                // Summary is empty until a choice is made.
                Assert.Equal("", dialog.Summary);
                DataGridView grid = Ui.Find<DataGridView>(dialog, g => true);
                Assert.Equal(new[] { "Value", "Warehouse", "Items", "Move to" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                // The choice list starts with an empty entry that stands for no move.
                Assert.Equal(new object[] { "", "MAIN", "SHOP" }, ((DataGridViewComboBoxColumn)grid.Columns[3]).Items.Cast<object>());
                grid.Rows[0].Cells["Move to"].Value = "SHOP";
                grid.Rows[1].Cells["Move to"].Value = "MAIN";
                // Choices hold every record by its Value, null for the first. Records left
                // untouched have an empty target.
                Assert.Equal(new[] { (null, "SHOP"), ("OLD", "MAIN"), ("X", "") }, dialog.Choices.Select(c => (c.Key, c.Value)));
                // Summary lists only records that have a target, and names each by its Warehouse
                // text, so the null value reads as its label.
                Assert.Equal("(items in no warehouse) -> SHOP" + Environment.NewLine + "OLD -> MAIN", dialog.Summary);
            }
        }

        [Fact]
        public void ExportWritesTheChecksThenAPageForEachCheckWithProblems()
        {
            // A unique file name in the temp folder keeps runs from clashing.
            string path = Path.Combine(Path.GetTempPath(), "integrity-" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var db = new StandIn(14331, Answers))
            using (frmSystemIntegrity form = Open())
            {
                RunAndWait(form, "btnRunAll");
                // Answers the save dialog by typing the path into its file-name box and pressing
                // Save.
                Ui.Answer(() => Click(form, "btnExport"), d =>
                {
                    Ui.Find<ComboBox>(d, c => c.Text.EndsWith(".xlsx")).Text = path;
                    Press(d, "Save");
                });
                Assert.Equal("Exported to " + path, Get<LabelControl>(form, "lblStatus").Text);
            }
            using (var book = new XLWorkbook(path))
            {
                // One sheet lists the checks, followed by one sheet per check with problem rows:
                // STK01 and STK06.
                Assert.Equal(3, book.Worksheets.Count);
                IXLWorksheet checks = book.Worksheet(1);
                Assert.Equal("Code", checks.Cell(1, 1).GetString());
                Assert.Equal("Result", checks.Cell(1, 4).GetString());
                Assert.Equal("STK01", checks.Cell(2, 1).GetString());
                Assert.Equal("Problems", checks.Cell(2, 4).GetString());
                // A header row plus one row for each of the 86 checks.
                Assert.Equal(87, checks.LastRowUsed().RowNumber());
                IXLWorksheet stk01 = book.Worksheet(2);
                // Each problem sheet starts with a title row, then the column names, then the
                // rows.
                Assert.Equal("STK01 Item stock = its warehouses' stock", stk01.Cell(1, 1).GetString());
                Assert.Equal("PartNumber", stk01.Cell(2, 1).GetString());
                Assert.Equal("D400", stk01.Cell(3, 1).GetString());
                // Numeric values stay numbers in the sheet.
                Assert.Equal(10, stk01.Cell(3, 2).GetDouble());
                Assert.StartsWith("STK06", book.Worksheet(3).Name);
            }
            File.Delete(path);
        }

        [Fact]
        public void CloseClosesTheWindow()
        {
            using (var db = new StandIn(14331, Answers))
            {
                // The form is opened outside a using block, because Close is expected to dispose
                // it.
                frmSystemIntegrity form = Open();
                Click(form, "btnClose");
                Application.DoEvents();
                // In WinForms, closing a form shown without ShowDialog disposes it.
                Assert.True(form.IsDisposed);
            }
        }
    }
}

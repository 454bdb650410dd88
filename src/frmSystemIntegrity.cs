/*
 * Runs database integrity checks over a chosen period and shows the problem rows each one found.
 * On load it builds one CheckRow per catalogued check into a bound list and reads from the run log
 * how far each dated check was already found clean. Run works out each check's period, leaves out
 * checks with nothing left to cover and hands the rest to a BackgroundWorker; its progress reports
 * update the rows on the screen's thread. The focused check's rows fill the lower grid, where a
 * double-click opens or copies a record number. Fix Selected gathers the chosen rows and choices,
 * applies each fix, logs it and runs those checks again, and Export writes everything to one Excel
 * file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using MelvinixDataLib;

namespace MiriVex
{
    /// <summary>
    /// Runs Melvinix's database integrity checks and shows what is damaged.
    /// </summary>
    public partial class frmSystemIntegrity : XtraForm
    {
        public frmSystemIntegrity()
        {
            // Builds the controls and wires their handlers; the checks, dates and database
            // connection are set up later, in the Load handler.
            InitializeComponent();
        }

        #region Data

        /// <summary>
        /// Lets the host application open the record a problem row points at
        /// (double-click in the rows grid). It gets the kind of record (see
        /// <see cref="KindOfColumn"/>, or the kind the check names) and the
        /// number from the row. Return true when the record was opened; when
        /// this is null or returns false the number is put on the clipboard
        /// instead.
        /// </summary>
        public static Func<string, string, bool> OpenRecord;

        /// <summary>
        /// What a column going by this name probably holds, or null when it
        /// does not look like any of those.
        /// </summary>
        public static string KindOfColumn(string column)
        {
            // Null is treated as an empty string, so it falls to the default and returns null;
            // lower-casing first lets "InvoiceNo", "INVOICENO" and "invoiceno" all map to
            // "Invoice".
            switch ((column ?? "").ToLowerInvariant())
            {
                case "invoicenumber":
                case "invoiceno":
                    return "Invoice";

                case "creditnotenumber":
                    return "CreditNote";

                case "grvnumber":
                    return "GRV";

                case "ccvnumber":
                    return "CCV";

                case "supplierinvoiceid":
                    return "SupplierInvoice";

                case "debitnotenumber":
                    return "DebitNote";

                case "partnumber":
                case "itemcode":
                    return "Item";

                case "itemsupplier":
                    return "Supplier";

                case "alias":
                case "code":
                    return "Code";

                case "journalcustomer":
                case "customernumber":
                case "client":
                    return "Customer";

                case "preferredsupplier":
                case "suppliernumber":
                    return "Supplier";

                case "reference":
                case "documentno":
                case "after":
                case "number":
                case "before":
                case "refinv":
                    return "Document";

                // Null tells the double-click handler to try the check's own OpenColumn instead,
                // and to give up when there is none.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The single list behind the checks grid; Run, the worker's progress handler, Fix and
        /// Export all read or change these same objects, always on the screen's thread.
        /// </summary>
        private readonly BindingList<CheckRow> rows = new BindingList<CheckRow>();
        /// <summary>
        /// Stays null when no connection could be made; Run and Fix return at once in that case.
        /// </summary>
        private IntegrityRunner runner;

        /// <summary>A check in the grid with what its last run found.</summary>
        public class CheckRow
        {
            public string Code { get; set; }
            public string Area { get; set; }
            public string Name { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// Null means not counted: never run, still waiting, or ended as Skipped or Error.
            /// </summary>
            public int? Problems { get; set; }
            public double? Seconds { get; set; }
            public string Message { get; set; }

            /// <summary>
            /// The catalog entry this row stands for; set once on load and never changed.
            /// </summary>
            internal IntegrityCheck Check;
            /// <summary>
            /// Null until a run finishes for this row; Run clears it again at the start of each
            /// run, so Fix and Export only see results from the latest run.
            /// </summary>
            internal CheckResult Result;

            /// <summary>The dates the next run of this check would cover.</summary>
            internal DateTime RunFrom, RunTo;

            /// <summary>The period the last run covered, or All for checks that are not dated.</summary>
            public string Period { get; set; }

            /// <summary>
            /// The last day of the last period the check said was already
            /// clean, or null when it has never been run.
            /// </summary>
            public DateTime? CleanTo { get; set; }
        }

        #endregion

        #region Showing the checks

        private void frmSystemIntegrity_Load(object sender, EventArgs e)
        {
            // Every catalogued check gets exactly one row, in catalog order; undated checks show
            // "All" from the start because their period never changes.
            foreach (IntegrityCheck check in CheckCatalog.All())
            {
                rows.Add(new CheckRow
                {
                    Code = check.Code,
                    Area = check.Area,
                    Name = check.Name,
                    Status = "Not run",
                    Check = check,
                    Period = check.Dated ? "" : "All"
                });
            }

            // The list is bound only here; later changes to row properties reach the grid through
            // the RefreshData calls, not through property change events.
            bsChecks.DataSource = rows;
            // Default period is the last twelve months up to and including today.
            dteFrom.DateTime = DateTime.Today.AddMonths(-12);
            dteTo.DateTime = DateTime.Today;

            // The outer try covers connecting; when it fails, runner stays null and the run and
            // fix buttons are turned off, while Export stays on but finds nothing to export.
            try
            {
                runner = IntegrityRunner.ForMelvinix();
                lblDatabase.Text = "Database: " + runner.DatabaseName;

                try
                {
                    // The log is created before it is read, so LoadCleanTo never meets a missing
                    // table on a first use.
                    runner.EnsureLog();
                    LoadCleanTo();
                }
                catch (Exception ex)
                {
                    // A user without permission to create the log table can
                    // still run the checks; they simply cover the chosen
                    // period instead of starting where the last run ended.
                    lblStatus.Text = "The run log could not be opened (" + ex.Message +
                        "); every check uses the dates above.";
                }
            }
            catch (Exception ex)
            {
                lblDatabase.Text = "Database: (not available)";
                lblStatus.Text = "No database connection: " + ex.Message;
                btnRunAll.Enabled = btnRunSelected.Enabled = btnFix.Enabled = false;
            }

            // Shows the description of whichever check the grid focused first, or clears the panel
            // when there is none.
            ShowFocused();
        }

        private void btnRunAll_Click(object sender, EventArgs e)
        {
            Run(rows.ToList());
        }

        private void btnRunSelected_Click(object sender, EventArgs e)
        {
            // Negative handles are group rows in the grid, not checks, so they are dropped before
            // reading the row objects.
            var chosen = gvChecks.GetSelectedRows()
                .Where(h => h >= 0)
                .Select(h => gvChecks.GetRow(h) as CheckRow)
                .Where(r => r != null)
                .ToList();

            if (chosen.Count == 0)
            {
                XtraMessageBox.Show("Select the check(s) to run first.", "System Integrity",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Run(chosen);
        }

        #endregion

        #region How far each run starts

        /// <summary>
        /// Fills in the "Clean up to" column from the log.
        /// </summary>
        private void LoadCleanTo()
        {
            // Holds one date per check code; codes missing from it have no clean period recorded.
            Dictionary<string, DateTime> cleanTo = runner.CleanTo();

            foreach (CheckRow row in rows)
            {
                DateTime date;
                // The log date is kept one day earlier, so a logged value of the 10th shows as
                // clean up to the 9th; undated checks never get a value, because they always cover
                // everything.
                row.CleanTo = row.Check.Dated && cleanTo.TryGetValue(row.Code, out date)
                    ? date.AddDays(-1)
                    : null;
            }

            // Needed because CheckRow raises no change events, so the grid would keep showing the
            // old dates.
            gvChecks.RefreshData();
        }

        #endregion

        #region Running, off the screen's thread

        /// <summary>
        /// Runs the given checks over the chosen period, while checks that have
        /// already been clean up to a certain day start the day after it.
        /// </summary>
        private void Run(List<CheckRow> toRun)
        {
            // A second run while one is in progress is ignored rather than queued.
            if (bgwRun.IsBusy || runner == null) return;

            if (dteFrom.EditValue == null || dteTo.EditValue == null ||
                dteFrom.DateTime.Date > dteTo.DateTime.Date)
            {
                XtraMessageBox.Show("Choose the period to check: a From date on or before the To date.",
                    "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Adding a day makes the To date inclusive: choosing the 1st to the 31st gives from =
            // the 1st and to = midnight on the day after the 31st.
            DateTime from = dteFrom.DateTime.Date, to = dteTo.DateTime.Date.AddDays(1);
            // Read once here on the screen's thread; the worker only sees the dates already worked
            // out on each row.
            bool sinceClean = chkSinceClean.Checked;

            // Checks already clean for the whole period stay on screen with a
            // message saying why they were left out.
            var kept = new List<CheckRow>();

            foreach (CheckRow row in toRun)
            {
                // Every result from an earlier run is cleared first, so a check that is left out
                // below shows only why it was left out.
                row.Problems = null;
                row.Seconds = null;
                row.Message = "";
                row.Result = null;
                row.RunFrom = from;
                row.RunTo = to;

                // The start only moves later, never earlier: with from on the 1st and CleanTo on
                // the 20th, RunFrom becomes the 21st; with CleanTo on the 20th of an earlier month
                // than from, the chosen start stays.
                if (row.Check.Dated && sinceClean &&
                    row.CleanTo.HasValue && row.CleanTo.Value.AddDays(1) > from)
                {
                    row.RunFrom = row.CleanTo.Value.AddDays(1);
                }

                // Because from is always before to, this can only happen after the start was moved
                // past the clean day, so CleanTo is known to have a value below; e.g. To on the
                // 20th gives RunTo on the 21st, equal to RunFrom.
                if (row.Check.Dated && row.RunFrom >= row.RunTo)
                {
                    row.Status = "OK";
                    row.Period = "";
                    row.Message = "Already clean up to " + row.CleanTo.Value.ToShortDateString() + ".";
                }
                else
                {
                    row.Status = "Waiting";
                    // The shown period takes the day back off RunTo, so it reads as the days the
                    // user picked.
                    row.Period = row.Check.Dated
                        ? row.RunFrom.ToShortDateString() + " - " + row.RunTo.AddDays(-1).ToShortDateString()
                        : "All";
                    kept.Add(row);
                }
            }

            // From here on only checks with something left to cover are passed on.
            toRun = kept;

            if (toRun.Count == 0)
            {
                gvChecks.RefreshData();
                lblStatus.Text = "Nothing to run: the period was already found clean.";
                return;
            }

            gvChecks.RefreshData();
            // Export is turned off too, so no page is built from results that are half filled in;
            // RunWorkerCompleted turns all four back on.
            btnRunAll.Enabled = btnRunSelected.Enabled = btnFix.Enabled = btnExport.Enabled = false;
            lblStatus.Text = "Running " + toRun.Count + " check(s)...";
            // The list goes to the worker as its argument; the worker reads the rows but changes
            // them only through progress reports.
            bgwRun.RunWorkerAsync(toRun);
        }

        private void bgwRun_DoWork(object sender, DoWorkEventArgs e)
        {
            List<CheckRow> toRun = (List<CheckRow>)e.Argument;
            int done = 0;

            foreach (CheckRow row in toRun)
            {
                // A report with a null result is the "starting" signal the progress handler uses
                // to show this check as Running.
                bgwRun.ReportProgress(0, new object[] { row, null });

                // Not wrapped in a try: an exception here ends the whole run, and
                // RunWorkerCompleted then shows it as "Stopped".
                CheckResult result = runner.Run(row.Check, row.RunFrom, row.RunTo);

                try
                {
                    // A failed log write is added to the result's message instead of stopping the
                    // run, so the result still reaches the screen.
                    runner.Log(result, AppSession.UserName);
                }
                catch (Exception ex)
                {
                    result.Message = result.Message + " (Not recorded in the run log: " + ex.Message + ")";
                }

                done++;
                // Integer percent of checks finished; 3 of 8 gives 37.
                bgwRun.ReportProgress(done * 100 / toRun.Count, new object[] { row, result });
            }
        }

        private void bgwRun_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the screen's thread, which is why it is the place that changes the row and
            // refreshes the grid.
            object[] state = (object[])e.UserState;
            CheckRow row = (CheckRow)state[0];
            CheckResult result = state[1] as CheckResult;

            if (result == null)
            {
                row.Status = "Running";
                lblStatus.Text = "Running " + row.Code + " " + row.Name + "...";
            }
            else
            {
                row.Result = result;
                row.Status = StatusText(result.Status);
                // Only Passed and Failed carry a meaningful count; Skipped and Error leave the
                // column blank.
                row.Problems = result.Status == CheckStatus.Passed || result.Status == CheckStatus.Failed
                    ? result.ProblemCount
                    : null;
                row.Seconds = result.Duration.TotalSeconds;
                row.Message = result.Message;
            }

            gvChecks.RefreshData();

            // Updates the details panel only when the check that just changed is the one being
            // looked at.
            if (gvChecks.GetFocusedRow() == row) ShowFocused();
        }

        private void bgwRun_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            btnRunAll.Enabled = btnRunSelected.Enabled = btnFix.Enabled = btnExport.Enabled = true;

            try { LoadCleanTo(); }       // The runner wrote fresh rows to the log.
            catch { /* The run itself shows on screen; the log is a bonus. */ }

            // Counts over every row in the list, so results kept from earlier runs of checks
            // outside this batch are included.
            int failed = rows.Count(r => r.Result != null && r.Result.Status == CheckStatus.Failed);
            int errors = rows.Count(r => r.Result != null && r.Result.Status == CheckStatus.Error);

            // e.Error is set when the worker threw, e.g. from runner.Run; the totals are then left
            // out.
            lblStatus.Text = e.Error != null
                ? "Stopped: " + e.Error.Message
                : "Done at " + DateTime.Now.ToString("HH:mm") + ": " + failed + " check(s) found problems" +
                  (errors > 0 ? ", " + errors + " could not run" : "") + ".";

            ShowFocused();
        }

        /// <summary>
        /// Any status not listed here, such as Fixed, reads as "Not run".
        /// </summary>
        private static string StatusText(CheckStatus status)
        {
            switch (status)
            {
                case CheckStatus.Passed: return "OK";
                case CheckStatus.Failed: return "Problems";
                case CheckStatus.Skipped: return "Skipped";
                case CheckStatus.Error: return "Error";
                default: return "Not run";
            }
        }

        #endregion

        #region Problem details

        private void gvChecks_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            ShowFocused();
        }

        /// <summary>Shows what the focused row found in the panel below the grid.</summary>
        private void ShowFocused()
        {
            CheckRow row = gvChecks.GetFocusedRow() as CheckRow;

            if (row == null)
            {
                memoDescription.Text = "";
                gcRows.DataSource = null;
                return;
            }

            // The fix line tells the user whether the check needs rows picked in the lower grid,
            // which is what btnFix_Click asks for when FixKeyColumn is set.
            memoDescription.Text = row.Code + "  " + row.Name + Environment.NewLine +
                row.Check.Description +
                (row.Check.CanFix
                    ? Environment.NewLine + "Fix Selected: " + row.Check.FixDescription +
                      (string.IsNullOrEmpty(row.Check.FixKeyColumn) ? "" : " (select the rows below first)")
                    : Environment.NewLine + "No automatic fix: put these right in Melvinix.");

            // The lower grid always shows the focused check's rows, which is why Fix can only read
            // selected keys for the focused check.
            gcRows.DataSource = row.Result != null ? row.Result.Rows : null;
            // Each check returns a table with its own columns, so the columns are rebuilt from the
            // new table; the double-click and fix code look columns up by these field names.
            gvRows.PopulateColumns();
            gvRows.BestFitColumns();
        }

        /// <summary>
        /// Opens the record behind the problem cell you double-clicked through
        /// <see cref="OpenRecord"/>, or copies its number to the clipboard.
        /// </summary>
        private void gvRows_DoubleClick(object sender, EventArgs e)
        {
            CheckRow row = gvChecks.GetFocusedRow() as CheckRow;
            if (row == null) return;

            // MousePosition is in screen coordinates and has to be turned into the grid's
            // coordinates before the hit test.
            GridHitInfo hit = gvRows.CalcHitInfo(gcRows.PointToClient(MousePosition));
            // Leaves out clicks on headers, empty space and group rows.
            if (!hit.InRowCell || hit.RowHandle < 0) return;

            string fieldName = hit.Column.FieldName;
            string kind = KindOfColumn(fieldName);

            // When the column itself says nothing, the check may name the
            // column to open and what it holds.
            if (kind == null && !string.IsNullOrEmpty(row.Check.OpenColumn) && gvRows.Columns[row.Check.OpenColumn] != null)
            {
                fieldName = row.Check.OpenColumn;
                kind = row.Check.OpenKind;
            }

            if (kind == null)
            {
                lblStatus.Text = "Nothing to open from this column: double-click an item, document, customer or supplier number.";
                return;
            }

            // Null cell values become an empty string through Convert.ToString, which the next
            // line treats as nothing to open.
            string number = Convert.ToString(gvRows.GetRowCellValue(hit.RowHandle, fieldName)).Trim();
            if (number.Length == 0 || number == "NA") return;

            if (OpenRecord != null)
            {
                try
                {
                    // A false return falls through to the clipboard below; an exception shows a
                    // warning and copies nothing.
                    if (OpenRecord(kind, number))
                    {
                        lblStatus.Text = "Opened " + kind + " " + number + ".";
                        return;
                    }
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(kind + " " + number + " could not be opened.\n\n" + ex.Message,
                        "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            Clipboard.SetText(number);
            // The "was not found" text appears only when a handler exists and returned false.
            lblStatus.Text = (OpenRecord != null ? kind + " " + number + " was not found. " : "") +
                number + " copied to the clipboard.";
        }

        #endregion

        #region Fixing

        /// <summary>
        /// Changes the problem rows of the checks that found any and have an
        /// automatic fix, one transaction per check.
        /// </summary>
        private void btnFix_Click(object sender, EventArgs e)
        {
            // Fixes are refused while checks are running, since both use the same runner and rows.
            if (bgwRun.IsBusy || runner == null) return;

            // Only checks that found problems in their latest run and have an automatic fix are
            // kept; other selected checks are silently skipped.
            List<CheckRow> chosen = gvChecks.GetSelectedRows()
                .Where(h => h >= 0)
                .Select(h => gvChecks.GetRow(h) as CheckRow)
                .Where(r => r != null && r.Check.CanFix && r.Result != null && r.Result.Status == CheckStatus.Failed)
                .ToList();

            if (chosen.Count == 0)
            {
                XtraMessageBox.Show("Select checks that found problems and have an automatic fix (the " +
                    "description says so), after running them.",
                    "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Checks that change customer or supplier accounts fix only the
            // rows their problem rows point at - chosen in the grid, so
            // nothing changes silently.
            var keys = new Dictionary<CheckRow, List<string>>();
            CheckRow focused = gvChecks.GetFocusedRow() as CheckRow;
            // Keys can only come from the focused check, because the lower grid shows that check's
            // rows alone; any other selected check needing keys gets no values and stops the whole
            // fix before anything changes.
            foreach (CheckRow row in chosen.Where(x => !string.IsNullOrEmpty(x.Check.FixKeyColumn)))
            {
                var values = new List<string>();
                if (row == focused && gvRows.Columns[row.Check.FixKeyColumn] != null)
                {
                    // Distinct keeps each key once, so selecting two rows of the same account
                    // sends that key a single time.
                    values = gvRows.GetSelectedRows().Where(h => h >= 0)
                        .Select(h => Convert.ToString(gvRows.GetRowCellValue(h, row.Check.FixKeyColumn)))
                        .Distinct().ToList();
                }
                if (values.Count == 0)
                {
                    XtraMessageBox.Show(row.Code + " changes customer or supplier accounts, so it fixes " +
                        "only the problem rows you choose: click the check, select its rows in the grid below " +
                        "(Ctrl or Shift to select several), then Fix Selected.",
                        "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                keys[row] = values;
            }

            // Checks that can only move their records to a customer or
            // supplier that exists ask whose each one should get first.
            var choices = new Dictionary<CheckRow, List<KeyValuePair<string, string>>>();
            var choiceText = new Dictionary<CheckRow, string>();
            // Runs for each check with choice SQL before anything changes, so cancelling any
            // dialog aborts every fix.
            foreach (CheckRow row in chosen.Where(x => !string.IsNullOrWhiteSpace(x.Check.FixChoiceSql)))
            {
                DataTable records, options;
                try
                {
                    records = runner.Query(row.Check.FixChoiceSql);
                    options = runner.Query(row.Check.FixOptionsSql);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(row.Code + ": could not read what to choose from: " + ex.Message,
                        "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A check with nothing to choose for gets no dialog and no entry in choices; the
                // fix still runs for it.
                if (records.Rows.Count == 0) continue;

                using (var choiceForm = new frmFixChoices(row.Code + " " + row.Check.Name,
                    row.Check.FixChoicePrompt, row.Check.FixChoiceHeading, records,
                    options.Rows.Cast<DataRow>().Select(o => Convert.ToString(o[0])).ToList()))
                {
                    if (choiceForm.ShowDialog(this) != DialogResult.OK) return;
                    choices[row] = choiceForm.Choices;
                    choiceText[row] = choiceForm.Summary;
                }
            }

            // Shows the selected-row count for checks fixed by key, otherwise the problem count
            // from the last run.
            string summary = string.Join(Environment.NewLine + Environment.NewLine,
                chosen.Select(r => r.Code + " (" +
                    (keys.ContainsKey(r) ? keys[r].Count + " selected row(s)" : r.Problems + " problem row(s)") + "): " +
                    r.Check.FixDescription +
                    (choiceText.ContainsKey(r) && choiceText[r].Length > 0 ? Environment.NewLine + choiceText[r] : "")));

            // Button2, No, is the default, so pressing Enter does not start the fixes.
            if (XtraMessageBox.Show("These fixes change data in " + runner.DatabaseName + ". Each runs all or nothing." +
                    Environment.NewLine + Environment.NewLine + summary + Environment.NewLine + Environment.NewLine +
                    "Make a backup first. Run the fixes now?",
                "System Integrity", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            var done = new List<string>();
            var notDone = new List<string>();
            Cursor = Cursors.WaitCursor;

            try
            {
                // Each check is fixed separately: a failure is recorded and the loop goes on with
                // the next one.
                foreach (CheckRow row in chosen)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    // The logged result has an empty rows table and reuses the period of the run
                    // that found the problems.
                    var result = new CheckResult
                    {
                        Check = row.Check,
                        RunAt = DateTime.Now,
                        Rows = new DataTable(),
                        From = row.Result.From,
                        To = row.Result.To
                    };

                    try
                    {
                        // Null keys or choices are passed for checks that need none of them.
                        int changed = runner.Fix(row.Check, row.RunFrom, row.RunTo,
                            keys.ContainsKey(row) ? keys[row] : null, AppSession.UserName,
                            choices.ContainsKey(row) ? choices[row] : null);
                        result.Status = CheckStatus.Fixed;
                        result.Message = "Fix changed " + changed + " row(s).";
                        done.Add(row.Code + ": " + changed + " row(s) changed");
                    }
                    catch (Exception ex)
                    {
                        result.Status = CheckStatus.Error;
                        result.Message = "Fix failed, nothing changed: " + ex.Message;
                        notDone.Add(row.Code + ": " + ex.Message);
                    }

                    // Measures the fix call alone, including a failed one.
                    result.Duration = watch.Elapsed;

                    try { runner.Log(result, AppSession.UserName); }
                    catch { /* Shows to the user below anyway. */ }
                }
            }
            finally
            {
                // The wait cursor is reset even when something outside the inner try throws.
                Cursor = Cursors.Default;
            }

            XtraMessageBox.Show((done.Count > 0 ? "Fixed:" + Environment.NewLine + string.Join(Environment.NewLine, done) : "") +
                (notDone.Count > 0 ? Environment.NewLine + Environment.NewLine + "Not fixed (nothing changed):" + Environment.NewLine + string.Join(Environment.NewLine, notDone) : "") +
                Environment.NewLine + Environment.NewLine + "The checks run again now to show what is left.",
                "System Integrity", MessageBoxButtons.OK,
                notDone.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // Run again so the screen shows what is still wrong.
            Run(chosen);
        }

        #endregion

        #region Excel

        private void gvChecks_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Only the Result column is tinted; every other cell keeps the grid's own look.
            if (e.Column != colStatus) return;

            CheckRow row = gvChecks.GetRow(e.RowHandle) as CheckRow;
            if (row == null || row.Result == null) return;

            // Skipped and not-run rows get no tint, because only these three statuses are given a
            // background.
            switch (row.Result.Status)
            {
                case CheckStatus.Passed:
                    e.Appearance.BackColor = Color.FromArgb(229, 244, 228);
                    break;

                case CheckStatus.Failed:
                    e.Appearance.BackColor = Color.FromArgb(251, 235, 235);
                    break;

                case CheckStatus.Error:
                    e.Appearance.BackColor = Color.FromArgb(249, 238, 218);
                    break;
            }
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            // Exports the problem rows; the checks that passed need no page.
            List<CheckRow> toExport = rows.Where(r => r.Result != null && r.Result.ProblemCount > 0).ToList();

            // Export needs at least one finished run; when every check passed, only the checks
            // grid page is written.
            if (rows.All(r => r.Result == null))
            {
                XtraMessageBox.Show("Run the checks first.", "System Integrity",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string fileName;

            using (var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "System Integrity " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".xlsx"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                fileName = dialog.FileName;
            }

            // One hidden grid per check that found something, so each gets
            // its own page in the export; nothing shows on screen.
            var hidden = new List<GridControl>();

            try
            {
                using var print = new DevExpress.XtraPrinting.PrintingSystem();
                using var composite = new DevExpress.XtraPrintingLinks.CompositeLink(print);
                // The checks grid goes in first, so it becomes the first page of the workbook.
                composite.Links.Add(new DevExpress.XtraPrinting.PrintableComponentLink(print) { Component = gcChecks });

                foreach (CheckRow row in toExport)
                {
                    // The grid is kept hidden and gets its own BindingContext so it can bind to
                    // the check's table without sharing the form's bindings.
                    var grid = new GridControl { Visible = false, BindingContext = new BindingContext() };
                    var view = new GridView(grid);
                    grid.MainView = view;
                    // Adding the grid to the form lets it be set up as a real control; the finally
                    // block removes it again.
                    Controls.Add(grid);

                    grid.DataSource = row.Result.Rows;
                    // Columns are built from the table, as in the on-screen rows grid.
                    view.PopulateColumns();
                    view.ViewCaption = row.Code + " " + row.Name;
                    view.OptionsView.ShowViewCaption = true;
                    hidden.Add(grid);

                    composite.Links.Add(new DevExpress.XtraPrinting.PrintableComponentLink(print) { Component = grid });
                }

                // Gives every link its own page, and SingleFilePageByPage writes those pages into
                // one workbook.
                composite.CreatePageForEachLink();
                composite.ExportToXlsx(fileName, new DevExpress.XtraPrinting.XlsxExportOptions
                {
                    ExportMode = DevExpress.XtraPrinting.XlsxExportMode.SingleFilePageByPage
                });

                lblStatus.Text = "Exported to " + fileName;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("The results could not be exported.\n\n" + ex.Message,
                    "System Integrity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success, on failure and after a cancelled dialog alike, so no hidden
                // grid stays on the form.
                foreach (GridControl grid in hidden)
                {
                    Controls.Remove(grid);
                    grid.Dispose();
                }
            }
        }

        #endregion

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}

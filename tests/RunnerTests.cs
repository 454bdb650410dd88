using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace MiriVex.Tests
{
    /// <summary>The library as a host calls it without the window: the catalog and IntegrityRunner.</summary>
    public class RunnerTests
    {
        /// <summary>
        /// Finds a check by its code in the full catalog. Single throws if the code is missing or
        /// appears twice, so a renamed check fails the test here.
        /// </summary>
        private static IntegrityCheck Check(string code)
        {
            return CheckCatalog.All().Single(c => c.Code == code);
        }

        [Fact]
        public void TheCatalogHoldsEveryCheckOnceWithItsFixes()
        {
            List<IntegrityCheck> all = CheckCatalog.All();
            // The catalog's size is fixed at 86. The window tests count the same number of grid
            // rows and export rows.
            Assert.Equal(86, all.Count);
            // Codes are unique: the count of distinct codes must equal the total count.
            Assert.Equal(all.Count, all.Select(c => c.Code).Distinct().Count());
            // Order matters, because the window lists checks in catalog order and its tests select
            // grid rows by index.
            Assert.Equal(new[] { "STK01", "STK02", "STK03" }, all.Take(3).Select(c => c.Code));
            IntegrityCheck stk06 = all.Single(c => c.Code == "STK06");
            // STK06 is a fix that asks the user first. It has a heading for the choice column and
            // reads the answers from a #Choices temp table.
            Assert.True(stk06.CanFix);
            Assert.Equal("Move to", stk06.FixChoiceHeading);
            Assert.Contains("#Choices", stk06.FixSql);
            // DEB01's fix is keyed: the keys the user selects come from the InvoiceNumber column
            // of its problem rows.
            Assert.Equal("InvoiceNumber", all.Single(c => c.Code == "DEB01").FixKeyColumn);
            // The pieces MelvinixDataLib builds are spliced into the checks' SQL.
            Assert.Contains("AND NOT ((j.JournalType = 'CLNT'", all.Single(c => c.Code == "ACC02").Sql);
            Assert.Contains("IN ('MBRED', 'ABRED')", all.Single(c => c.Code == "STK08").Sql);
            // COD01 groups its rows on an upper-cased, REPLACE-d form of the value, so the
            // comparison ignores case and whatever the REPLACE strips.
            Assert.Contains("PARTITION BY UPPER(REPLACE(", all.Single(c => c.Code == "COD01").Sql);
        }

        [Fact]
        public void RunAllEndsEachCheckByWhatTheDatabaseAnswers()
        {
            // One check for each outcome. STK01 gets two rows back and STK05 gets nothing. ALI01
            // depends on an OBJECT_ID probe that answers 0. ACC01 runs into a SQL error.
            IntegrityCheck found = Check("STK01"), clean = Check("STK05"), skipped = Check("ALI01"), broken = Check("ACC01");
            using (var db = new StandIn(0,
                "== AS WarehousesOwn", "columns: PartNumber nvarchar | ItemOwn float", "A1 | 3", "B2 | NULL",
                "== OBJECT_ID('dbo.AccJournalAccounts')", "columns: Ok int", "1",
                "== OBJECT_ID('dbo.InventoryAlias')", "columns: Ok int", "0",
                "== WHERE a.JournalID IS NULL OR NOT EXISTS", "error: Invalid column name 'GLAccountName'.",
                "== FROM dbo.InventoryAliasWarehouse w", "error: Invalid object name 'dbo.InventoryAliasWarehouse'."))
            {
                IntegrityRunner runner = db.Runner();
                var seen = new List<string>();
                // The callback fires once per check, in the order the checks were given, as each
                // result is made.
                List<CheckResult> results = runner.RunAll(new[] { found, clean, skipped, broken }, r => seen.Add(r.Check.Code));

                Assert.Equal(new[] { "STK01", "STK05", "ALI01", "ACC01" }, seen);
                Assert.Equal(new[] { CheckStatus.Failed, CheckStatus.Passed, CheckStatus.Skipped, CheckStatus.Error }, results.Select(r => r.Status).ToArray());
                // Two answer rows make two problems. A NULL in a row's value still counts as a
                // row.
                Assert.Equal("2 problem row(s).", results[0].Message);
                Assert.Equal("B2", results[0].Rows.Rows[1]["PartNumber"]);
                Assert.Equal("No problems found.", results[1].Message);
                // This skip comes from the OBJECT_ID probe answering 0, not from an error.
                Assert.StartsWith("This database doesn't have", results[2].Message);
                Assert.Contains("Invalid column name 'GLAccountName'.", results[3].Message);
                // Each check runs inside a transaction that is rolled back.
                Assert.Equal(4, db.Log.Split('\n').Count(l => l == "-- rollback"));
                Assert.DoesNotContain("-- commit", db.Log);

                foreach (CheckResult result in results) runner.Log(result, "ANNE");
                List<string> inserts = db.Batches.Where(b => b.StartsWith("INSERT dbo.SystemIntegrityLog")).ToList();
                Assert.Equal(3, inserts.Count);   // a skipped run is not logged
                // The undated STK01 sends NULL for its period.
                Assert.Contains("-- @Code = N'STK01'\n-- @From = NULL", inserts[0]);
                // The user name passed to Log is sent as RunBy, and the number of problem rows is
                // sent as Problems.
                Assert.Contains("-- @RunBy = N'ANNE'\n-- @Status = N'Failed'\n-- @Problems = 2", inserts[0]);
                Assert.Contains("-- @Status = N'Passed'\n-- @Problems = 0", inserts[1]);
                Assert.Contains("-- @Code = N'ACC01'", inserts[2]);
                Assert.Contains("-- @Status = N'Error'", inserts[2]);

                // The stock checks that read the alias tables are skipped where there are none.
                Assert.Equal(CheckStatus.Skipped, runner.Run(Check("STK04")).Status);
                Assert.Equal(CheckStatus.Skipped, runner.Run(Check("STK06")).Status);
            }
        }

        [Fact]
        public void RunCoversTheLastTwelveMonthsOrTheGivenPeriodForDatedChecks()
        {
            // DEB14 is dated, so its SQL takes a period.
            IntegrityCheck dated = Check("DEB14");
            Assert.True(dated.Dated);
            using (var db = new StandIn(0))
            {
                CheckResult result = db.Runner().Run(dated);
                // With no period given, the runner covers twelve months back from today up to
                // tomorrow. To is therefore an exclusive end that takes in all of today.
                Assert.Equal(DateTime.Today.AddMonths(-12), result.From);
                Assert.Equal(DateTime.Today.AddDays(1), result.To);
                // The period reaches the server as datetime parameters, which the log shows with
                // milliseconds.
                Assert.Contains("-- @From = " + DateTime.Today.AddMonths(-12).ToString("yyyy-MM-dd") + " 00:00:00.000", db.Log);

                // For an undated check the result keeps no period, even when one is passed in.
                CheckResult undated = db.Runner().Run(Check("STK01"), new DateTime(2026, 1, 1), new DateTime(2026, 2, 1));
                Assert.Null(undated.From);
                Assert.Null(undated.To);
                // Both dates are sent all the same.
                Assert.Contains("-- @From = 2026-01-01 00:00:00.000\n-- @To = 2026-02-01 00:00:00.000", db.Batches.Last());
            }
        }

        [Fact]
        public void AnUnreachableDatabaseEndsTheCheckAsError()
        {
            var runner = new IntegrityRunner("Data Source=127.0.0.1,1;Initial Catalog=Melvinix;User ID=t;Password=t;Connect Timeout=2;Pooling=false");
            CheckResult result = runner.Run(Check("STK01"));
            Assert.Equal(CheckStatus.Error, result.Status);
            // A connection failure is caught and turned into an Error result with no problem rows,
            // rather than being thrown.
            Assert.StartsWith("The check could not run: ", result.Message);
            Assert.Equal(0, result.ProblemCount);
        }

        [Fact]
        public void LogCutsTheMessageAndKeepsThePeriodOfDatedRuns()
        {
            using (var db = new StandIn(0))
            {
                // A hand-built result stands in for a run: a dated check with a period and a
                // 620-character message.
                var result = new CheckResult
                {
                    Check = Check("DEB14"), Status = CheckStatus.Error, Rows = new DataTable(), RunAt = new DateTime(2026, 3, 4, 5, 6, 7),
                    From = new DateTime(2026, 1, 1), To = new DateTime(2026, 2, 1), Message = new string('m', 620)
                };
                // A null user is logged as NULL.
                db.Runner().Log(result, null);
                // A NotRun result writes nothing, so only one INSERT comes out of the two calls.
                db.Runner().Log(new CheckResult { Check = Check("STK01"), Status = CheckStatus.NotRun }, "X");
                string insert = db.Batches.Single(b => b.StartsWith("INSERT"));
                Assert.Contains("-- @From = 2026-01-01 00:00:00.000\n-- @To = 2026-02-01 00:00:00.000\n-- @RunAt = 2026-03-04 05:06:07.000\n-- @RunBy = NULL", insert);
                // Only the first 500 characters of the message are sent.
                Assert.Contains("-- @Message = N'" + new string('m', 500) + "'", insert);
            }
        }

        [Fact]
        public void EnsureLogCreatesTheLogOnlyWhenMissingAndCleanToReadsItBack()
        {
            // The MAX(PeriodTo) answer plays the part of the log's read-back: one row per code,
            // with the second code in lower case.
            using (var db = new StandIn(0,
                "== MAX(PeriodTo)", "columns: Code nvarchar | PeriodTo datetime", "DEB14 | 2026-12-01", "stk03 | 2026-06-30"))
            {
                IntegrityRunner runner = db.Runner();
                runner.EnsureLog();
                // The CREATE is guarded by OBJECT_ID, so EnsureLog creates nothing where the log
                // table already exists. Carriage returns are removed before the match.
                Assert.Contains("IF OBJECT_ID('dbo.SystemIntegrityLog') IS NULL\nCREATE TABLE dbo.SystemIntegrityLog", db.Log.Replace("\r", ""));
                Dictionary<string, DateTime> cleanTo = runner.CleanTo();
                Assert.Equal(new DateTime(2026, 12, 1), cleanTo["DEB14"]);
                // The lower-case code from the log is found under STK03, so codes are matched
                // without regard to case.
                Assert.Equal(new DateTime(2026, 6, 30), cleanTo["STK03"]);
                // Only passed runs that stored an end date count toward how far a check is clean.
                Assert.Contains("WHERE Status = 'Passed' AND PeriodTo IS NOT NULL", db.Log);
            }
        }

        [Fact]
        public void DatabaseNameIsTheServerAndTheDatabase()
        {
            // The name is built from the Data Source and Initial Catalog of the connection string,
            // joined by a slash.
            Assert.Equal("SRV01 / Shop", new IntegrityRunner("Data Source=SRV01;Initial Catalog=Shop").DatabaseName);
        }

        [Fact]
        public void QueryReturnsTheLastRowsetAndChangesNothing()
        {
            // The answer has two rowsets. The second one, a Warehouse column holding MAIN and
            // SHOP, is the one Query returns.
            using (var db = new StandIn(0,
                "== FROM dbo.WareHouse", "columns: A int", "1", "columns: Warehouse nvarchar", "MAIN", "SHOP",
                "== dbo.Missing", "error: Invalid object name 'dbo.Missing'."))
            {
                DataTable table = db.Runner().Query("SELECT Warehouse FROM dbo.WareHouse");
                Assert.Equal(new[] { "MAIN", "SHOP" }, table.Rows.Cast<DataRow>().Select(r => (string)r[0]));
                // A batch that no answer fits gives a table with no columns, not null.
                Assert.Empty(db.Runner().Query("SELECT 1 FROM dbo.Nothing").Columns.Cast<DataColumn>());
                // SQL errors from Query are thrown as SqlException instead of being turned into a
                // result.
                Assert.Throws<SqlException>(() => db.Runner().Query("SELECT * FROM dbo.Missing"));
                Assert.DoesNotContain("-- commit", db.Log);
            }
        }

        [Fact]
        public void AKeyedFixRefusesToRunWithoutSelectedKeysBeforeItConnects()
        {
            // Nothing answers at this address. If Fix connected first, the test would see a
            // connection error instead of the expected InvalidOperationException.
            var runner = new IntegrityRunner("Data Source=127.0.0.1,1;Initial Catalog=Melvinix;User ID=t;Password=t;Pooling=false");
            var e = Assert.Throws<InvalidOperationException>(() => runner.Fix(Check("DEB01"), DateTime.Today, DateTime.Today));
            Assert.Equal("DEB01 fixes only the problem rows you select.", e.Message);
            // An empty key list is refused just like no list at all.
            e = Assert.Throws<InvalidOperationException>(() => runner.Fix(Check("DEB01"), DateTime.Today, DateTime.Today, new List<string>(), "A"));
            Assert.Equal("DEB01 fixes only the problem rows you select.", e.Message);
            // A check with no fix of any kind is refused with its own message.
            e = Assert.Throws<InvalidOperationException>(() => runner.Fix(Check("DUP01"), DateTime.Today, DateTime.Today));
            Assert.Equal("DUP01 has no automatic fix.", e.Message);
        }

        [Fact]
        public void FixSendsTheKeysAndChoicesAsXmlAndCommitsTheCountOfItsLastRowset()
        {
            using (var db = new StandIn(0, "== FROM #Choices c", "columns: A int", "1", "columns: Changed int", "7"))
            {
                // Three choices: a null from-value, a from-value and a target that both need XML
                // escaping, and an empty target.
                var choices = new[]
                {
                    new KeyValuePair<string, string>(null, "MAIN"),
                    new KeyValuePair<string, string>("O&LD", "SHOP <2>"),
                    new KeyValuePair<string, string>("KEEP", "")
                };
                // A key containing '<' and a null user exercise escaping and the default user
                // name.
                int changed = db.Runner().Fix(Check("STK06"), new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), new[] { "a<b", "c" }, null, choices);

                // The count is read from the last rowset (Changed = 7); the first rowset is
                // ignored.
                Assert.Equal(7, changed);
                string fix = db.Batches.Single(b => b.Contains("#Choices"));
                Assert.StartsWith("SET NOCOUNT ON;\nCREATE TABLE #Choices", fix);
                // Each key becomes a <k> element, with its text escaped.
                Assert.Contains("-- @Keys = N'<k>a&lt;b</k><k>c</k>'", fix);
                // Choices are grouped by target into <c t=...>, with one <f> per from-value. A
                // null from-value adds no <f>, and the KEEP choice, which has an empty target, is
                // left out.
                Assert.Contains("-- @Choices = N'<c t=\"MAIN\"></c><c t=\"SHOP &lt;2&gt;\"><f>O&amp;LD</f></c>'", fix);
                // A null user is sent as SYSTEM.
                Assert.Contains("-- @User = N'SYSTEM'", fix);
                // A fix that succeeds commits, and the commit is the last thing logged.
                Assert.EndsWith("-- commit", db.Log.Trim());
            }
        }

        [Fact]
        public void AKeyedFixFirstFillsKeysFromTheXml()
        {
            using (var db = new StandIn(0))
            {
                Assert.Equal(0, db.Runner().Fix(Check("DEB01"), DateTime.Today, DateTime.Today, new[] { "INV1" }, "ANNE"));
                string fix = db.Batches.Single(b => b.Contains("#Keys"));
                // The keys are unpacked from the @Keys XML, trimmed and made distinct in #Keys
                // before the check's fix SQL runs.
                Assert.StartsWith("SET NOCOUNT ON;\nSELECT DISTINCT LTRIM(RTRIM(n.k.value('.', 'nvarchar(200)'))) AS [Key] INTO #Keys", fix);
                // DEB01 asks for no choices, so no #Choices table is created.
                Assert.DoesNotContain("#Choices (FromValue", fix);
                Assert.Contains("-- @User = N'ANNE'", fix);
            }
        }

        [Fact]
        public void AFailingFixRollsBackAndRethrows()
        {
            using (var db = new StandIn(0, "== FROM #Choices c", "error: The INSERT statement conflicted with a constraint."))
            {
                var e = Assert.Throws<SqlException>(() => db.Runner().Fix(Check("STK06"), DateTime.Today, DateTime.Today, null, "A", null));
                Assert.Contains("conflicted with a constraint", e.Message);
                // Rollback is the last step and no commit comes before it. The SqlException
                // reaches the caller.
                Assert.EndsWith("-- rollback", db.Log.Trim());
                Assert.DoesNotContain("-- commit", db.Log);
            }
        }

        [Fact]
        public void AManualFixGetsTheConnectionAndCommitsItsOwnCount()
        {
            // This check has a FixCode delegate and no FixSql. The delegate receives the
            // connection, the transaction and the key list, and its return value is the count.
            var check = new IntegrityCheck { Code = "X01", FixCode = (c, t, keys) => keys.Count + 40 };
            using (var db = new StandIn(0))
            {
                // No keys were passed, yet keys.Count works and adds nothing. The runner therefore
                // hands FixCode an empty list, not null.
                Assert.Equal(40, db.Runner().Fix(check, DateTime.Today, DateTime.Today));
                // The runner opens a transaction around FixCode and commits it afterwards.
                Assert.EndsWith("-- begin transaction\n-- commit", db.Log.Trim());
            }
        }
    }
}

/*
 * Runs integrity checks against one SQL Server database and applies their fixes. Each run opens
 * its own connection, executes the check's SQL inside a read-committed transaction that is always
 * rolled back, and turns the last rowset into a CheckResult; RunAll repeats this over a list. Fix
 * packs the selected keys and chosen remedies into XML, unpacks them into temp tables ahead of the
 * fix SQL, and commits under serializable isolation. Log writes results to dbo.SystemIntegrityLog,
 * which EnsureLog creates, and CleanTo reads back the latest passed end date per check code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using MelvinixDataLib;

namespace MiriVex {
    public class IntegrityRunner {
        /// <summary>
        /// Every method opens and disposes its own connection from this string, so the runner holds
        /// no open connection between calls.
        /// </summary>
        private readonly string connectionString;
        /// <summary>
        /// Applied to the requirement, check, query and fix commands; the log commands keep the
        /// ADO.NET default.
        /// </summary>
        public int CommandTimeout { get; set; } = 600; // seconds

        public IntegrityRunner(string connectionString)
        {
            this.connectionString = connectionString;
        }
        public static IntegrityRunner ForMelvinix()
        {
            return new IntegrityRunner(DbConfig.MainConnectionString);
        }
        // Which database this will look at, for the window title.
        public string DatabaseName {
            get {
                SqlConnectionStringBuilder b = new SqlConnectionStringBuilder(connectionString);
                // Example: "Data Source=SRV01;Initial Catalog=Shop" gives "SRV01 / Shop".
                return b.DataSource + " / " + b.InitialCatalog;
            }
        }

        // Runs every check for the given date range, in order. Each check calls afterEach (on the calling
        // thread) as soon as it finishes, so the caller can show results while the rest are still running.
        public List<CheckResult> RunAll(IEnumerable<IntegrityCheck> checks, Action<CheckResult> afterEach = null)
        {
            List<CheckResult> results = new List<CheckResult>();
            foreach (IntegrityCheck check in checks) {
                // Each check runs with the default range of Run(check), so RunAll always covers
                // the last 12 months; a failing check comes back with Status Error instead of
                // throwing, so one bad check doesn't stop the loop.
                CheckResult result = Run(check);
                results.Add(result);
                if (afterEach != null)
                    afterEach(result);
            }
            return results;
        }

        // Runs the last 12 months up to and including today; clients can pass their own range instead.
        public CheckResult Run(IntegrityCheck check)
        {
            // The end is tomorrow's midnight, an exclusive bound that still takes in every time of
            // day today.
            return Run(check, DateTime.Today.AddMonths(-12), DateTime.Today.AddDays(1));
        }
        // Runs one check for [from, to): the check's SQL is executed in a transaction we always roll back,
        // so every check is a pure SELECT and can't change a thing. The fix buttons commit.
        public CheckResult Run(IntegrityCheck check, DateTime from, DateTime to)
        {
            // Rows starts as an empty table so ProblemCount is 0 for a skipped or failed run.
            CheckResult result = new CheckResult { Check = check, RunAt = DateTime.Now, Rows = new DataTable() };
            // Undated results keep From and To null, so their log rows have no period and never
            // count toward CleanTo.
            if (check.Dated) {
                result.From = from;
                result.To = to;
            }
            Stopwatch timer = Stopwatch.StartNew();
            try {
                using (SqlConnection connection = new SqlConnection(connectionString)) {
                    connection.Open();
                    using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted)) {
                        try {
                            // If the check has a requirement, run it first to see whether this database
                            // has what the check needs.
                            if (!string.IsNullOrWhiteSpace(check.RequiresSql)) {
                                using (SqlCommand verify = new SqlCommand(check.RequiresSql, connection, transaction)) {
                                    verify.CommandTimeout = CommandTimeout;
                                    object answer = verify.ExecuteScalar();
                                    // A null, DBNull or any value other than 1 skips the check; a
                                    // value that can't be converted to int throws, and the check
                                    // ends as Error instead.
                                    if (answer == null || answer == DBNull.Value || Convert.ToInt32(answer) != 1) {
                                        result.Status = CheckStatus.Skipped;
                                        result.Message = "This database doesn't have what the check needs (an older version); skipped.";
                                        // Returning here still runs the rollback and the timer's
                                        // finally block, so a skipped result also gets a Duration.
                                        return result;
                                    }
                                }
                            }
                            // SET NOCOUNT ON suppresses the row-count messages of any intermediate
                            // statements in the check SQL.
                            using (SqlCommand command = new SqlCommand("SET NOCOUNT ON;\n" + check.Sql, connection, transaction)) {
                                command.CommandTimeout = CommandTimeout;
                                using (SqlDataAdapter adapter = new SqlDataAdapter(command)) {
                                    // Both parameters are always supplied, even for checks whose
                                    // SQL doesn't use them.
                                    command.Parameters.Add("@From", SqlDbType.DateTime).Value = from;
                                    command.Parameters.Add("@To", SqlDbType.DateTime).Value = to;
                                    DataSet rowset = new DataSet();
                                    adapter.Fill(rowset);
                                    // The check SQL may return several rowsets; only the last is
                                    // taken as the problem rows, and with none the empty table
                                    // stays.
                                    if (rowset.Tables.Count > 0)
                                        result.Rows = rowset.Tables[rowset.Tables.Count - 1];
                                }
                            }
                        } finally {
                            transaction.Rollback();   // scans never write, but roll back anyway
                        }
                    }
                }
                result.Status = result.ProblemCount == 0 ? CheckStatus.Passed : CheckStatus.Failed;
                result.Message = result.ProblemCount == 0 ? "No problems found." : result.ProblemCount + " problem row(s).";
            } catch (Exception ex) {
                result.Status = CheckStatus.Error;
                result.Message = "The check could not run: " + ex.Message;
            } finally {
                timer.Stop();
                result.Duration = timer.Elapsed;
            }
            return result;
        }

        /// <summary>
        /// Returns the last rowset of the given SQL, or an empty table when there is none; unlike
        /// Run, exceptions reach the caller.
        /// </summary>
        public DataTable Query(string sql)
        {
            // Raw results, used to read a field's id/value options. Run in a transaction it always
            // rolls back, so this can never change anything, same as the scans.
            using (SqlConnection connection = new SqlConnection(connectionString)) {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted)) {
                    try {
                        DataSet rowset = new DataSet();
                        using (SqlCommand command = new SqlCommand("SET NOCOUNT ON;\n" + sql, connection, transaction)) {
                            command.CommandTimeout = CommandTimeout;
                            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                                adapter.Fill(rowset);
                        }
                        return rowset.Tables.Count > 0 ? rowset.Tables[rowset.Tables.Count - 1] : new DataTable();
                    } finally {
                        transaction.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// With no keys given, this overload always throws for a check that has a FixKeyColumn.
        /// </summary>
        public int Fix(IntegrityCheck check, DateTime from, DateTime to)
        {
            return Fix(check, from, to, null, null);
        }
        // keys are the checked rows from the check result - when the check has a key column, the fix works on
        // exactly those rows.
        public int Fix(IntegrityCheck check, DateTime from, DateTime to, ICollection<string> keys, string runBy)
        {
            return Fix(check, from, to, keys, runBy, null);
        }
        // Runs a check's fix for [from, to) and returns how many rows it changed. It runs in a transaction
        // and rolls back if anything fails.
        public int Fix(IntegrityCheck check, DateTime from, DateTime to, ICollection<string> keys, string runBy, IEnumerable<KeyValuePair<string, string>> choices)
        {
            if (!check.CanFix)
                throw new InvalidOperationException(check.Code + " has no automatic fix.");
            // Keyed checks refuse to run without a selection, so the fix can't fall back to every
            // problem row.
            if (!string.IsNullOrEmpty(check.FixKeyColumn) && (keys == null || keys.Count == 0))
                throw new InvalidOperationException(check.Code + " fixes only the problem rows you select.");
            System.Text.StringBuilder keyXml = new System.Text.StringBuilder();
            if (keys != null)
                foreach (string k in keys)
                    keyXml.Append("<k>").Append(System.Security.SecurityElement.Escape(k ?? "")).Append("</k>");
            // For keyed checks the fix SQL can join #Keys, built by shredding @Keys into distinct,
            // trimmed nvarchar(200) values, so " B " and "B" count as one key; for other checks
            // scope starts empty.
            string scope = string.IsNullOrEmpty(check.FixKeyColumn) ? ""
                : "SELECT DISTINCT LTRIM(RTRIM(n.k.value('.', 'nvarchar(200)'))) AS [Key] "
                + "INTO #Keys FROM (SELECT CAST(@Keys AS xml) AS x) t "
                + "CROSS APPLY t.x.nodes('/k') n(k);\n";
            // The chosen remedies travel as <c t="ToValue"><f>FromValue</f></c>; choices without a value are left out.
            System.Text.StringBuilder choiceXml = new System.Text.StringBuilder();
            if (choices != null)
                foreach (KeyValuePair<string, string> c in choices)
                    if (!string.IsNullOrEmpty(c.Value)) {
                        // Example: the pair ("Old", "New") gives <c t="New"><f>Old</f></c>; a null
                        // Key leaves out the f element, which becomes a NULL FromValue in
                        // #Choices.
                        choiceXml.Append("<c t=\"").Append(System.Security.SecurityElement.Escape(c.Value)).Append("\">")
                                 .Append(c.Key == null ? "" : "<f>" + System.Security.SecurityElement.Escape(c.Key) + "</f>")
                                 .Append("</c>");
                    }
            // #Choices exists only for checks with FixChoiceSql, although @Choices is always sent;
            // COLLATE DATABASE_DEFAULT makes its columns compare with the database's own columns
            // instead of taking tempdb's collation.
            if (!string.IsNullOrWhiteSpace(check.FixChoiceSql))
                scope += "CREATE TABLE #Choices (FromValue nvarchar(200) COLLATE DATABASE_DEFAULT NULL, ToValue nvarchar(200) COLLATE DATABASE_DEFAULT NOT NULL);\n"
                    + "INSERT INTO #Choices (FromValue, ToValue) SELECT n.c.value('f[1]', 'nvarchar(200)'), n.c.value('@t', 'nvarchar(200)') FROM (SELECT CAST(@Choices AS xml) AS x) t CROSS APPLY t.x.nodes('/c') n(c);\n";
            using (SqlConnection connection = new SqlConnection(connectionString)) {
                connection.Open();
                // Serializable keeps the locks the fix takes while reading until commit, so the
                // rows it reads can't be changed by others before it updates them.
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                    try {
                        // A manual fix skips the XML and temp tables; it receives the keys
                        // directly, as an empty list instead of null, and its own count is
                        // returned once the transaction commits.
                        if (check.FixCode != null) {
                            int manual = check.FixCode(connection, transaction, keys ?? new List<string>());
                            transaction.Commit();
                            return manual;
                        }
                        DataSet rowset = new DataSet();
                        // scope goes ahead of FixSql so that #Keys and #Choices exist before the
                        // fix refers to them.
                        using (SqlCommand command = new SqlCommand("SET NOCOUNT ON;\n" + scope + check.FixSql, connection, transaction)) {
                            command.CommandTimeout = CommandTimeout;
                            using (SqlDataAdapter adapter = new SqlDataAdapter(command)) {
                                command.Parameters.Add("@From", SqlDbType.DateTime).Value = from;
                                command.Parameters.Add("@To", SqlDbType.DateTime).Value = to;
                                command.Parameters.Add("@Keys", SqlDbType.NVarChar, -1).Value = keyXml.ToString();
                                command.Parameters.Add("@Choices", SqlDbType.NVarChar, -1).Value = choiceXml.ToString();
                                // When no user name is given, @User is "SYSTEM".
                                command.Parameters.Add("@User", SqlDbType.NVarChar, 50).Value = string.IsNullOrEmpty(runBy) ? "SYSTEM" : runBy;
                                adapter.Fill(rowset);
                            }
                        }
                        // The count is read from the first column of the first row of the last
                        // rowset; no rowset, no row or a NULL value leaves it at 0.
                        int changed = 0;
                        if (rowset.Tables.Count > 0) {
                            DataTable table = rowset.Tables[rowset.Tables.Count - 1];
                            if (table.Rows.Count > 0 && table.Rows[0][0] != DBNull.Value)
                                changed = Convert.ToInt32(table.Rows[0][0]);
                        }
                        transaction.Commit();
                        return changed;
                    } catch {
                        // A failing rollback is swallowed so that the original exception is the
                        // one rethrown.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// The table is created only when dbo.SystemIntegrityLog is missing, so running this again
        /// leaves an existing log and its rows as they are. Code and Status are nvarchar(10), the
        /// same sizes as the parameters Log sends.
        /// </summary>
        private const string EnsureLogSql =
@"
IF OBJECT_ID('dbo.SystemIntegrityLog') IS NULL
CREATE TABLE dbo.SystemIntegrityLog (
    ID int IDENTITY(1, 1) NOT NULL CONSTRAINT PK_SystemIntegrityLog PRIMARY KEY,
    Code nvarchar(10) NOT NULL,
    PeriodFrom datetime NULL,
    PeriodTo datetime NULL,
    RunAt datetime NOT NULL,
    RunBy nvarchar(50) NULL,
    Status nvarchar(10) NOT NULL,
    Problems int NOT NULL,
    Seconds float NULL,
    Message nvarchar(500) NULL);";
        // Creates the log if this database doesn't have it yet - safe to call every time.
        public void EnsureLog()
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(EnsureLogSql, connection)) {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
        // Files one check result: a passed, failed or errored run is recorded as-is; a skipped run or one
        // that never ran isn't recorded.
        public void Log(CheckResult result, string runBy)
        {
            if (result.Status == CheckStatus.Skipped || result.Status == CheckStatus.NotRun)
                return;
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(
                "INSERT dbo.SystemIntegrityLog (Code, PeriodFrom, PeriodTo, RunAt, RunBy, Status, Problems, Seconds, Message) "
                + "VALUES (@Code, @From, @To, @RunAt, @RunBy, @Status, @Problems, @Seconds, @Message)", connection)) {
                command.Parameters.Add("@Code", SqlDbType.NVarChar, 10).Value = result.Check.Code;
                // Undated results have no From or To and are stored with a NULL period.
                command.Parameters.Add("@From", SqlDbType.DateTime).Value = (object)result.From ?? DBNull.Value;
                command.Parameters.Add("@To", SqlDbType.DateTime).Value = (object)result.To ?? DBNull.Value;
                command.Parameters.Add("@RunAt", SqlDbType.DateTime).Value = result.RunAt;
                command.Parameters.Add("@RunBy", SqlDbType.NVarChar, 50).Value = string.IsNullOrEmpty(runBy) ? DBNull.Value : runBy;
                // The enum name is stored as text; CleanTo matches the exact string 'Passed'.
                command.Parameters.Add("@Status", SqlDbType.NVarChar, 10).Value = result.Status.ToString(); // Passed / Failed / Error / Fixed
                command.Parameters.Add("@Problems", SqlDbType.Int).Value = result.ProblemCount;
                command.Parameters.Add("@Seconds", SqlDbType.Float).Value = result.Duration.TotalSeconds;
                string message = result.Message ?? "";
                // Keeps the message within the 500-character column; example: a 620-character
                // error message keeps only its first 500 characters.
                command.Parameters.Add("@Message", SqlDbType.NVarChar, 500).Value = message.Length > 500 ? message.Substring(0, 500) : message;
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Maps each check code to the latest PeriodTo of its passed, dated runs, that is, the end
        /// of the most recent range found clean. Runs with Failed or Error status are ignored even
        /// when they are later. Codes match case-insensitively. When the log table doesn't exist,
        /// the batch returns no rowset and the dictionary stays empty.
        /// </summary>
        public Dictionary<string, DateTime> CleanTo()
        {
            Dictionary<string, DateTime> result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(
                "IF OBJECT_ID('dbo.SystemIntegrityLog') IS NOT NULL "
                + "SELECT Code, MAX(PeriodTo) FROM dbo.SystemIntegrityLog WHERE Status = 'Passed' AND PeriodTo IS NOT NULL GROUP BY Code", connection)) {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader()) {
                    while (reader.Read())
                        result[reader.GetString(0)] = reader.GetDateTime(1);
                }
            }
            return result;
        }
    }
}

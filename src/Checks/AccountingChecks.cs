/*
 * Builds a fixed, read-only list of accounting checks. Each IntegrityCheck carries a code, a user
 * explanation and SQL that lists offending rows. Most also carry a guard query that returns 1 only
 * when the tables their SQL reads are present. The checks share no state: the three template
 * checks reuse one guard, and ACC02 splices in a predicate built by AccPostingRules. Apart from
 * filling the session temporary table #T in ACC02, every query only selects.
 */
using MelvinixDataLib.Accounting;

namespace MiriVex.Checks
{
    /// <summary>
    /// Melvinix Accounting (MelvinixAccN) data findings: things GL Processing and the posting rules read badly. All
    /// empty on a site that doesn't use Melvinix Accounting. Read-only: each row says what is wrong and where to
    /// fix it.
    /// </summary>
    public static class AccountingChecks
    {
        // the template checks only run when the journal template and account tables exist
        private const string HasTemplates =
            "SELECT CASE WHEN OBJECT_ID('dbo.ACCJournals') IS NOT NULL AND OBJECT_ID('dbo.AccJournalAccounts') IS NOT NULL\r\n" +
            "                                                  AND OBJECT_ID('dbo.AccAccount') IS NOT NULL THEN 1 ELSE 0 END";

        /// <summary>
        /// An iterator, so each check is built only when the caller enumerates it, always in the
        /// order ACC01 to ACC06. Enumerating again yields new instances.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IntegrityCheck> All()
        {
            // Lists lines whose JournalID is NULL as well as lines whose JournalID matches no
            // ACCJournals row. NOT EXISTS is used because an inner join would simply drop the
            // orphans instead of showing them.
            yield return new IntegrityCheck { Code = "ACC01", Area = "Accounting", Name = "Journal template account lines belong to a template",
                Description = "Each AccJournalAccounts line must point at an ACCJournals template. A row here is an account line whose template no " +
                    "longer exists, which happens when the templates are deleted and recreated (new IDs) but their account lines are left behind. The " +
                    "line does nothing, and if a later template is given its old ID it silently posts that template to the wrong account. Remove these " +
                    "lines, then give each template its account in Accounting > Journal Templates (see ACC02).",
                RequiresSql = HasTemplates,
                Sql =
"\r\n" +
"SELECT a.ID, a.JournalID, LTRIM(RTRIM(a.GLAccountNo)) AS GLAccountNo, a.GLAccountName,\r\n" +
"       (SELECT TOP 1 j.JournalType + ' ' + j.JournalDescription FROM dbo.ACCJournals j WHERE j.ID = a.JournalID) AS Template\r\n" +
"FROM dbo.AccJournalAccounts a\r\n" +
"WHERE a.JournalID IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.ACCJournals j WHERE j.ID = a.JournalID)\r\n" +
"ORDER BY a.JournalID, a.ID;" };

            // Two statements run in one batch. The first collects into #T every template with no
            // non-blank account line, leaving out descriptions the posting rules post by document.
            // The second labels and ranks them. A line whose GLAccountNo is NULL or only spaces
            // counts as no account, because ISNULL turns NULL into '' before trimming.
            // Rows12Months compares trimmed descriptions, so 'Rent ' matches 'Rent', and counts
            // only rows dated within a year of now. A JournalType other than CLNT or SPLR gets
            // NULL and so falls into 'Not used in the last year'. Used templates sort first.
            yield return new IntegrityCheck { Code = "ACC02", Area = "Accounting", Name = "Every journal template has an account",
                Description = "GL Processing posts a Journal (CLNT) or SupplierJournal (SPLR) row against the template with the same description. A " +
                    "template with no account line cannot post, so those rows stay unposted. Rows12Months shows how many journal rows of the last year use " +
                    "the description. Descriptions posted by their document (invoices, credit notes, payments, payment reversals, FA purchases, CCVs, " +
                    "...) never use a template and are left out. Give the template its account in Accounting > Journal Templates > Check journals..., " +
                    "or remove it if the description is no longer used. MelvinixAccN never saves a template without an account and its installer creates " +
                    "the standard templates with theirs; these come from the old accounting's set-up.",
                RequiresSql = HasTemplates,
                Sql =
"\r\n" +
"SELECT j.ID, j.JournalType, LTRIM(RTRIM(j.JournalDescription)) AS JournalDescription,\r\n" +
"       CASE j.JournalType\r\n" +
"            WHEN 'CLNT' THEN (SELECT COUNT(*) FROM dbo.Journal x\r\n" +
"                              WHERE LTRIM(RTRIM(x.JournalDesc)) = LTRIM(RTRIM(j.JournalDescription)) AND x.JournalDate >= DATEADD(year, -1, GETDATE()))\r\n" +
"            WHEN 'SPLR' THEN (SELECT COUNT(*) FROM dbo.SupplierJournal x\r\n" +
"                              WHERE LTRIM(RTRIM(x.JournalDesc)) = LTRIM(RTRIM(j.JournalDescription)) AND x.JournalDate >= DATEADD(year, -1, GETDATE()))\r\n" +
"       END AS Rows12Months\r\n" +
"INTO #T\r\n" +
"FROM dbo.ACCJournals j\r\n" +
"WHERE NOT EXISTS (SELECT 1 FROM dbo.AccJournalAccounts a WHERE a.JournalID = j.ID AND LTRIM(RTRIM(ISNULL(a.GLAccountNo, ''))) <> '')\r\n" +
"  AND NOT " + AccPostingRules.PostedByDocumentSql("j.JournalType", "j.JournalDescription") + ";\r\n\r\n" +
"SELECT ID, JournalType, JournalDescription, Rows12Months,\r\n" +
"       CASE WHEN Rows12Months > 0 THEN 'Used: its journal rows stay unposted' ELSE 'Not used in the last year' END AS Problem\r\n" +
"FROM #T\r\n" +
"ORDER BY CASE WHEN Rows12Months > 0 THEN 0 ELSE 1 END, JournalType, JournalDescription;" };

            // Only templates with a non-blank account line are examined, so blank ones are left to
            // ACC02. The Problem CASE reports the first rule that fails, in the order missing,
            // inactive, not postable, control. A NULL active or postable flag counts as 0. The
            // control branch is reached only for the three control types, because the WHERE admits
            // nothing else. Example: an account that exists, is active and postable, with
            // control_type 'DEBTORS', gives 'Control account (DEBTORS)'.
            yield return new IntegrityCheck { Code = "ACC03", Area = "Accounting", Name = "Journal template accounts are valid",
                Description = "A template's account must be in the chart of accounts, active and postable, and may not be debtors, creditors or " +
                    "inventory control (the journal already posts to the customer or supplier; stock moves through the stock rules). GL Processing " +
                    "refuses such a template, so its rows stay unposted. Choose another account for the template in Accounting > Journal Templates.",
                RequiresSql = HasTemplates,
                Sql =
"\r\n" +
"SELECT j.ID, j.JournalType, LTRIM(RTRIM(j.JournalDescription)) AS JournalDescription, LTRIM(RTRIM(a.GLAccountNo)) AS GLAccountNo,\r\n" +
"       CASE WHEN acc.account_number IS NULL THEN 'Not in the chart of accounts'\r\n" +
"            WHEN ISNULL(acc.active, 0) = 0 THEN 'Inactive'\r\n" +
"            WHEN ISNULL(acc.postable, 0) = 0 THEN 'Not postable'\r\n" +
"            ELSE 'Control account (' + acc.control_type + ')' END AS Problem\r\n" +
"FROM dbo.ACCJournals j\r\n" +
"JOIN dbo.AccJournalAccounts a ON a.JournalID = j.ID AND LTRIM(RTRIM(ISNULL(a.GLAccountNo, ''))) <> ''\r\n" +
"LEFT JOIN dbo.AccAccount acc ON acc.account_number = LTRIM(RTRIM(a.GLAccountNo))\r\n" +
"WHERE acc.account_number IS NULL OR ISNULL(acc.active, 0) = 0 OR ISNULL(acc.postable, 0) = 0\r\n" +
"   OR acc.control_type IN ('DEBTORS', 'CREDITORS', 'INVENTORY')\r\n" +
"ORDER BY j.JournalType, j.JournalDescription;" };

            // Posted is the net debit minus credit on the creditors control account in each
            // unreversed batch that posted a CCV. The account is the CreditorsControl taken from
            // the first AccConfig row returned. Differences of 0.004 or less count as equal:
            // posted 100.00 against Inclusive 100.003 passes, while 100.00 against 100.01 is
            // listed. A batch with no entries on that account gives a NULL sum, read as 0, so it
            // shows whenever Inclusive is not zero. A NULL Processed counts as not finalised.
            yield return new IntegrityCheck { Code = "ACC04", Area = "Accounting", Name = "Posted CCVs match the CCV to the cent",
                Description = "What GL Processing posted to creditors control for a CCV must equal the CCV's Inclusive now. CCVs used to post when " +
                    "saved, and Finalise could still change the amount (the supplier journal follows, the GL did not); since 2026-12-04 they post only " +
                    "once finalised. A row here is a CCV whose posted amount differs: correct it with a manual journal on the supplier, or reverse the " +
                    "batch and post again. PostedNotFinalised = 1 means it was posted under the old rule and is still open.",
                RequiresSql =
                    "SELECT CASE WHEN OBJECT_ID('dbo.AccPostedDocument') IS NOT NULL AND OBJECT_ID('dbo.AccEntry') IS NOT NULL\r\n" +
                    "                                    AND OBJECT_ID('dbo.AccConfig') IS NOT NULL THEN 1 ELSE 0 END",
                Sql =
"\r\n" +
"DECLARE @Cr nvarchar(20) = (SELECT TOP 1 CreditorsControl FROM dbo.AccConfig);\r\n" +
"SELECT h.CCVNumber, h.CCVDate, h.SupplierNumber, pd.BatchId, CAST(p.Posted AS decimal(19,2)) AS Posted,\r\n" +
"       CAST(h.Inclusive AS decimal(19,3)) AS Inclusive, CAST(p.Posted - h.Inclusive AS decimal(19,2)) AS Difference,\r\n" +
"       CASE WHEN ISNULL(h.Processed, 0) = 0 THEN 1 ELSE 0 END AS PostedNotFinalised\r\n" +
"FROM dbo.AccPostedDocument pd\r\n" +
"JOIN dbo.AccBatch b ON b.Id = pd.BatchId AND b.ReversedByBatchId IS NULL\r\n" +
"JOIN dbo.CCVHeader h ON h.CCVNumber = pd.DocKey\r\n" +
"CROSS APPLY (SELECT SUM(e.Debit - e.Credit) AS Posted FROM dbo.AccEntry e WHERE e.BatchId = b.Id AND e.AccountNumber = @Cr) p\r\n" +
"WHERE pd.DocType = 'CCVHeader' AND ABS(ISNULL(p.Posted, 0) - ISNULL(h.Inclusive, 0)) > 0.004\r\n" +
"ORDER BY h.CCVDate DESC;" };

            // Lists open periods in years that are not closed whose end date falls more than one
            // calendar month before today. If today is the 15th, a period that ended on the 14th
            // of last month is listed, but one that ended on the last day of last month is not.
            // Periods ending before the cutover date are skipped. When AccConfig has no row or no
            // CutoverDate, the ISNULL fallback is the floor instead. Batches shows how many
            // batches already sit in the period.
            yield return new IntegrityCheck { Code = "ACC05", Area = "Accounting", Name = "Ended periods are locked or closed",
                Description = "Once a month has ended and its month end is done, its period should be locked (or closed), so nothing is posted into a " +
                    "month that was already reported. A row here is a period from the cutover date on that ended more than a month ago and is still " +
                    "open. Run Accounting > Month End for it: it lists what is still open (CCVs not finalised, documents not completed or not " +
                    "posted, posting errors) and locks the period.",
                RequiresSql =
                    "SELECT CASE WHEN OBJECT_ID('dbo.AccPeriod') IS NOT NULL AND OBJECT_ID('dbo.AccFinYear') IS NOT NULL\r\n" +
                    "                                    AND OBJECT_ID('dbo.AccConfig') IS NOT NULL THEN 1 ELSE 0 END",
                Sql =
"\r\n" +
"SELECT y.Name AS FinancialYear, p.PeriodNo, p.StartDate, p.EndDate, p.Status,\r\n" +
"       (SELECT COUNT(*) FROM dbo.AccBatch b WHERE b.PeriodId = p.Id) AS Batches\r\n" +
"FROM dbo.AccPeriod p JOIN dbo.AccFinYear y ON y.Id = p.FinYearId\r\n" +
"WHERE p.Status = N'Open' AND y.Status <> N'Closed' AND p.EndDate < DATEADD(month, -1, CAST(GETDATE() AS date))\r\n" +
"  AND p.EndDate >= ISNULL((SELECT TOP 1 CutoverDate FROM dbo.AccConfig), '19000101')\r\n" +
"ORDER BY p.StartDate;" };

            // Needs no guard because it tests for AccSchemaVersion itself. When that table is
            // absent or empty (MAX gives NULL, turned into 0), the version stays 0 and the row
            // says 'Not set up'. One row comes back when the highest recorded version is below 6
            // and none otherwise; version 4, for example, gives 'Not upgraded'. The 6 appears both
            // in the output and in the filter, so both must change together.
            yield return new IntegrityCheck { Code = "ACC06", Area = "Accounting", Name = "The MelvinixAccN accounting tables are set up",
                Description = "Melvinix creates and upgrades the MelvinixAccN tables at login and records the version it installed. A row here means that has " +
                    "not completed on this database, so Accounting cannot be used or misses its latest accounts and settings. It usually means an old " +
                    "table stopped it: log in to this database with the latest Melvinix and report the message it shows. Nothing is changed when the " +
                    "set-up fails.",
                Sql =
"\r\n" +
"DECLARE @Version INT = 0;\r\n" +
"IF OBJECT_ID('dbo.AccSchemaVersion') IS NOT NULL\r\n" +
"    SELECT @Version = ISNULL(MAX(Version), 0) FROM dbo.AccSchemaVersion;\r\n" +
"SELECT @Version AS InstalledVersion, 6 AS RequiredVersion,\r\n" +
"       CASE WHEN @Version = 0 THEN 'Not set up' ELSE 'Not upgraded' END AS Problem\r\n" +
"WHERE @Version < 6;"
            };
        }
    }
}

/*
 * Describes one integrity check as data: the runner executes its SQL text, optionally after a
 * RequiresSql gate, and offers a fix only when FixSql or FixCode is set. The key, choice and open
 * properties shape how the fix and the result grid treat the rows found.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace MiriVex {
    // One integrity check: its code (FY01, SC01, ...), the area it belongs to, a short name, a plain-English
    // description, and the SQL pieces that find the problem (Sql) and repair it (FixSql). The checks are run
    // with two parameters (@From, @To) so the client can re-run any check for any date range.
    public class IntegrityCheck {
        public string Code { get; set; }          // "FY01", "SC03", ...
        public string Area { get; set; }          // "Financial (accounting module)", "Sales documents", ...
        public string Name { get; set; }          // "Acquired total"
        public string Description { get; set; }   // one sentence, shown next to the name
        public string Sql { get; set; }            // returns only the PROBLEM rows
        public string RequiresSql { get; set;}    // if this is set, it must return 1 or the check is skipped
        public string FixSql { get; set; }        // returns the changed row count in its last rowset; null when there's nothing safe to fix
        public string FixDescription { get; set; } // one plain-English line: what pressing Fix does
        // Optional manual fix, used instead of FixSql. It must reuse the caller's connection and transaction
        // and return how many rows it changed.
        public Func<SqlConnection, SqlTransaction, ICollection<string>, int> FixCode { get; set; }
        /// <summary>
        /// FixCode alone is enough, so a check can be fixable with FixSql left empty; the runner
        /// prefers FixCode when both are set.
        /// </summary>
        public bool CanFix { get { return FixCode != null || !string.IsNullOrWhiteSpace(FixSql); } }

        // Column that identifies the problems found. When set, the fix works only on the keys the user
        // selected, which are sent to the SQL fix as XML.
        public string FixKeyColumn { get; set; }

        // Optional remedy choice. FixChoiceSql finds the distinct raw values that a human must map before
        // the fix; FixOptionsSql lists the valid answers. The user's choices are sent to the SQL fix as XML.
        public string FixChoiceSql { get; set; }
        /// <summary>
        /// Read together with FixChoiceSql; the fix only creates its #Choices table when
        /// FixChoiceSql is set.
        /// </summary>
        public string FixOptionsSql { get; set; }
        public string FixChoicePrompt { get; set; }
        public string FixChoiceHeading { get; set; }      // names the value, shown above the choices

        // Optional link to the related document behind each problem line. OpenKind is the type name
        // (SIHead, AcctTrans, ...); OpenColumn is the column that holds the id to open.
        public string OpenColumn { get; set; }
        public string OpenKind { get; set; }

        public bool Dated { get { return Sql != null && Sql.Contains("@From"); } }
        /// <summary>
        /// Example: Code "FY01" and Name "Acquired total" give "FY01 Acquired total".
        /// </summary>
        public override string ToString()
        {
            return Code + " " + Name;
        }
    }
}

/*
 * Holds the outcome of one check run: status, problem rows, message, timing and the date range
 * used, which is set only for dated checks.
 */
using System;
using System.Data;

namespace MiriVex {
    public class CheckResult {
        public IntegrityCheck Check { get; set; }
        public CheckStatus Status { get; set; }
        public DataTable Rows { get; set; }      // the problem rows (may be empty)
        public string Message { get; set; }      // "12 problem rows" or the run's reason
        public TimeSpan Duration { get; set; }
        public DateTime RunAt { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        /// <summary>
        /// Zero when Rows is null or empty.
        /// </summary>
        public int ProblemCount { get { return Rows != null ? Rows.Rows.Count : 0; } }
    }
}

/*
 * Lists the states one integrity check can be in after a run.
 */
namespace MiriVex
{
    /// <summary>The outcome of running one check in an area.</summary>
    public enum CheckStatus
    {
        /// <summary>
        /// Before any run.
        /// </summary>
        NotRun,
        Passed,
        Failed,   // the check's query found rows
        Skipped,  // the check needs something this database doesn't have
        Error,    // the query itself failed
        Fixed     // Fix Selected ran
    }
}

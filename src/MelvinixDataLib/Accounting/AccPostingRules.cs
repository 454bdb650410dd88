/*
 * Which journal descriptions GL Processing posts through their document rather than through a
 * journal template.
 */
namespace MelvinixDataLib.Accounting
{
    public static class AccPostingRules
    {
        /// <summary>
        /// A T-SQL condition over a template's type (CLNT or SPLR) and description columns, true for
        /// the descriptions posted by their document: on customers invoices, credit notes, payments
        /// and payment reversals; on suppliers invoices, payments, payment reversals, FA purchases
        /// and CCVs.
        /// </summary>
        public static string PostedByDocumentSql(string typeColumn, string descriptionColumn)
        {
            string description = "LTRIM(RTRIM(" + descriptionColumn + "))";
            return "((" + typeColumn + " = 'CLNT' AND " + description + " IN ('Invoice', 'Credit', 'Payment', 'Payment Reversal'))" +
                " OR (" + typeColumn + " = 'SPLR' AND (" + description + " IN ('Invoice', 'Payment', 'Payment Reversal', 'FA Purchase')" +
                " OR " + description + " LIKE 'CCV -%')))";
        }
    }
}

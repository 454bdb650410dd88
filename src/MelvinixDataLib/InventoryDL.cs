/*
 * Inventory data rules shared by the screens and the integrity checks.
 */
namespace MelvinixDataLib
{
    public static class InventoryDL
    {
        /// <summary>
        /// A T-SQL expression giving the name key of a group, type or brand column: upper case with
        /// spaces and punctuation removed, so "Optics", "OPTICS" and " op-tics." share one key.
        /// </summary>
        public static string CodeKeySql(string column)
        {
            string key = "LTRIM(RTRIM(" + column + "))";
            foreach (string c in new[] { " ", "-", ".", ",", "/", "&", "_", "''" })
                key = "REPLACE(" + key + ", '" + c + "', '')";
            return "UPPER(" + key + ")";
        }
    }
}

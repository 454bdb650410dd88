/*
 * Builds the full list of integrity checks by joining each area's checks in a fixed order, then
 * passes the whole list to Fixes.Fixes.Attach before returning it.
 */
using System.Collections.Generic;
using System.Linq;
using MiriVex.Checks;

namespace MiriVex {
    public static class CheckCatalog {
        public static List<IntegrityCheck> All()
        {
            List<IntegrityCheck> list = StockChecks.All()
                .Concat(DocumentChecks.All())
                .Concat(DebtorChecks.All())
                .Concat(CodeChecks.All())
                .Concat(AccountingChecks.All())
                .Concat(SchemaChecks.All())
                .Concat(UpgradeChecks.All())
                .Concat(MailChecks.All())
                .ToList();
            // Attach receives the combined list, so it runs only after every area's checks are in
            // it.
            Fixes.Fixes.Attach(list);
            return list;
        }
    }
}

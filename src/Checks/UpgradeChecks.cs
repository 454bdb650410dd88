/*
 * Builds the two upgrade checks. Each is an IntegrityCheck whose Sql batch reads the database
 * catalogue and returns one row per finding. UPG01 lists upgrade objects that are still missing,
 * and old period columns and views that are still present. UPG02 lists what would stop those
 * columns being dropped, and the duplicate invoice numbers that would stop the unique index being
 * created. Both batches use the same column-name patterns, so a change to which columns count as
 * old must be made in both, in the same form. Each batch creates its temp tables, fills them,
 * selects the result and drops them, so it has to run as one batch.
 */
using System.Collections.Generic;

namespace MiriVex.Checks
{
    /// <summary>
    /// Holds no state; All builds new check objects each time it is enumerated.
    /// </summary>
    public static class UpgradeChecks
    {
        /// <summary>
        /// Yields the checks lazily, UPG01 first and then UPG02. Each enumeration runs the iterator
        /// again and constructs new IntegrityCheck instances, so a caller that changes a returned
        /// check does not affect the checks it gets from the next enumeration.
        /// </summary>
        public static IEnumerable<IntegrityCheck> All()
        {
            // Each IF adds a row to #Up only when its test finds the upgrade not done, so an
            // up-to-date database returns no rows. The user conversion test runs through
            // sp_executesql, so the query naming UsersNew and Users is compiled only after the
            // guard has found both tables. The LIKE patterns take two digits from 00 to 19:
            // BalanceThis07 matches, while BalanceThis7 and BalanceThis20 do not. The account
            // query groups per table, so a table with no match gives no row. The
            // InventoryWarehouse query has no GROUP BY and always yields one count, so HAVING
            // COUNT(*) > 0 drops that count when it is zero.
            yield return new IntegrityCheck
            {
                Code = "UPG01",
                Area = "Upgrade",
                Name = "The login upgrade has run on this database",
                Description =
                    "melvinix.exe upgrades the database at login: it adds tables and columns, sets up the user rights groups "
                    + "(and converts the old users to them) and drops the old period balance and statistics columns. "
                    + "A row here is a part of that upgrade this database hasn't had yet - normally because no new melvinix.exe "
                    + "has logged in to it. Log in to it once with the new version and run the checks again; a row that "
                    + "stays means that part of the upgrade failed: UPG02 and the message shown at login say why.",
                Sql = @"
CREATE TABLE #Up (Upgrade nvarchar(100), StillToDo nvarchar(400));

IF COL_LENGTH('dbo.InventoryTransaction', 'QtyAfter') IS NULL
    INSERT #Up VALUES ('Stock adjustments', 'Column InventoryTransaction.QtyAfter');
IF OBJECT_ID('dbo.InventorySupplier', 'U') IS NULL
    INSERT #Up VALUES ('Item suppliers', 'Table InventorySupplier');
IF OBJECT_ID('dbo.JobCardQueue', 'U') IS NULL
    INSERT #Up VALUES ('Jobcards', 'Table JobCardQueue (workshop board order)');
IF OBJECT_ID('dbo.JobCardAttachments', 'U') IS NULL
    INSERT #Up VALUES ('Jobcards', 'Table JobCardAttachments');
IF OBJECT_ID('dbo.ToDoAttachments', 'U') IS NULL
    INSERT #Up VALUES ('Tasks', 'Table ToDoAttachments');
IF OBJECT_ID('dbo.ToDoTemplates', 'U') IS NULL
    INSERT #Up VALUES ('Tasks', 'Table ToDoTemplates');

IF OBJECT_ID('dbo.UsersNew', 'U') IS NULL
    INSERT #Up VALUES ('User rights', 'Table UsersNew');
IF OBJECT_ID('dbo.UserRightsGroups', 'U') IS NULL
    INSERT #Up VALUES ('User rights', 'Table UserRightsGroups');
IF OBJECT_ID('dbo.UserGroupMembership', 'U') IS NULL
    INSERT #Up VALUES ('User rights', 'Table UserGroupMembership');
IF OBJECT_ID('dbo.vUserRights', 'V') IS NULL
    INSERT #Up VALUES ('User rights', 'View vUserRights');
IF OBJECT_ID('dbo.UsersNew', 'U') IS NOT NULL AND OBJECT_ID('dbo.Users', 'U') IS NOT NULL
    EXEC sp_executesql N'IF NOT EXISTS (SELECT 1 FROM dbo.UsersNew) AND EXISTS (SELECT 1 FROM dbo.Users)
        INSERT #Up VALUES (''User rights'', ''The users in the old Users table are not converted to UsersNew yet'')';

IF OBJECT_ID('dbo.InvoiceHeader', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.InvoiceHeader') AND name = 'UX_InvoiceHeader_InvoiceNumber')
    INSERT #Up VALUES ('Unique invoice numbers', 'Index UX_InvoiceHeader_InvoiceNumber');

INSERT #Up
SELECT 'Old customer/supplier period columns', CAST(COUNT(*) AS nvarchar(10)) + ' column(s) on ' + OBJECT_NAME(c.object_id) + ' still to drop'
FROM sys.columns c
WHERE c.object_id IN (OBJECT_ID('dbo.Customer'), OBJECT_ID('dbo.Supplier'))
  AND (c.name LIKE 'BalanceThis[0-1][0-9]' OR c.name LIKE 'BalanceLast[0-1][0-9]' OR c.name LIKE 'SalesThis[0-1][0-9]'
       OR c.name LIKE 'SalesLast[0-1][0-9]' OR c.name LIKE 'CurrBalanceThis[0-1][0-9]')
GROUP BY c.object_id;
IF OBJECT_ID('dbo.rptCustomerLoyalty') IS NOT NULL
    INSERT #Up VALUES ('Old customer/supplier period columns', 'View rptCustomerLoyalty still to drop');

INSERT #Up
SELECT 'Old stock period statistics', CAST(COUNT(*) AS nvarchar(10)) + ' column(s) on InventoryWarehouse still to drop'
FROM sys.columns c
WHERE c.object_id = OBJECT_ID('dbo.InventoryWarehouse')
  AND (c.name LIKE 'CostThis[0-1][0-9]' OR c.name LIKE 'QtyBuyThis[0-1][0-9]' OR c.name LIKE 'QtyAdjustThis[0-1][0-9]'
       OR c.name LIKE 'QtySellThis[0-1][0-9]' OR c.name LIKE 'AmtSellThis[0-1][0-9]' OR c.name LIKE 'ReceivedThis[0-1][0-9]'
       OR c.name LIKE 'ReceivedLast[0-1][0-9]' OR c.name LIKE 'SalesThis[0-1][0-9]' OR c.name LIKE 'SalesLast[0-1][0-9]'
       OR c.name LIKE 'QtyBuyLast[0-1][0-9]' OR c.name LIKE 'QtySellLast[0-1][0-9]'
       OR c.name IN ('CostLast', 'QtyBuyLast', 'QtyAdjustLast', 'QtySellLast', 'AmtSellLast'))
HAVING COUNT(*) > 0;
IF OBJECT_ID('dbo.InventoryStats') IS NOT NULL
    INSERT #Up VALUES ('Old stock period statistics', 'View InventoryStats still to drop');
IF OBJECT_ID('dbo.InventoryWHSales') IS NOT NULL
    INSERT #Up VALUES ('Old stock period statistics', 'View InventoryWHSales still to drop');

SELECT Upgrade, StillToDo FROM #Up ORDER BY Upgrade, StillToDo;
DROP TABLE #Up;"
            };

            // #Cols repeats UPG01's patterns but keeps object_id and column_id for joins to the
            // catalogue. COLLATE DATABASE_DEFAULT stops comparisons between tempdb tables and
            // catalogue names from hitting a collation conflict. Computed columns, check
            // constraints and modules match when the column name appears anywhere in their
            // definition. A module is matched only against the tables it names, so a view naming
            // InventoryWarehouse and SalesThis03 is reported against InventoryWarehouse alone,
            // because its Accounts flag is 0. ISNULL(..., 0) keeps NULL out of NOT IN, which would
            // otherwise exclude every module. A number used by three invoices gives one row, 3
            // invoices have this number.
            yield return new IntegrityCheck
            {
                Code = "UPG02",
                Area = "Upgrade",
                Name = "Nothing stops the login upgrade",
                Description =
                    "Parts of the login upgrade refuse to run, and leave the database as it was, when something in the database is "
                    + "in their way; Melvinix then shows a warning at every login. A row here is such an obstacle: an index, computed "
                    + "column, check constraint, view, procedure or function that still uses the old period columns (the drop is "
                    + "refused until it is changed or removed), or an invoice number used by more than one invoice (the unique "
                    + "invoice number index is not created until the duplicates are renumbered). Put these right on the copy "
                    + "first, then on the site's database, before the new version is installed there.",
                Sql = @"
CREATE TABLE #Cols (Tbl sysname COLLATE DATABASE_DEFAULT, Col sysname COLLATE DATABASE_DEFAULT, object_id int, column_id int);

INSERT #Cols
SELECT OBJECT_NAME(c.object_id), c.name, c.object_id, c.column_id
FROM sys.columns c
WHERE c.object_id IN (OBJECT_ID('dbo.Customer'), OBJECT_ID('dbo.Supplier'))
  AND (c.name LIKE 'BalanceThis[0-1][0-9]' OR c.name LIKE 'BalanceLast[0-1][0-9]' OR c.name LIKE 'SalesThis[0-1][0-9]'
       OR c.name LIKE 'SalesLast[0-1][0-9]' OR c.name LIKE 'CurrBalanceThis[0-1][0-9]');

INSERT #Cols
SELECT 'InventoryWarehouse', c.name, c.object_id, c.column_id
FROM sys.columns c
WHERE c.object_id = OBJECT_ID('dbo.InventoryWarehouse')
  AND (c.name LIKE 'CostThis[0-1][0-9]' OR c.name LIKE 'QtyBuyThis[0-1][0-9]' OR c.name LIKE 'QtyAdjustThis[0-1][0-9]'
       OR c.name LIKE 'QtySellThis[0-1][0-9]' OR c.name LIKE 'AmtSellThis[0-1][0-9]' OR c.name LIKE 'ReceivedThis[0-1][0-9]'
       OR c.name LIKE 'ReceivedLast[0-1][0-9]' OR c.name LIKE 'SalesThis[0-1][0-9]' OR c.name LIKE 'SalesLast[0-1][0-9]'
       OR c.name LIKE 'QtyBuyLast[0-1][0-9]' OR c.name LIKE 'QtySellLast[0-1][0-9]'
       OR c.name IN ('CostLast', 'QtyBuyLast', 'QtyAdjustLast', 'QtySellLast', 'AmtSellLast'));

CREATE TABLE #Block (Upgrade nvarchar(100), Obstacle nvarchar(400), Number nvarchar(50));

INSERT #Block
SELECT DISTINCT 'Drop old period columns', 'Index ' + i.name COLLATE DATABASE_DEFAULT + ' on ' + c.Tbl + '.' + c.Col, NULL
FROM sys.index_columns ic
JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
JOIN #Cols c ON c.object_id = ic.object_id AND c.column_id = ic.column_id;

INSERT #Block
SELECT 'Drop old period columns', 'Computed column ' + cc.name COLLATE DATABASE_DEFAULT + ' on ' + c.Tbl + ' uses ' + c.Col, NULL
FROM sys.computed_columns cc
JOIN #Cols c ON c.object_id = cc.object_id AND cc.definition COLLATE DATABASE_DEFAULT LIKE '%' + c.Col + '%';

INSERT #Block
SELECT 'Drop old period columns', 'Check constraint ' + ck.name COLLATE DATABASE_DEFAULT + ' uses ' + c.Tbl + '.' + c.Col, NULL
FROM sys.check_constraints ck
JOIN #Cols c ON c.object_id = ck.parent_object_id AND ck.definition COLLATE DATABASE_DEFAULT LIKE '%' + c.Col + '%';

-- Views, procedures and functions: the same candidates the two drop scripts look at (the views they drop themselves are left out)
SELECT o.type_desc COLLATE DATABASE_DEFAULT + ' ' + SCHEMA_NAME(o.schema_id) COLLATE DATABASE_DEFAULT + '.' + o.name COLLATE DATABASE_DEFAULT AS What,
       m.definition COLLATE DATABASE_DEFAULT AS Def,
       CASE WHEN m.definition LIKE '%InventoryWarehouse%' THEN 1 ELSE 0 END AS Stock,
       CASE WHEN (m.definition LIKE '%Customer%' OR m.definition LIKE '%Supplier%')
                 AND m.definition NOT LIKE '%InventoryWarehouse%' AND m.definition NOT LIKE '%FROM dbo.Codes%' THEN 1 ELSE 0 END AS Accounts
INTO #Mods
FROM sys.sql_modules m
JOIN sys.objects o ON o.object_id = m.object_id
WHERE o.object_id NOT IN (ISNULL(OBJECT_ID('dbo.rptCustomerLoyalty'), 0), ISNULL(OBJECT_ID('dbo.InventoryStats'), 0),
                          ISNULL(OBJECT_ID('dbo.InventoryWHSales'), 0));

INSERT #Block
SELECT DISTINCT 'Drop old period columns', m.What + ' uses ' + c.Tbl + ' period columns', NULL
FROM #Mods m
JOIN #Cols c ON m.Def LIKE '%' + c.Col + '%'
WHERE (c.Tbl = 'InventoryWarehouse' AND m.Stock = 1) OR (c.Tbl <> 'InventoryWarehouse' AND m.Accounts = 1);

IF OBJECT_ID('dbo.InvoiceHeader', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.InvoiceHeader') AND name = 'UX_InvoiceHeader_InvoiceNumber')
    INSERT #Block
    SELECT 'Unique invoice numbers', CAST(COUNT(*) AS nvarchar(10)) + ' invoices have this number', InvoiceNumber
    FROM dbo.InvoiceHeader
    GROUP BY InvoiceNumber
    HAVING COUNT(*) > 1;

SELECT Upgrade, Obstacle, Number AS InvoiceNumber FROM #Block ORDER BY Upgrade, Obstacle, Number;
DROP TABLE #Block;
DROP TABLE #Mods;
DROP TABLE #Cols;"
            };
        }
    }
}

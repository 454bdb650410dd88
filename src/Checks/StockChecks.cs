/*
 * Defines the stock and on-order consistency checks as data: each entry pairs a code, area, name
 * and explanatory text with a SQL query whose result rows are the problems found. The only method
 * is a lazy iterator, so the list is rebuilt each time it is enumerated, and the checks come out
 * in the order written. STK03 and STK07 read @From and @To parameters and need them bound; every
 * other query takes no parameters. Alias checks carry the HasAliases probe as RequiresSql, and
 * money-free quantity comparisons use a 0.0001 tolerance throughout.
 */
using System.Collections.Generic;

namespace MiriVex.Checks
{
    /// <summary>
    /// Holds no state: the only field is a constant, and every check object is created fresh inside
    /// All.
    /// </summary>
    public static class StockChecks
    {
        /// <summary>
        /// Returns one row with 1 when the dbo.InventoryAliasWarehouse user table exists and 0
        /// otherwise; it is given as RequiresSql to STK04, STK06 and each ALI and ORD02 check.
        /// </summary>
        private const string HasAliases =
            "SELECT CASE WHEN OBJECT_ID('dbo.InventoryAliasWarehouse', 'U') IS NULL THEN 0 ELSE 1 END";

        /// <summary>
        /// Because this uses yield return, nothing is built until the caller enumerates, and each
        /// enumeration yields new IntegrityCheck objects. The yield order places STK08 between
        /// STK05 and STK06.
        /// </summary>
        public static IEnumerable<IntegrityCheck> All()
        {
            // The LEFT JOIN keeps items with no warehouse rows, which then compare against 0. For
            // example, an item holding 10 with warehouse rows of 4 and 5 sums to 9; the difference
            // of 1 exceeds 0.0001, so it is listed. Non-stock items are never compared.
            yield return new IntegrityCheck
            {
                Code = "STK01",
                Area = "Stock",
                Name = "Item stock = its warehouses' stock",
                Description =
@"An item's own and consignment stock must equal the total of its warehouse rows. A row here means the item's total and its warehouses disagree; the fix sets the item from its warehouses. Manual stocktakes set the item's total to one warehouse's count, imports set it and one warehouse to the same quantity, and removing a warehouse left its stock in the total (fixed 2026-12-06).",
                Sql = @"
SELECT i.PartNumber, i.Description,
       ISNULL(i.OnHandQty, 0) AS ItemOwn, ISNULL(w.Own, 0) AS WarehousesOwn,
       ISNULL(i.ConsOHQty, 0) AS ItemCons, ISNULL(w.Cons, 0) AS WarehousesCons
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOHQty, 0)) AS Cons
           FROM dbo.InventoryWarehouse GROUP BY PartNumber) w ON w.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0
  AND (ABS(ISNULL(i.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(i.ConsOHQty, 0) - ISNULL(w.Cons, 0)) > 0.0001)
ORDER BY i.PartNumber"
            };

            // Grouping adds the binary collation and DATALENGTH so that only byte-identical names
            // share a group. Case variants fall into separate groups under BIN2, and
            // trailing-space variants, which SQL Server pads as equal even in binary collations,
            // are split by their byte length. Those spelling variants are left for STK06.
            yield return new IntegrityCheck
            {
                Code = "STK02",
                Area = "Stock",
                Name = "An item is in a warehouse only once",
                Description =
@"An item with two rows for exactly the same warehouse (identical name, character for character) confuses stock updates and reports. The fix keeps the first row (lowest ID), deletes the others without adding their quantities, and recalculates the item's totals from the warehouses left. Since 2026-12-06 items are put in a warehouse through one routine that adds to the row already there (spaces and case ignored); imports and new-item warehouses used to insert a second row.",
                Sql = @"
SELECT PartNumber, WareHouse, COUNT(*) AS Rows,
       SUM(ISNULL(OnHandQty, 0)) AS OwnTotal, SUM(ISNULL(ConsOHQty, 0)) AS ConsTotal
FROM dbo.InventoryWarehouse
GROUP BY PartNumber, WareHouse COLLATE Latin1_General_BIN2, DATALENGTH(WareHouse), WareHouse
HAVING COUNT(*) > 1
ORDER BY PartNumber, WareHouse"
            };

            // #iw holds each item's distinct trimmed warehouse names. DISTINCT is needed because
            // exact repeats or names differing only in padding would otherwise break the primary
            // key. COLLATE DATABASE_DEFAULT makes the temp columns compare against database
            // columns without a collation conflict. Only closed invoices and GRV lines with a
            // positive quantity in the half-open range from @From up to @To are tested, and ORDER
            // BY 3 sorts by the date column, newest first.
            yield return new IntegrityCheck
            {
                Code = "STK03",
                Area = "Stock",
                Name = "Recent sales and receipts in a warehouse the item isn't in",
                Description =
@"Invoices and GRVs in the period on a warehouse the item has no row for. Stock is moved per warehouse row, so such a movement never reached stock (fixed for invoices and credit notes on 21 Nov 2026). A warehouse removed from the item since then also shows here; then nothing is wrong.",
                Sql = @"
CREATE TABLE #iw (PartNumber nvarchar(50) COLLATE DATABASE_DEFAULT NOT NULL, WareHouse nvarchar(50) COLLATE DATABASE_DEFAULT NOT NULL,
                  PRIMARY KEY (PartNumber, WareHouse));
INSERT INTO #iw (PartNumber, WareHouse)
SELECT DISTINCT PartNumber, LTRIM(RTRIM(WareHouse)) FROM dbo.InventoryWarehouse WHERE PartNumber IS NOT NULL AND WareHouse IS NOT NULL;

SELECT 'Invoice' AS Document, h.InvoiceNumber AS Number, h.ClosedDate AS [Date], l.PartNumber, LTRIM(RTRIM(l.Warehouse)) AS WareHouse, l.Quantity
FROM dbo.InvoiceHeader h JOIN dbo.InvoiceLine l ON l.InvoiceNumber = h.InvoiceNumber
JOIN dbo.Inventory i ON i.PartNumber = l.PartNumber AND ISNULL(i.NonStockItem, 0) = 0
WHERE h.TransactionClosed = 1 AND h.ClosedDate >= @From AND h.ClosedDate < @To
  AND NOT EXISTS (SELECT 1 FROM #iw w WHERE w.PartNumber = l.PartNumber AND w.WareHouse = LTRIM(RTRIM(l.Warehouse)))
UNION ALL
SELECT 'GRV', h.GRVNumber, h.DeliveryDate, l.PartNumber, LTRIM(RTRIM(l.Warehouse)), l.Qty
FROM dbo.GRVHeader h JOIN dbo.GRVLine l ON l.GRVNumber = h.GRVNumber
JOIN dbo.Inventory i ON i.PartNumber = l.PartNumber AND ISNULL(i.NonStockItem, 0) = 0
WHERE h.DeliveryDate >= @From AND h.DeliveryDate < @To AND l.Qty > 0
  AND NOT EXISTS (SELECT 1 FROM #iw w WHERE w.PartNumber = l.PartNumber AND w.WareHouse = LTRIM(RTRIM(l.Warehouse)))
ORDER BY 3 DESC"
            };

            // Four levels are unioned, and ORDER BY 2, 1 groups them by item code and then by
            // level name. A row with NULL stock never matches "< 0", so the ISNULLs in the select
            // lists only tidy the output. The alias-warehouse branch uses a LEFT JOIN, so a
            // warehouse row whose alias has no InventoryAlias row still appears, with a NULL item
            // code.
            yield return new IntegrityCheck
            {
                Code = "STK04",
                Area = "Stock",
                Name = "No negative stock",
                Description =
@"Own or consignment stock below 0 on an item, an item's warehouse, an alias or an alias's warehouse. Stock can't be negative: the fix sets it to 0. Since 2026-12-06 the till and IBTs warn (without stopping) when an item, not only a size, would go below 0, and the till notes it in the audit trail; a consignment sale no longer takes consignment stock below 0 while own stock has the rest.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT 'Item' AS Level, i.PartNumber, '' AS Alias, '' AS WareHouse, ISNULL(i.OnHandQty, 0) AS Own, ISNULL(i.ConsOHQty, 0) AS Cons
FROM dbo.Inventory i
WHERE ISNULL(i.NonStockItem, 0) = 0 AND (i.OnHandQty < 0 OR i.ConsOHQty < 0)
UNION ALL
SELECT 'Item warehouse', w.PartNumber, '', LTRIM(RTRIM(w.WareHouse)), ISNULL(w.OnHandQty, 0), ISNULL(w.ConsOHQty, 0)
FROM dbo.InventoryWarehouse w JOIN dbo.Inventory i ON i.PartNumber = w.PartNumber AND ISNULL(i.NonStockItem, 0) = 0
WHERE w.OnHandQty < 0 OR w.ConsOHQty < 0
UNION ALL
SELECT 'Alias', a.Itemcode, a.Alias, '', ISNULL(a.OnHandQty, 0), ISNULL(a.ConsOnHandQty, 0)
FROM dbo.InventoryAlias a
WHERE a.OnHandQty < 0 OR a.ConsOnHandQty < 0
UNION ALL
SELECT 'Alias warehouse', a.Itemcode, w.Alias, LTRIM(RTRIM(w.WareHouse)), ISNULL(w.OnHandQty, 0), ISNULL(w.ConsOnHandQty, 0)
FROM dbo.InventoryAliasWarehouse w LEFT JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
WHERE w.OnHandQty < 0 OR w.ConsOnHandQty < 0
ORDER BY 2, 1"
            };

            // Sold is the sum of quantities on positive lines of closed, uncancelled invoices in
            // the year before now, not a count of sales, so a single line of 5 qualifies. An item
            // is excluded if it has ever appeared on any GRV line, has aliases, or is flagged
            // non-stock, labour, serialised or deleted. It must also hold 0 or less.
            yield return new IntegrityCheck
            {
                Code = "STK05",
                Area = "Stock",
                Name = "Services kept as stock items",
                Description =
@"Items sold at least 5 times in the last year that were never received on a GRV and have no stock (0 or below), such as coffee, engraving, tags or fees. Each sale takes them further below 0 (Contoso Retail shortcoming 2.8). Select the ones that are services: the fix marks them non-stock, so sales no longer move their stock, and sets their own stock to 0 (recorded as a stock adjustment, INTEGRITY). Not every row is a service (a split pack or an item received another way can show here), so choose. Since 2026-12-06 the till warns when a sale takes an item below 0.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.InventoryGroup, s.Sold AS SoldLastYear, ISNULL(i.OnHandQty, 0) AS OnHand
FROM dbo.Inventory i
JOIN (SELECT l.PartNumber, SUM(l.Quantity) AS Sold
      FROM dbo.InvoiceLine l JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber
      WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND h.InvoiceDate >= DATEADD(year, -1, GETDATE()) AND l.Quantity > 0
      GROUP BY l.PartNumber) s ON s.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ISNULL(i.LabourItem, 0) = 0 AND ISNULL(i.Serialised, 0) = 0 AND ISNULL(i.Deleted, 0) = 0
  AND s.Sold >= 5 AND ISNULL(i.OnHandQty, 0) <= 0
  AND NOT EXISTS (SELECT 1 FROM dbo.GRVLine g WHERE g.PartNumber = i.PartNumber)
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAlias a WHERE a.Itemcode = i.PartNumber)
ORDER BY s.Sold DESC"
            };

            // The SqlList text is concatenated into the IN (...) list, so it must form valid SQL
            // list items. It is matched against the trimmed, upper-cased item code. Claims counts
            // distinct invoices whose line part number equals the stored item code exactly,
            // without trimming.
            yield return new IntegrityCheck
            {
                Code = "STK08",
                Area = "Stock",
                Name = "Loyalty redemption items are non-stock",
                Description =
@"MBRED (MyBonus) and ABRED (AgriBonus) are the item codes on the invoices to the LoyaltyPlus debtor that claim back points customers redeemed at the till. They are not goods: set up as a stock item, every claim takes the item further below 0 and shows in stock reports. A row here is one of them not marked non-stock. Fix Selected marks it non-stock and sets its own stock to 0 (recorded as a stock adjustment, INTEGRITY). DEB14 lists claims that carry VAT.",
                Sql = @"
SELECT LTRIM(RTRIM(i.PartNumber)) AS PartNumber, i.Description, ISNULL(i.OnHandQty, 0) AS OnHand,
       (SELECT COUNT(DISTINCT l.InvoiceNumber) FROM dbo.InvoiceLine l WHERE l.PartNumber = i.PartNumber) AS Claims
FROM dbo.Inventory i
WHERE UPPER(LTRIM(RTRIM(i.PartNumber))) IN (" + MelvinixDataLib.LoyaltyRedemption.SqlList + @") AND ISNULL(i.NonStockItem, 0) = 0
ORDER BY PartNumber"
            };

            // #Wh holds every warehouse short name trimmed and upper-cased, so existence is tested
            // ignoring padding and case. The last two branches group rows by trimmed, upper-cased
            // warehouse and count distinct byte spellings by casting to varbinary. For example,
            // "Main", "MAIN " and "main" form one group with 3 spellings, giving "Same warehouse
            // spelt 3 ways", and the smallest trimmed name is shown. Only items, not aliases, are
            // tested for having no warehouse at all.
            yield return new IntegrityCheck
            {
                Code = "STK06",
                Area = "Stock",
                Name = "Every item is in a real warehouse, once",
                Description =
@"Each item (and each alias) needs a row in a warehouse that exists, and one row per warehouse. A row here is an item in no warehouse (its stock can't be kept), a row for a warehouse that doesn't exist, or two rows for the same warehouse spelt differently (spaces or case; STK02 and ALI06 list exact repeats). A new item could be saved in ""*"" or a blank warehouse, and adding a warehouse missed one spelt with a trailing space or a quote in the item code and added it again (fixed 2026-12-04). Since 2026-12-06 items and aliases are put in a warehouse under its own name (as in the warehouse list), never a blank or ""*"" one, and not again when it is there spelt differently. Fix Selected asks which warehouse to move each one that doesn't exist (and items in no warehouse) to, then merges rows of the same warehouse spelt differently (quantities added together).",
                RequiresSql = HasAliases,
                Sql = @"
SELECT UPPER(LTRIM(RTRIM(WarehouseShortName))) AS W INTO #Wh FROM dbo.WareHouse;

SELECT LTRIM(RTRIM(i.PartNumber)) AS PartNumber, CAST(NULL AS nvarchar(100)) AS Alias, CAST(NULL AS nvarchar(50)) AS WareHouse,
       'In no warehouse' AS Problem
FROM dbo.Inventory i
WHERE NOT EXISTS (SELECT 1 FROM dbo.InventoryWarehouse w WHERE w.PartNumber = i.PartNumber)
UNION ALL
SELECT LTRIM(RTRIM(w.PartNumber)), NULL, w.WareHouse, 'Warehouse does not exist'
FROM dbo.InventoryWarehouse w
WHERE NOT EXISTS (SELECT 1 FROM #Wh h WHERE h.W = UPPER(LTRIM(RTRIM(w.WareHouse))))
UNION ALL
SELECT LTRIM(RTRIM(a.Itemcode)), w.Alias, w.WareHouse, 'Warehouse does not exist'
FROM dbo.InventoryAliasWarehouse w JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
WHERE NOT EXISTS (SELECT 1 FROM #Wh h WHERE h.W = UPPER(LTRIM(RTRIM(w.WareHouse))))
UNION ALL
SELECT LTRIM(RTRIM(PartNumber)), NULL, MIN(LTRIM(RTRIM(WareHouse))), 'Same warehouse spelt ' + CAST(COUNT(DISTINCT CAST(WareHouse AS varbinary(200))) AS varchar(10)) + ' ways'
FROM dbo.InventoryWarehouse
GROUP BY LTRIM(RTRIM(PartNumber)), UPPER(LTRIM(RTRIM(WareHouse)))
HAVING COUNT(DISTINCT CAST(WareHouse AS varbinary(200))) > 1
UNION ALL
SELECT LTRIM(RTRIM(a.Itemcode)), w.Alias, MIN(LTRIM(RTRIM(w.WareHouse))), 'Same warehouse spelt ' + CAST(COUNT(DISTINCT CAST(w.WareHouse AS varbinary(200))) AS varchar(10)) + ' ways'
FROM dbo.InventoryAliasWarehouse w JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
GROUP BY LTRIM(RTRIM(a.Itemcode)), w.Alias, UPPER(LTRIM(RTRIM(w.WareHouse)))
HAVING COUNT(DISTINCT CAST(w.WareHouse AS varbinary(200))) > 1
ORDER BY PartNumber, Alias"
            };

            // #Off holds logged stock removals with reason Invoice or NA. Q is parsed from the
            // text after the leading minus, with a comma turned into a dot, so it is the positive
            // quantity taken off. Both temp tables reach 4 days past each end of the period so
            // that the ±3-day window for sales near the edges still sees its neighbours. #Sold
            // sums each closed, uncancelled invoice's positive lines per trimmed item. MAX picks
            // one warehouse when the lines differ.
            yield return new IntegrityCheck
            {
                Code = "STK07",
                Area = "Stock",
                Name = "Stock came off for every closed invoice line",
                Description =
@"Closing an invoice takes its items off stock and logs each one. A row here is an item on a closed invoice in the period with no (or not enough) stock logged as taken off that day (or in the 3 days either side), so Melvinix still counts stock that was sold. Until 3 Dec 2026 (2 Nov in Melvinix New) an error while closing could leave the invoice closed with none or only some of its stock taken off (e.g. Branch A I1053211); a till on an older version can still do it. StockCameOff compares the warehouse's stock after the last logged movement before the sale (StockBefore) with its stock at the next logged movement, or now (StockAfter): 'No: still in stock' means the sale never left stock; 'Yes, but not logged' means only the log and last selling date are missing (e.g. Branch B I101276); 'Unclear' means the stock also changed in another way. CameOffThatDay is all the stock of the item that invoices took off that day, SoldThatDay all that was sold. Credited is what came back on credit: that added stock that never left. StockSetSince is the last time the item's stock was counted or set by hand after the sale; it may be right already. Count the item and correct it with a stock adjustment; check that a firearm or serial number is marked as sold. Left out: invoices whose date was changed by hand (the log can't be matched to them), and lines whose stock came off under another item code in the same minute (items merged or renamed after the sale).",
                Sql = @"
-- Stock taken off by invoices. Older versions logged the reason as NA.
SELECT CAST(LTRIM(RTRIM(a.ObjectID)) AS nvarchar(100)) AS P, a.DateAndTime AS D,
       TRY_CAST(REPLACE(SUBSTRING(a.NewValue, 2, 30), ',', '.') AS float) AS Q
INTO #Off
FROM dbo.AuditTrail a
WHERE a.ActionType = 'InvUpdateWHOnHandQty' AND a.Reason IN ('Invoice', 'NA') AND a.NewValue LIKE '-%'
  AND a.DateAndTime >= DATEADD(day, -4, @From) AND a.DateAndTime < DATEADD(day, 4, @To);
CREATE CLUSTERED INDEX IX_Off ON #Off (P, D);
CREATE INDEX IX_OffD ON #Off (D) INCLUDE (P, Q);

SELECT h.InvoiceNumber, h.ClosedDate, CAST(LTRIM(RTRIM(l.PartNumber)) AS nvarchar(100)) AS P, MAX(l.Warehouse) AS Warehouse,
       SUM(l.Quantity) AS Q, SUM(l.[Discounted Total]) AS Value, SUM(ISNULL(l.CreditQty, 0)) AS Credited
INTO #Sold
FROM dbo.InvoiceHeader h JOIN dbo.InvoiceLine l ON l.InvoiceNumber = h.InvoiceNumber
WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND l.Quantity > 0
  AND h.ClosedDate >= DATEADD(day, -4, @From) AND h.ClosedDate < DATEADD(day, 4, @To)
GROUP BY h.InvoiceNumber, h.ClosedDate, CAST(LTRIM(RTRIM(l.PartNumber)) AS nvarchar(100));
CREATE CLUSTERED INDEX IX_Sold ON #Sold (P, ClosedDate);

-- Short around the time it closed (tills' clocks differ from the server's), over the whole day, and over 3 days either side
-- (an invoice can have closed again a day or more after its stock came off)
SELECT s.*, d.SoldThatDay, ISNULL(o.CameOff, 0) AS CameOffThatDay
INTO #Short
FROM #Sold s
JOIN dbo.Inventory i ON i.PartNumber = s.P
CROSS APPLY (SELECT SUM(x.Q) AS Q FROM #Sold x WHERE x.P = s.P
               AND x.ClosedDate BETWEEN DATEADD(minute, -15, s.ClosedDate) AND DATEADD(minute, 15, s.ClosedDate)) n
OUTER APPLY (SELECT SUM(x.Q) AS Q FROM #Off x WHERE x.P = s.P
               AND x.D BETWEEN DATEADD(minute, -16, s.ClosedDate) AND DATEADD(minute, 16, s.ClosedDate)) t
CROSS APPLY (SELECT SUM(x.Q) AS SoldThatDay FROM #Sold x WHERE x.P = s.P
               AND x.ClosedDate >= CAST(s.ClosedDate AS date) AND x.ClosedDate < DATEADD(day, 1, CAST(CAST(s.ClosedDate AS date) AS datetime))) d
OUTER APPLY (SELECT SUM(x.Q) AS CameOff FROM #Off x WHERE x.P = s.P
               AND x.D >= CAST(s.ClosedDate AS date) AND x.D < DATEADD(day, 1, CAST(CAST(s.ClosedDate AS date) AS datetime))) o
CROSS APPLY (SELECT SUM(x.Q) AS Q FROM #Sold x WHERE x.P = s.P
               AND x.ClosedDate >= DATEADD(day, -3, CAST(CAST(s.ClosedDate AS date) AS datetime))
               AND x.ClosedDate < DATEADD(day, 4, CAST(CAST(s.ClosedDate AS date) AS datetime))) ws
OUTER APPLY (SELECT SUM(x.Q) AS Q FROM #Off x WHERE x.P = s.P
               AND x.D >= DATEADD(day, -3, CAST(CAST(s.ClosedDate AS date) AS datetime))
               AND x.D < DATEADD(day, 4, CAST(CAST(s.ClosedDate AS date) AS datetime))) wo
WHERE ISNULL(i.NonStockItem, 0) = 0
  AND s.ClosedDate >= @From AND s.ClosedDate < @To
  AND s.ClosedDate >= (SELECT MIN(D) FROM #Off)
  AND NOT (DATEPART(second, s.ClosedDate) = 0 AND DATEPART(millisecond, s.ClosedDate) = 0)
  AND ISNULL(t.Q, 0) < n.Q - 0.0001 AND ISNULL(o.CameOff, 0) < d.SoldThatDay - 0.0001
  AND ISNULL(wo.Q, 0) < ws.Q - 0.0001;

-- Did the stock come off without a log? The warehouse's stock after the last logged movement before the sale, against
-- its stock at the next logged movement after it (or now, when there is none).
SELECT s.InvoiceNumber, s.ClosedDate, h.CustomerName, h.[User], s.P AS PartNumber, i.Description, s.Warehouse, s.Q AS Sold, s.Value,
       CASE WHEN b.Qty IS NULL OR a.Qty IS NULL THEN 'Unclear: no stock log before the sale'
            WHEN ABS(a.Qty - b.Qty) < 0.0001 THEN 'No: still in stock'
            WHEN ABS(a.Qty - (b.Qty - s.Q)) < 0.0001 THEN 'Yes, but not logged'
            ELSE 'Unclear: stock changed by ' + CAST(a.Qty - b.Qty AS varchar(20)) END AS StockCameOff,
       b.Qty AS StockBefore, a.Qty AS StockAfter, a.Source AS StockAfterFrom,
       s.SoldThatDay, s.CameOffThatDay, s.Credited, i.OnHandQty AS OnHandNow,
       (SELECT MAX(x.DateAndTime) FROM dbo.AuditTrail x
        WHERE x.ObjectID = s.P AND x.DateAndTime > s.ClosedDate
          AND (x.ActionType = 'InvSetWHOnHandQty' OR x.Reason = 'Stocktake')) AS StockSetSince
FROM #Short s
JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = s.InvoiceNumber
JOIN dbo.Inventory i ON i.PartNumber = s.P
OUTER APPLY (SELECT TOP 1 TRY_CAST(REPLACE(x.OldValue, ',', '.') AS float) + TRY_CAST(REPLACE(x.NewValue, ',', '.') AS float) AS Qty
             FROM dbo.AuditTrail x
             WHERE x.ObjectID = s.P AND x.ActionType = 'InvUpdateWHOnHandQty' AND x.DateAndTime < s.ClosedDate
               AND LTRIM(RTRIM(x.ObjectName)) = LTRIM(RTRIM(s.Warehouse))
             ORDER BY x.ID DESC) b
OUTER APPLY (SELECT TOP 1 q.Qty, q.Source FROM (
                 SELECT * FROM (SELECT TOP 1 0 AS K, TRY_CAST(REPLACE(x.OldValue, ',', '.') AS float) AS Qty,
                        'Next movement ' + CONVERT(varchar(16), x.DateAndTime, 120) AS Source
                 FROM dbo.AuditTrail x
                 WHERE x.ObjectID = s.P AND x.ActionType = 'InvUpdateWHOnHandQty' AND x.DateAndTime > s.ClosedDate
                   AND LTRIM(RTRIM(x.ObjectName)) = LTRIM(RTRIM(s.Warehouse))
                 ORDER BY x.ID) n
                 UNION ALL
                 SELECT 1, SUM(w.OnHandQty), 'Stock now' FROM dbo.InventoryWarehouse w
                 WHERE w.PartNumber = s.P AND LTRIM(RTRIM(w.WareHouse)) = LTRIM(RTRIM(s.Warehouse))) q
             WHERE q.Qty IS NOT NULL ORDER BY q.K) a
-- The same quantity came off in the same minute under a code that no invoice was selling then
WHERE NOT EXISTS (SELECT 1 FROM #Off x
                  WHERE x.D BETWEEN DATEADD(minute, -1, s.ClosedDate) AND DATEADD(minute, 1, s.ClosedDate)
                    AND x.Q = s.Q AND x.P <> s.P
                    AND NOT EXISTS (SELECT 1 FROM #Sold y WHERE y.P = x.P
                                      AND y.ClosedDate BETWEEN DATEADD(minute, -15, x.D) AND DATEADD(minute, 15, x.D)))
ORDER BY s.ClosedDate DESC, s.InvoiceNumber, s.P"
            };

            // Only items whose LotSize is 1 are compared with their aliases, and the LEFT JOIN
            // makes an item with no aliases compare against 0. SUM skips NULL alias quantities, so
            // they count as nothing towards the aliases' total.
            yield return new IntegrityCheck
            {
                Code = "ALI01",
                Area = "Aliases",
                Name = "Alias item stock = its aliases' stock",
                Description = "An item kept by alias (colour/size) must hold exactly the total of its aliases. Correct with the alias stock adjustment screen, which sets the item from its aliases per warehouse. Since 2026-12-06 every alias stock correction (alias quantity screen, Inventory Integrity, removing or changing an alias warehouse) ends by setting the item from its aliases in one place.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT i.PartNumber, i.Description,
       ISNULL(i.OnHandQty, 0) AS ItemOwn, ISNULL(a.Own, 0) AS AliasesOwn,
       ISNULL(i.ConsOHQty, 0) AS ItemCons, ISNULL(a.Cons, 0) AS AliasesCons
FROM dbo.Inventory i
LEFT JOIN (SELECT Itemcode, SUM(OnHandQty) AS Own, SUM(ConsOnHandQty) AS Cons FROM dbo.InventoryAlias GROUP BY Itemcode) a ON a.Itemcode = i.PartNumber
WHERE i.LotSize = 1
  AND (ABS(ISNULL(i.OnHandQty, 0) - ISNULL(a.Own, 0)) > 0.0001 OR ABS(ISNULL(i.ConsOHQty, 0) - ISNULL(a.Cons, 0)) > 0.0001)
ORDER BY i.PartNumber"
            };

            // Item warehouse rows are matched to alias warehouse totals on trimmed names, so
            // padding differences do not split them. A warehouse where the item has stock but its
            // aliases have no rows compares against 0 and is listed. Alias rows in a warehouse the
            // item has no row for are never seen, because the query starts from
            // InventoryWarehouse.
            yield return new IntegrityCheck
            {
                Code = "ALI02",
                Area = "Aliases",
                Name = "Alias item stock per warehouse = its aliases' stock there",
                Description = "Per warehouse, an alias item's stock must equal its aliases' stock in that warehouse. Warehouse transfers (IWT) don't move alias stock (the lines don't say which sizes move), so they cause rows here while the totals still agree; since 2026-12-06 processing an IWT with such items warns about it.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT iw.PartNumber, LTRIM(RTRIM(iw.WareHouse)) AS WareHouse,
       ISNULL(iw.OnHandQty, 0) AS ItemOwn, ISNULL(aw.Own, 0) AS AliasesOwn,
       ISNULL(iw.ConsOHQty, 0) AS ItemCons, ISNULL(aw.Cons, 0) AS AliasesCons
FROM dbo.InventoryWarehouse iw
JOIN dbo.Inventory i ON i.PartNumber = iw.PartNumber AND i.LotSize = 1
LEFT JOIN (SELECT a.Itemcode, LTRIM(RTRIM(w.WareHouse)) AS WareHouse, SUM(w.OnHandQty) AS Own, SUM(w.ConsOnHandQty) AS Cons
           FROM dbo.InventoryAliasWarehouse w JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
           GROUP BY a.Itemcode, LTRIM(RTRIM(w.WareHouse))) aw
       ON aw.Itemcode = iw.PartNumber AND aw.WareHouse = LTRIM(RTRIM(iw.WareHouse))
WHERE ABS(ISNULL(iw.OnHandQty, 0) - ISNULL(aw.Own, 0)) > 0.0001 OR ABS(ISNULL(iw.ConsOHQty, 0) - ISNULL(aw.Cons, 0)) > 0.0001
ORDER BY iw.PartNumber, iw.WareHouse"
            };

            // The alias totals are compared without ISNULL, while the warehouse sums are defaulted
            // to 0 through the LEFT JOIN. An alias with no warehouse rows is therefore tested
            // against 0.
            yield return new IntegrityCheck
            {
                Code = "ALI03",
                Area = "Aliases",
                Name = "Alias total = its warehouse rows",
                Description = "An alias's own and consignment total must equal the total of its warehouse rows. Rows here usually come from stock that moved while a warehouse row was missing (see ALI04), or from removing an alias warehouse with stock in it (fixed 2026-12-06).",
                RequiresSql = HasAliases,
                Sql = @"
SELECT a.Itemcode, a.Alias,
       a.OnHandQty AS AliasOwn, ISNULL(w.Own, 0) AS WarehousesOwn,
       a.ConsOnHandQty AS AliasCons, ISNULL(w.Cons, 0) AS WarehousesCons
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(OnHandQty) AS Own, SUM(ConsOnHandQty) AS Cons FROM dbo.InventoryAliasWarehouse GROUP BY Alias) w ON w.Alias = a.Alias
WHERE ABS(a.OnHandQty - ISNULL(w.Own, 0)) > 0.0001 OR ABS(a.ConsOnHandQty - ISNULL(w.Cons, 0)) > 0.0001
ORDER BY a.Itemcode, a.Alias"
            };

            // This pairs every alias with every warehouse row of its item and keeps the pairs with
            // no alias row of the same trimmed name. An item in three warehouses whose alias has a
            // row in only one yields two rows for that alias.
            yield return new IntegrityCheck
            {
                Code = "ALI04",
                Area = "Aliases",
                Name = "Every alias has a row in each of its item's warehouses",
                Description = "An alias without a row in one of its item's warehouses can't hold stock there, so movements in that warehouse are lost for the alias. Database\\InventoryAlias\\01_Add_Missing_AliasWarehouses.sql adds the rows. Since 2026-12-06 every way of putting an item in a warehouse (imports, new items, on order, alias stock corrections) gives its aliases a row there too.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT a.Itemcode, a.Alias, LTRIM(RTRIM(iw.WareHouse)) AS MissingWareHouse
FROM dbo.InventoryAlias a
JOIN dbo.InventoryWarehouse iw ON iw.PartNumber = a.Itemcode
WHERE NOT EXISTS (SELECT 1 FROM dbo.InventoryAliasWarehouse w
                  WHERE w.Alias = a.Alias AND LTRIM(RTRIM(w.WareHouse)) = LTRIM(RTRIM(iw.WareHouse)))
ORDER BY a.Itemcode, a.Alias, iw.WareHouse"
            };

            // LEN does not count trailing spaces, so an alias padded beyond 50 characters by
            // spaces alone is not listed.
            yield return new IntegrityCheck
            {
                Code = "ALI05",
                Area = "Aliases",
                Name = "Alias codes fit in 50 characters",
                Description = "Alias warehouse rows, invoice and order lines hold alias codes of up to 50 characters, so a longer alias can't get warehouse rows. Rename it with a shorter colour or size code.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT Itemcode, Alias, LEN(Alias) AS Length FROM dbo.InventoryAlias WHERE LEN(Alias) > 50 ORDER BY Itemcode, Alias"
            };

            // Uses the same exact-match grouping as STK02 (binary collation plus DATALENGTH),
            // applied to alias warehouse rows. Names that differ only in case or padding are left
            // to STK06.
            yield return new IntegrityCheck
            {
                Code = "ALI06",
                Area = "Aliases",
                Name = "An alias is in a warehouse only once",
                Description = "An alias with two rows for exactly the same warehouse (identical name, character for character) confuses alias stock updates and reports. The fix keeps the first row (lowest ID), deletes the others without adding their quantities, and recalculates the alias's totals from the rows left. Since 2026-12-06 alias rows are added only when the alias has none for the warehouse (spaces and case ignored), and alias stock corrections merge duplicates with their stock.",
                RequiresSql = HasAliases,
                Sql = @"
SELECT Alias, WareHouse, COUNT(*) AS Rows,
       SUM(ISNULL(OnHandQty, 0)) AS OwnTotal, SUM(ISNULL(ConsOnHandQty, 0)) AS ConsTotal
FROM dbo.InventoryAliasWarehouse
GROUP BY Alias, WareHouse COLLATE Latin1_General_BIN2, DATALENGTH(WareHouse), WareHouse
HAVING COUNT(*) > 1
ORDER BY Alias, WareHouse"
            };

            // Each open line contributes what is still to come, its ordered quantity minus the
            // received quantity. For example, 10 ordered with 4 received adds 6. The filter on
            // Quantity > GRVQty keeps over-received lines from lowering the total. An item with no
            // open lines is expected to show 0 on order.
            yield return new IntegrityCheck
            {
                Code = "ORD01",
                Area = "On order",
                Name = "Item on order = open purchase order lines",
                Description = "An item's on-order quantity must equal what is still to be received on open purchase orders (not cancelled, not closed). A row here shows the stored and the expected quantity. Since 2026-12-06 purchase order saves, changes, line deletes and cancellations and GRV saves and cancellations set it from the open order lines at the end.",
                Sql = @"
SELECT i.PartNumber, i.Description, ISNULL(i.OnOrderQty, 0) AS OnOrder, ISNULL(o.Q, 0) AS OpenOrderLines
FROM dbo.Inventory i
LEFT JOIN (SELECT ol.PartNumber, SUM(ol.Quantity - ISNULL(ol.GRVQty, 0)) AS Q
           FROM dbo.OrderLine ol JOIN dbo.OrderHeader oh ON oh.OrderNumber = ol.OrderNumber
           WHERE oh.Cancelled = 0 AND oh.Closed = 0 AND ol.Quantity > ISNULL(ol.GRVQty, 0)
           GROUP BY ol.PartNumber) o ON o.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(i.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001
ORDER BY i.PartNumber"
            };

            // Only lines flagged IsAlias count, grouped on the trimmed alias code and matched to
            // the alias exactly. The remaining-quantity rule is the same as in ORD01.
            yield return new IntegrityCheck
            {
                Code = "ORD02",
                Area = "On order",
                Name = "Alias on order = open purchase order lines",
                Description = "An alias's on-order quantity must equal what is still to be received for it on open purchase orders. Cancelling a GRV used to leave aliases at -1 on order (fixed 21 Nov 2026); changing a quantity on or deleting a line of a purchase order didn't change the alias (fixed 2026-12-06).",
                RequiresSql = HasAliases,
                Sql = @"
SELECT a.Itemcode, a.Alias, a.OnOrderQty AS OnOrder, ISNULL(o.Q, 0) AS OpenOrderLines
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT LTRIM(RTRIM(ol.AliasItemcode)) AS A, SUM(ol.Quantity - ISNULL(ol.GRVQty, 0)) AS Q
           FROM dbo.OrderLine ol JOIN dbo.OrderHeader oh ON oh.OrderNumber = ol.OrderNumber
           WHERE oh.Cancelled = 0 AND oh.Closed = 0 AND ol.IsAlias = 1 AND ol.Quantity > ISNULL(ol.GRVQty, 0)
           GROUP BY LTRIM(RTRIM(ol.AliasItemcode))) o ON o.A = a.Alias
WHERE ABS(ISNULL(a.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001
ORDER BY a.Itemcode, a.Alias"
            };

            // Compares the item's stored on-order quantity with the sum over its warehouse rows.
            // An item with no warehouse rows is expected to have 0 on order.
            yield return new IntegrityCheck
            {
                Code = "ORD03",
                Area = "On order",
                Name = "Item on order = its warehouses' on order",
                Description = "An item's on-order quantity is kept per warehouse and totalled on the item; both must agree. An order line for a warehouse the item wasn't in lost its on-order quantity there; the item is now added to that warehouse (fixed 2026-12-06).",
                Sql = @"
SELECT i.PartNumber, i.Description, ISNULL(i.OnOrderQty, 0) AS ItemOnOrder, ISNULL(w.Q, 0) AS WarehousesOnOrder
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnOrderQty, 0)) AS Q FROM dbo.InventoryWarehouse GROUP BY PartNumber) w ON w.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(i.OnOrderQty, 0) - ISNULL(w.Q, 0)) > 0.0001
ORDER BY i.PartNumber"
            };

            yield return new IntegrityCheck
            {
                Code = "ORD04",
                Area = "On order",
                Name = "No purchase orders open for more than six months",
                Description = "Purchase orders dated more than six months ago that are still open (not cancelled or closed), partly received ones included. What they still have to receive counts as on order, so suggested orders and reorder quantities buy too little. Fix Selected cancels the selected orders with the reason \"Open more than six months (System Integrity)\" and sets their items' on-order quantities again, as the Cancel old orders button in Melvinix Notify does. Pay-on-PO orders (PayOnPO) are left: cancelling them also reverses supplier ledger entries, so cancel those on the purchase order. Orders with nothing left to receive (OpenLines 0) were received in full but not closed: before 2026-12-06 only opening the order on the purchase order screen closed it; a GRV now closes an order it receives in full.",
                Sql = @"
SELECT oh.OrderNumber, oh.OrderDate, oh.SupplierNumber, oh.SupplierName, oh.[User],
       CAST(ISNULL(oh.PPO, 0) AS bit) AS PayOnPO, CAST(ISNULL(oh.GRV, 0) AS bit) AS PartlyReceived,
       ISNULL(o.Lines, 0) AS OpenLines, ISNULL(o.Q, 0) AS StillOnOrder, ISNULL(oh.Inclusive, 0) AS Inclusive
FROM dbo.OrderHeader oh
OUTER APPLY (SELECT COUNT(*) AS Lines, SUM(ol.Quantity - ISNULL(ol.GRVQty, 0)) AS Q
             FROM dbo.OrderLine ol
             WHERE ol.OrderNumber = oh.OrderNumber AND ol.Quantity > ISNULL(ol.GRVQty, 0)) o
WHERE oh.Cancelled = 0 AND oh.Closed = 0 AND oh.OrderDate < DATEADD(month, -6, CAST(GETDATE() AS date))
ORDER BY oh.OrderDate, oh.OrderNumber"
            };
        }
    }
}

/*
 * Maps integrity check codes to SQL repair scripts and to the column that opens a flagged record,
 * then copies both onto the check objects. Each FixDef in All holds a script, its description, the
 * column whose selected values the script reads from #Keys, and for STK06 the queries behind a
 * choice dialog. Attach looks each check up by Code. It wraps scripts that fill #TI or #TA between
 * TrackSql, which creates those tables, and StampSql, which stamps what they list. PlusCount,
 * WithNegativeToZero and PostToMatch splice shared fragments into scripts by string concatenation,
 * and every script ends by selecting one count of changed rows.
 */
using MiriVex.Checks;
using System;
using System.Collections.Generic;

namespace MiriVex.Fixes
{
    public static class Fixes
    {
        /// <summary>
        /// Keyed by check code with the default ordinal, case-sensitive comparer, so a check's Code
        /// must match exactly. INV01 and DEB02 split an invoice number only when all of these hold:
        /// it has at least two positive Invoice journal rows and no negative one; a closed, not
        /// cancelled header matches one of them by customer and by amount within 0.10; the line
        /// running totals end on a separate line for each sale and on the last line; no more than
        /// one sale holds a firearm; and no header or line already uses a suffixed number. Anything
        /// else is left as it is.
        /// </summary>
        private static readonly Dictionary<string, FixDef> All = new Dictionary<string, FixDef>
        {
            {
                "DEB01", new FixDef
                {
                    KeyColumn = "InvoiceNumber",
                    Description = InvoicePostDescription,
                    Sql = InvoiceDocs + PostToMatch("Invoice")
                }
            },
            {
                "DEB02", new FixDef
                {
                    KeyColumn = "InvoiceNumber",
                    Description = InvoicePostDescription + SplitDescription,
                    Sql = PlusCount(
                        "SELECT [Key] AS Ref INTO #Cand FROM #Keys;" + SplitSharedInvoicesSql,
                        "@Split",
                        InvoiceDocs + PostToMatch("Invoice"))
                }
            },
            {
                "INV01", new FixDef
                {
                    KeyColumn = "InvoiceNumber",
                    Description = "For the selected invoice numbers that the lines split cleanly (FixCanSplit = Yes): the sale with a firearm keeps the original number and its notes (the firearm's serial and register numbers), else the sale the header holds; each other sale gets its own invoice, the number with A, B, ... added. Its header is a copy of the original with the sale's customer, date, user and totals (from its lines); its lines, serials and ammo register rows move to it, and its journal Invoice row, payment rows and receipts point to it. Nothing is added to or taken off any account.",
                    Sql = "SELECT [Key] AS Ref INTO #Cand FROM #Keys;" + SplitSharedInvoicesSql + "SELECT @Split;"
                }
            },
            {
                "DEB04", new FixDef
                {
                    KeyColumn = "CreditNoteNumber",
                    Description = "For the selected credit notes: adds journal rows so each credit note's Credit postings add up to minus its inclusive total on its customer and to nothing on any other customer. A missing posting is added at the credit note's date; a correction is dated today.",
                    Sql =
@"
SELECT c.CreditNoteNumber AS Ref, LTRIM(RTRIM(c.CustomerNumber)) AS Customer, -c.Inclusive AS Target, c.CreditNoteDate AS DocDate,
       c.InvoiceNumber AS RefInv
INTO #Doc
FROM dbo.CreditNoteHeader c JOIN #Keys k ON k.[Key] = c.CreditNoteNumber;"
                    + PostToMatch("Credit")
                }
            },
            {
                "DEB03", new FixDef
                {
                    KeyColumn = "JournalKey",
                    Description = "For the selected journal rows whose invoice doesn't exist: adds a reversing Invoice row (dated today) that brings what is left of that invoice on that customer to 0. Rows of invoices that are only not closed are left: close or cancel the invoice in Melvinix. Cancelled invoices are never reversed here (see INV02).",
                    Sql =
@"
SELECT DISTINCT j.Reference AS Ref, LTRIM(RTRIM(j.Client)) AS Client INTO #Sel
FROM dbo.Journal j
WHERE j.JournalDesc = 'Invoice' AND j.JournalKey IN (SELECT CAST([Key] AS int) FROM #Keys)
  -- Only when the invoice is gone
  AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceHeader h WHERE h.InvoiceNumber = j.Reference);
SELECT s.Ref, s.Client, SUM(j.Amount) AS Net INTO #N
FROM #Sel s JOIN dbo.Journal j ON j.Reference = s.Ref AND LTRIM(RTRIM(j.Client)) = s.Client
GROUP BY s.Ref, s.Client;
INSERT INTO dbo.Journal (Client, JournalDate, JournalDesc, Reference, Amount, RefInv, Reason, IntAmount, Balance, Posted, ByUser, CreatedByUser)
SELECT Client, GETDATE(), 'Invoice', Ref, -Net, Ref, 'System Integrity: reversal (invoice not found)', 0, -Net, 0, @User, 0
FROM #N WHERE ABS(Net) > 0.005;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "SER01", new FixDef
                {
                    Description = "Sets each listed serial number to DISPATCHED on the invoice that sold it, with Dispatched = 1 and the date the invoice closed. Serials credited or received again since are not listed, so they stay in stock.",
                    Sql =
@"
SELECT s.ISID, s.PartNumber, s.SerialNumber, LTRIM(RTRIM(ISNULL(s.Objecttype, ''))) AS Status, s.Objectnumber,
       ISNULL(s.Dispatched, 0) AS Dispatched, s.ObjectReceived
INTO #S
FROM dbo.InventorySerialNumber s
WHERE ISNULL(s.FARegID, 0) <= 0;

SELECT x.PartNumber, x.SerialNumber, x.InvoiceNumber, x.ClosedDate
INTO #Sold
FROM (SELECT i.PartNumber, i.SerialNumber, i.InvoiceNumber, h.ClosedDate,
             ROW_NUMBER() OVER (PARTITION BY i.PartNumber, i.SerialNumber ORDER BY h.ClosedDate DESC) AS rn
      FROM dbo.InvoiceSerials i
      JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = i.InvoiceNumber
      WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND ISNULL(i.FARegID, 0) <= 0) x
WHERE x.rn = 1;

SELECT s.ISID, s.PartNumber, s.SerialNumber, s.Status, s.Objectnumber, s.Dispatched,
       d.InvoiceNumber AS SoldOn, d.ClosedDate AS SoldDate
INTO #SER
FROM #S s
JOIN #Sold d ON d.PartNumber = s.PartNumber AND d.SerialNumber = s.SerialNumber
WHERE NOT (s.Status = 'DISPATCHED' AND s.Dispatched = 1 AND s.Objectnumber = d.InvoiceNumber)
  -- Back in stock since: credited, received again, or on a new open invoice
  AND NOT EXISTS (SELECT 1 FROM dbo.CreditNoteSerials c JOIN dbo.CreditNoteHeader ch ON ch.CreditNoteNumber = c.CreditNoteNumber
                  WHERE c.PartNumber = s.PartNumber AND c.SerialNumber = s.SerialNumber AND ch.CreditNoteDate > d.ClosedDate)
  AND ISNULL(s.ObjectReceived, '19000101') <= d.ClosedDate
  AND s.Status <> 'OPENINVOICE';
UPDATE n SET Objecttype = 'DISPATCHED', Objectnumber = r.SoldOn, Dispatched = 1, DispDate = r.SoldDate
FROM dbo.InventorySerialNumber n
JOIN #SER r ON r.ISID = n.ISID;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "INV02", new FixDef
                {
                    KeyColumn = "InvoiceNumber",
                    Description = "For the selected invoices whose verdict is 'Sale stands': clears the cancelled flag, so the sale counts again in reports. Nothing is posted; CancelledBy is kept as a trace. Rows to check by hand are left alone even when selected.",
                    Sql = DebtorChecks.ClosedCancelledSql + @"
UPDATE h SET Cancelled = 0
FROM dbo.InvoiceHeader h
JOIN #CC c ON c.InvoiceNumber = h.InvoiceNumber
JOIN #Keys k ON k.[Key] = h.InvoiceNumber
WHERE c.Verdict LIKE 'Sale stands%' AND h.TransactionClosed = 1 AND h.Cancelled = 1;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "DEB06", new FixDef
                {
                    KeyColumn = "ReceiptNumber",
                    Description = "For the selected receipts: adds a Payment row so the receipt's journal rows add up to minus what it received. A missing posting is added at the receipt's date; a correction is dated today.",
                    Sql =
@"
SELECT p.[Receipt Number] AS Ref, MIN(LTRIM(RTRIM(p.CustomerNumber))) AS Client, MIN(p.PaymentDate) AS DocDate,
       MIN(p.InvoiceNumber) AS RefInv, SUM(p.AmountDue) AS Received
INTO #P
FROM dbo.Payment p JOIN #Keys k ON k.[Key] = p.[Receipt Number]
WHERE p.[Payment Type] IN ('Cash', 'Acc Payment', 'Deposit', 'GiftCard Sale')
GROUP BY p.[Receipt Number];
SELECT j.Reference, SUM(j.Amount) AS Net INTO #N
FROM dbo.Journal j JOIN #P p ON p.Ref = j.Reference
WHERE j.JournalDesc <> 'Invoice'
GROUP BY j.Reference;
INSERT INTO dbo.Journal (Client, JournalDate, JournalDesc, Reference, Amount, RefInv, Reason, IntAmount, Balance, Posted, ByUser, CreatedByUser)
SELECT p.Client, CASE WHEN n.Reference IS NULL THEN p.DocDate ELSE GETDATE() END, 'Payment', p.Ref, -p.Received - ISNULL(n.Net, 0),
       p.RefInv, CASE WHEN n.Reference IS NULL THEN 'System Integrity: missing posting' ELSE 'System Integrity: correction' END,
       0, 0, 0, @User, 0
FROM #P p LEFT JOIN #N n ON n.Reference = p.Ref
WHERE ABS(-p.Received - ISNULL(n.Net, 0)) > 0.005;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "DEB11", new FixDef
                {
                    KeyColumn = "ReceiptNumber",
                    Description = "For the selected reversed receipts: adds the missing Payment Reversal row (reference PR- and the receipt number) at the time of the reversal, for the amount reversed.",
                    Sql =
@"
INSERT INTO dbo.Journal (Client, JournalDate, JournalDesc, Reference, Amount, RefInv, Reason, IntAmount, Balance, Posted, ByUser, CreatedByUser)
SELECT LTRIM(RTRIM(p.CustomerNumber)), p.PaymentDate, 'Payment Reversal', 'PR-' + LTRIM(RTRIM(p.[Receipt Number])), -p.AmountDue,
       p.[Receipt Number], 'System Integrity: missing reversal posting', 0, 0, 0, @User, 0
FROM dbo.Payment p JOIN #Keys k ON k.[Key] = p.[Receipt Number]
WHERE p.[Payment Type] = 'Payment Reversal' AND ABS(p.AmountDue) > 0.005
  AND NOT EXISTS (SELECT 1 FROM dbo.Journal j
                  WHERE j.JournalDesc = 'Payment Reversal' AND LTRIM(RTRIM(j.Client)) = LTRIM(RTRIM(p.CustomerNumber))
                    AND ABS(ABS(j.Amount) - ABS(p.AmountDue)) <= 0.05 AND ABS(DATEDIFF(second, j.JournalDate, p.PaymentDate)) <= 60);
SELECT @@ROWCOUNT;"
                }
            },
            {
                "PAY03", new FixDef
                {
                    KeyColumn = "ID",
                    Description = "For the selected supplier invoices: adds the missing Invoice row to the supplier journal (minus the invoice total, at the invoice date), as saving a GRV does.",
                    Sql =
@"
INSERT INTO dbo.SupplierJournal (Supplier, JournalDate, JournalDesc, Reference, Amount, RefInv, InvDate, PaidInFull, Reason, JournalType, AccBalance, Posted, ByUser, CreatedByUser)
SELECT ap.SupplierNumber, ISNULL(ap.GRVDate, ap.SupInvDate), 'Invoice', ap.GRVNumber, -ap.SupInvTotal, ap.SupInvNo, ap.SupInvDate, 0,
       'Supplier Invoice', 'Supplier Invoice', 0, 0, @User, 0
FROM dbo.AccountsPayable ap
WHERE ap.ID IN (SELECT CAST([Key] AS int) FROM #Keys)
  AND NOT EXISTS (SELECT 1 FROM dbo.SupplierJournal j WHERE j.Reference = ap.GRVNumber);
SELECT @@ROWCOUNT;"
                }
            },
            {
                "GRV01", new FixDef
                {
                    KeyColumn = "ID",
                    Description = "For the selected supplier invoices of GRVs that no longer exist: deletes them when nothing was invoiced or paid (all amounts 0). Ones with amounts are left: they change the supplier's balance, so reverse them with a supplier journal entry.",
                    Sql =
@"
DELETE ap FROM dbo.AccountsPayable ap
WHERE ap.ID IN (SELECT CAST([Key] AS int) FROM #Keys)
  AND ABS(ISNULL(ap.SupInvTotal, 0)) < 0.005 AND ABS(ISNULL(ap.AmountPaid, 0)) < 0.005 AND ABS(ISNULL(ap.Balance, 0)) < 0.005
  AND NOT EXISTS (SELECT 1 FROM dbo.GRVHeader h WHERE h.GRVNumber = ap.GRVNumber);
SELECT @@ROWCOUNT;"
                }
            },
            {
                "STK02", new FixDef
                {
                    Description = "Where an item has several rows for exactly the same warehouse: keeps the first (lowest ID), deletes the others without adding their quantities to anything, then recalculates those items' own and consignment totals from the warehouse rows left." + NegativeNote,
                    Sql = WithNegativeToZero(
@"
SELECT ID, PartNumber INTO #Dup
FROM (SELECT ID, PartNumber,
             ROW_NUMBER() OVER (PARTITION BY PartNumber, WareHouse COLLATE Latin1_General_BIN2, DATALENGTH(WareHouse) ORDER BY ID) AS rn
      FROM dbo.InventoryWarehouse) x
WHERE rn > 1;
DELETE w OUTPUT deleted.PartNumber INTO #TI (PartNumber) FROM dbo.InventoryWarehouse w JOIN #Dup d ON d.ID = w.ID;
DECLARE @Changed int = @@ROWCOUNT;
UPDATE i SET OnHandQty = ISNULL(w.Own, 0), ConsOHQty = ISNULL(w.Cons, 0)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOHQty, 0)) AS Cons FROM dbo.InventoryWarehouse GROUP BY PartNumber) w
       ON w.PartNumber = i.PartNumber
WHERE i.PartNumber IN (SELECT PartNumber FROM #Dup);
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;")
                }
            },
            {
                "ALI06", new FixDef
                {
                    Description = "Where an alias has several rows for exactly the same warehouse: keeps the first (lowest ID), deletes the others without adding their quantities to anything, then recalculates those aliases' own and consignment totals from the warehouse rows left." + NegativeNote,
                    Sql = WithNegativeToZero(
@"
SELECT ID, Alias INTO #Dup
FROM (SELECT ID, Alias,
             ROW_NUMBER() OVER (PARTITION BY Alias, WareHouse COLLATE Latin1_General_BIN2, DATALENGTH(WareHouse) ORDER BY ID) AS rn
      FROM dbo.InventoryAliasWarehouse) x
WHERE rn > 1;
DELETE w OUTPUT deleted.Alias INTO #TA (Alias) FROM dbo.InventoryAliasWarehouse w JOIN #Dup d ON d.ID = w.ID;
DECLARE @Changed int = @@ROWCOUNT;
UPDATE a SET OnHandQty = ISNULL(w.Own, 0), ConsOnHandQty = ISNULL(w.Cons, 0)
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOnHandQty, 0)) AS Cons FROM dbo.InventoryAliasWarehouse GROUP BY Alias) w
       ON w.Alias = a.Alias
WHERE a.Alias IN (SELECT Alias FROM #Dup);
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;")
                }
            },
            {
                "STK06", new FixDef
                {
                    Description = "First asks, for each warehouse that doesn't exist (and for items in no warehouse), which warehouse to move them to. Their rows (and their aliases' rows) move there: renamed to it, or, where the item already has a row there, its own, consignment and on-order quantities are added to that row and the other is deleted. Items in no warehouse get a row there holding their stock. Ones left blank stay as they are. Then, where an item or an alias has the same warehouse spelt more than one way (spaces or case): adds the other rows' quantities to the first row (lowest ID) and deletes the others. The items' totals stay the same.",
                    ChoicePrompt = "These warehouses don't exist. Choose the warehouse to move each one's items and stock to (leave it blank to keep them as they are):",
                    ChoiceHeading = "Move to",
                    ChoiceSql =
@"
SELECT UPPER(LTRIM(RTRIM(WarehouseShortName))) AS W INTO #Wh FROM dbo.WareHouse;
SELECT x.Value,
       CASE WHEN x.Value IS NULL THEN '(items in no warehouse)' WHEN x.Value = '' THEN '(blank)' ELSE x.Value END AS Warehouse,
       SUM(x.Item) AS Items, SUM(1 - x.Item) AS Aliases, SUM(x.Qty) AS [Own stock]
FROM (SELECT CAST(NULL AS nvarchar(200)) AS Value, 1 AS Item, ISNULL(i.OnHandQty, 0) AS Qty FROM dbo.Inventory i
      WHERE NOT EXISTS (SELECT 1 FROM dbo.InventoryWarehouse w WHERE w.PartNumber = i.PartNumber)
      UNION ALL
      SELECT UPPER(LTRIM(RTRIM(ISNULL(w.WareHouse, '')))), 1, ISNULL(w.OnHandQty, 0) FROM dbo.InventoryWarehouse w
      WHERE NOT EXISTS (SELECT 1 FROM #Wh h WHERE h.W = UPPER(LTRIM(RTRIM(ISNULL(w.WareHouse, '')))))
      UNION ALL
      SELECT UPPER(LTRIM(RTRIM(w.WareHouse))), 0, 0 FROM dbo.InventoryAliasWarehouse w JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
      WHERE NOT EXISTS (SELECT 1 FROM #Wh h WHERE h.W = UPPER(LTRIM(RTRIM(w.WareHouse))))) x
GROUP BY x.Value
ORDER BY CASE WHEN x.Value IS NULL THEN 0 ELSE 1 END, x.Value;",
                    OptionsSql =
@"
SELECT DISTINCT LTRIM(RTRIM(WarehouseShortName)) AS Warehouse FROM dbo.WareHouse
WHERE LTRIM(RTRIM(ISNULL(WarehouseShortName, ''))) NOT IN ('', '*')
ORDER BY 1;",
                    Sql =
@"
-- Warehouses that don't exist: each moved to the warehouse chosen for it (Fix Selected asks; NULL = items in no warehouse).
-- A choice never moves rows out of a warehouse that exists.
SELECT c.FromValue, h.ToName INTO #Mv
FROM #Choices c
CROSS APPLY (SELECT TOP 1 LTRIM(RTRIM(x.WarehouseShortName)) AS ToName FROM dbo.WareHouse x
             WHERE UPPER(LTRIM(RTRIM(x.WarehouseShortName))) = UPPER(LTRIM(RTRIM(c.ToValue)))) h
WHERE c.FromValue IS NULL
   OR NOT EXISTS (SELECT 1 FROM dbo.WareHouse x WHERE UPPER(LTRIM(RTRIM(x.WarehouseShortName))) = c.FromValue);
DECLARE @Changed int = 0;

-- Item rows: added to the item's row in the chosen warehouse, or renamed to it when the item has none there
SELECT w.ID, m.ToName,
       (SELECT MIN(x.ID) FROM dbo.InventoryWarehouse x
        WHERE x.PartNumber = w.PartNumber AND UPPER(LTRIM(RTRIM(x.WareHouse))) = UPPER(m.ToName)) AS KeepID
INTO #MvI
FROM dbo.InventoryWarehouse w JOIN #Mv m ON m.FromValue = UPPER(LTRIM(RTRIM(ISNULL(w.WareHouse, ''))));
UPDATE k SET OnHandQty = ISNULL(k.OnHandQty, 0) + s.Own, ConsOHQty = ISNULL(k.ConsOHQty, 0) + s.Cons,
             OnOrderQty = ISNULL(k.OnOrderQty, 0) + s.OO
FROM dbo.InventoryWarehouse k
JOIN (SELECT v.KeepID, SUM(ISNULL(w.OnHandQty, 0)) AS Own, SUM(ISNULL(w.ConsOHQty, 0)) AS Cons, SUM(ISNULL(w.OnOrderQty, 0)) AS OO
      FROM #MvI v JOIN dbo.InventoryWarehouse w ON w.ID = v.ID WHERE v.KeepID IS NOT NULL GROUP BY v.KeepID) s ON s.KeepID = k.ID;
DELETE w OUTPUT deleted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse w JOIN #MvI v ON v.ID = w.ID WHERE v.KeepID IS NOT NULL;
SET @Changed = @Changed + @@ROWCOUNT;
UPDATE w SET WareHouse = v.ToName
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse w JOIN #MvI v ON v.ID = w.ID WHERE v.KeepID IS NULL;
SET @Changed = @Changed + @@ROWCOUNT;

-- Items in no warehouse: a row in the chosen warehouse holding the item's own and consignment stock
INSERT INTO dbo.InventoryWarehouse (PartNumber, WareHouse, OnHandQty, OnOrderQty, LastReceivedCost, Location, Active, ConsOHQty)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
SELECT i.PartNumber, m.ToName, ISNULL(i.OnHandQty, 0), 0, 0, '', 1, ISNULL(i.ConsOHQty, 0)
FROM dbo.Inventory i CROSS JOIN (SELECT TOP 1 ToName FROM #Mv WHERE FromValue IS NULL) m
WHERE NOT EXISTS (SELECT 1 FROM dbo.InventoryWarehouse w WHERE w.PartNumber = i.PartNumber);
SET @Changed = @Changed + @@ROWCOUNT;

-- Alias rows, the same way
SELECT w.ID, m.ToName,
       (SELECT MIN(x.ID) FROM dbo.InventoryAliasWarehouse x
        WHERE x.Alias = w.Alias AND UPPER(LTRIM(RTRIM(x.WareHouse))) = UPPER(m.ToName)) AS KeepID
INTO #MvA
FROM dbo.InventoryAliasWarehouse w JOIN #Mv m ON m.FromValue = UPPER(LTRIM(RTRIM(w.WareHouse)));
UPDATE k SET OnHandQty = k.OnHandQty + s.Own, ConsOnHandQty = k.ConsOnHandQty + s.Cons
FROM dbo.InventoryAliasWarehouse k
JOIN (SELECT v.KeepID, SUM(w.OnHandQty) AS Own, SUM(w.ConsOnHandQty) AS Cons
      FROM #MvA v JOIN dbo.InventoryAliasWarehouse w ON w.ID = v.ID WHERE v.KeepID IS NOT NULL GROUP BY v.KeepID) s ON s.KeepID = k.ID;
DELETE w OUTPUT deleted.Alias INTO #TA (Alias)
FROM dbo.InventoryAliasWarehouse w JOIN #MvA v ON v.ID = w.ID WHERE v.KeepID IS NOT NULL;
SET @Changed = @Changed + @@ROWCOUNT;
UPDATE w SET WareHouse = v.ToName
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAliasWarehouse w JOIN #MvA v ON v.ID = w.ID WHERE v.KeepID IS NULL;
SET @Changed = @Changed + @@ROWCOUNT;

-- Then the same warehouse spelt more than one way
SELECT w.ID, k.KeepID INTO #MI
FROM dbo.InventoryWarehouse w
CROSS APPLY (SELECT MIN(x.ID) AS KeepID FROM dbo.InventoryWarehouse x
             WHERE x.PartNumber = w.PartNumber AND UPPER(LTRIM(RTRIM(x.WareHouse))) = UPPER(LTRIM(RTRIM(w.WareHouse)))) k
WHERE w.ID <> k.KeepID;
UPDATE k SET OnHandQty = ISNULL(k.OnHandQty, 0) + s.Own, ConsOHQty = ISNULL(k.ConsOHQty, 0) + s.Cons,
             OnOrderQty = ISNULL(k.OnOrderQty, 0) + s.OO
FROM dbo.InventoryWarehouse k
JOIN (SELECT m.KeepID, SUM(ISNULL(w.OnHandQty, 0)) AS Own, SUM(ISNULL(w.ConsOHQty, 0)) AS Cons, SUM(ISNULL(w.OnOrderQty, 0)) AS OO
      FROM #MI m JOIN dbo.InventoryWarehouse w ON w.ID = m.ID GROUP BY m.KeepID) s ON s.KeepID = k.ID;
DELETE w OUTPUT deleted.PartNumber INTO #TI (PartNumber) FROM dbo.InventoryWarehouse w JOIN #MI m ON m.ID = w.ID;
SET @Changed = @Changed + @@ROWCOUNT;

SELECT w.ID, k.KeepID INTO #MA
FROM dbo.InventoryAliasWarehouse w
CROSS APPLY (SELECT MIN(x.ID) AS KeepID FROM dbo.InventoryAliasWarehouse x
             WHERE x.Alias = w.Alias AND UPPER(LTRIM(RTRIM(x.WareHouse))) = UPPER(LTRIM(RTRIM(w.WareHouse)))) k
WHERE w.ID <> k.KeepID;
UPDATE k SET OnHandQty = k.OnHandQty + s.Own, ConsOnHandQty = k.ConsOnHandQty + s.Cons
FROM dbo.InventoryAliasWarehouse k
JOIN (SELECT m.KeepID, SUM(ISNULL(w.OnHandQty, 0)) AS Own, SUM(ISNULL(w.ConsOnHandQty, 0)) AS Cons
      FROM #MA m JOIN dbo.InventoryAliasWarehouse w ON w.ID = m.ID GROUP BY m.KeepID) s ON s.KeepID = k.ID;
DELETE w OUTPUT deleted.Alias INTO #TA (Alias) FROM dbo.InventoryAliasWarehouse w JOIN #MA m ON m.ID = w.ID;
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;"
                }
            },
            {
                "CON01", new FixDef
                {
                    Description = "Where a till invoice's consignment register rows of an item were saved without an alias (before July 2024) and the invoice has one consignment line group of that item, with an alias and the same quantity: copies the alias to the register rows. Quantities and values are not changed. Other differences are left: compare the invoice with the consignment register.",
                    Sql =
@"
WITH L AS (SELECT il.InvoiceNumber, il.PartNumber, LTRIM(RTRIM(il.AliasItemcode)) AS Alias, SUM(ISNULL(il.ConsQty, 0)) AS Qty
           FROM dbo.InvoiceLine il JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = il.InvoiceNumber
           WHERE il.IsConsignment = 1 AND il.Quantity > 0 AND ISNULL(h.IsConsignment, 0) = 0
           GROUP BY il.InvoiceNumber, il.PartNumber, LTRIM(RTRIM(il.AliasItemcode))),
One AS (SELECT x.* FROM L x
        WHERE x.Alias NOT IN ('', 'NA') AND x.Qty > 0
          AND NOT EXISTS (SELECT 1 FROM L y WHERE y.InvoiceNumber = x.InvoiceNumber AND y.PartNumber = x.PartNumber AND y.Alias <> x.Alias)),
Reg AS (SELECT c.DocumentNo, c.PartNumber, SUM(c.TransQty) AS Qty FROM dbo.Consignments c
        WHERE c.DocType = 'INVOICE'
        GROUP BY c.DocumentNo, c.PartNumber
        HAVING MAX(CASE WHEN LTRIM(RTRIM(ISNULL(c.AliasItemcode, ''))) IN ('', 'NA') THEN 0 ELSE 1 END) = 0)
UPDATE c SET AliasItemcode = o.Alias
FROM dbo.Consignments c
JOIN One o ON o.InvoiceNumber = c.DocumentNo AND o.PartNumber = c.PartNumber
JOIN Reg r ON r.DocumentNo = c.DocumentNo AND r.PartNumber = c.PartNumber AND ABS(r.Qty - o.Qty) < 0.0001
WHERE c.DocType = 'INVOICE' AND LTRIM(RTRIM(ISNULL(c.AliasItemcode, ''))) IN ('', 'NA');
SELECT @@ROWCOUNT;"
                }
            },
            {
                "DEB10", new FixDef
                {
                    Description = "Deletes the journal rows of customer numbers that aren't customers, but only for those whose rows add up to 0, so no balance changes. Ones with a balance are left: move them to the right customer or write them off.",
                    Sql =
@"
SELECT j.Client INTO #Gone
FROM dbo.Journal j
WHERE NOT EXISTS (SELECT 1 FROM dbo.Customer c WHERE c.CustomerNumber = j.Client)
GROUP BY j.Client
HAVING ABS(SUM(ISNULL(j.Amount, 0))) < 0.005;
DELETE j FROM dbo.Journal j
WHERE j.Client IN (SELECT Client FROM #Gone)
  AND NOT EXISTS (SELECT 1 FROM dbo.Customer c WHERE c.CustomerNumber = j.Client);
SELECT @@ROWCOUNT;"
                }
            },
            {
                "DEB12", new FixDef
                {
                    KeyColumn = "CustomerNumber",
                    Description = "Sets a blank ID number to 0 (no ID) and a blank branch code to NA on the customers selected.",
                    Sql =
@"
UPDATE c SET IdCoNo = CASE WHEN LTRIM(RTRIM(ISNULL(c.IdCoNo, ''))) = '' THEN '0' ELSE c.IdCoNo END,
             BranchCode = CASE WHEN LTRIM(RTRIM(ISNULL(c.BranchCode, ''))) = '' THEN 'NA' ELSE c.BranchCode END
FROM dbo.Customer c
WHERE LTRIM(RTRIM(c.CustomerNumber)) IN (SELECT LTRIM(RTRIM([Key])) FROM #Keys)
  AND (LTRIM(RTRIM(ISNULL(c.IdCoNo, ''))) = '' OR LTRIM(RTRIM(ISNULL(c.BranchCode, ''))) = '');
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ALI01", new FixDef
                {
                    Description = ItemFromAliasesDescription + NegativeNote,
                    Sql = WithNegativeToZero(ItemFromAliases)
                }
            },
            {
                "ALI02", new FixDef
                {
                    Description = ItemFromAliasesDescription + NegativeNote,
                    Sql = WithNegativeToZero(ItemFromAliases)
                }
            },
            {
                "STK04", new FixDef
                {
                    Description = "Sets stock below 0 to 0: each item warehouse row (recorded as a stock adjustment, INTEGRITY) and alias warehouse row, then those items' and aliases' totals (and any total below 0) from their warehouse rows.",
                    Sql = WithNegativeToZero("SELECT 0;")
                }
            },
            {
                "STK05", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "Marks the selected items non-stock (services), so their sales no longer move stock, and sets their own stock to 0 in every warehouse (recorded as a stock adjustment, INTEGRITY). Consignment stock is left as it is.",
                    Sql = MarkNonStockSql
                }
            },
            {
                "STK08", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "Marks the selected loyalty redemption items (MBRED, ABRED) non-stock and sets their own stock to 0 in every warehouse (recorded as a stock adjustment, INTEGRITY).",
                    Sql = MarkNonStockSql
                }
            },
            {
                "CST01", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "For the selected items without a cost: sets the last received cost to the latest cost the item was received at on a GRV. Items never received at a cost are left: enter their cost on the item.",
                    Sql =
@"
UPDATE i SET LastReceivedCost = g.Price
FROM dbo.Inventory i
JOIN (SELECT DISTINCT LTRIM(RTRIM([Key])) AS PartNumber FROM #Keys) k ON k.PartNumber = i.PartNumber
CROSS APPLY (SELECT TOP 1 l.Price FROM dbo.GRVLine l WHERE l.PartNumber = i.PartNumber AND ISNULL(l.Price, 0) > 0 AND ISNULL(l.Qty, 0) > 0 ORDER BY l.GLineID DESC) g
WHERE ISNULL(i.LastReceivedCost, 0) <= 0;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ITM01", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "For the selected items without a group: sets the group most items of the same type have (more than half of them), the SuggestedGroup column. Items without a type, or whose type has no clear group, are left, as are missing types and brands: enter those on the item.",
                    Sql =
@"
UPDATE i SET InventoryGroup = tg.InventoryGroup, LastActionDate = GETDATE()
FROM dbo.Inventory i
JOIN (SELECT DISTINCT LTRIM(RTRIM([Key])) AS PartNumber FROM #Keys) k ON k.PartNumber = i.PartNumber
JOIN (SELECT InventoryType, InventoryGroup, COUNT(*) AS N,
             SUM(COUNT(*)) OVER (PARTITION BY InventoryType) AS Total,
             ROW_NUMBER() OVER (PARTITION BY InventoryType ORDER BY COUNT(*) DESC) AS Rn
      FROM dbo.Inventory
      WHERE ISNULL(Deleted, 0) = 0 AND NOT " + CodeChecks.Blank("InventoryGroup") + " AND NOT " + CodeChecks.Blank("InventoryType") + @"
      GROUP BY InventoryType, InventoryGroup) tg ON tg.InventoryType = i.InventoryType AND tg.Rn = 1 AND tg.N * 2 > tg.Total
WHERE " + CodeChecks.Blank("i.InventoryGroup") + @";
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ITM02", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "For the selected items: makes the supplier the item was last received from (LastGRVSupplier) the item's supplier and its preferred supplier on the Suppliers tab. Items never received are left: enter their supplier on the item.",
                    Sql =
@"
SELECT i.PartNumber, g.SupplierNumber
INTO #Set
FROM dbo.Inventory i
JOIN (SELECT DISTINCT LTRIM(RTRIM([Key])) AS PartNumber FROM #Keys) k ON k.PartNumber = i.PartNumber
CROSS APPLY (SELECT TOP 1 s.SupplierNumber
             FROM dbo.GRVLine l JOIN dbo.GRVHeader h ON h.GRVNumber = l.GRVNumber
             JOIN dbo.Supplier s ON s.SupplierNumber = h.SupplierNumber
             WHERE l.PartNumber = i.PartNumber
             ORDER BY l.GLineID DESC) g
WHERE " + CodeChecks.Blank("i.Supplier") + @" OR LTRIM(RTRIM(i.Supplier)) = '0'
   OR NOT EXISTS (SELECT 1 FROM dbo.Supplier s WHERE s.SupplierNumber = i.Supplier);

UPDATE i SET Supplier = x.SupplierNumber, LastActionDate = GETDATE()
FROM dbo.Inventory i JOIN #Set x ON x.PartNumber = i.PartNumber;
DECLARE @Set int = @@ROWCOUNT;

IF OBJECT_ID('dbo.InventorySupplier') IS NOT NULL
BEGIN
    INSERT INTO dbo.InventorySupplier (PartNumber, SupplierNumber, IsPreferred)
    SELECT x.PartNumber, x.SupplierNumber, 1 FROM #Set x
    WHERE NOT EXISTS (SELECT 1 FROM dbo.InventorySupplier r WHERE r.PartNumber = x.PartNumber AND r.SupplierNumber = x.SupplierNumber);
    UPDATE r SET IsPreferred = CASE WHEN r.SupplierNumber = x.SupplierNumber THEN 1 ELSE 0 END,
                 Active = CASE WHEN r.SupplierNumber = x.SupplierNumber THEN 1 ELSE r.Active END
    FROM dbo.InventorySupplier r JOIN #Set x ON x.PartNumber = r.PartNumber;
END

DROP TABLE #Set;
SELECT @Set;"
                }
            },
            {
                "ITM03", new FixDef
                {
                    KeyColumn = "PartNumber",
                    Description = "Sets the selected items' last selling date to the date their last closed, not cancelled sale closed, or to 1 Jan 2000 (never sold) when they have none.",
                    Sql =
@"
UPDATE i SET LastSellingDate = ISNULL(s.LastSale, '2000-01-01')
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
JOIN (SELECT DISTINCT LTRIM(RTRIM([Key])) AS PartNumber FROM #Keys) k ON k.PartNumber = i.PartNumber
LEFT JOIN (SELECT l.PartNumber, MAX(ISNULL(h.ClosedDate, h.InvoiceDate)) AS LastSale
           FROM dbo.InvoiceLine l JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber
           WHERE l.PartNumber IN (SELECT LTRIM(RTRIM([Key])) FROM #Keys)
             AND h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND l.Quantity > 0
           GROUP BY l.PartNumber) s ON s.PartNumber = i.PartNumber
WHERE i.LastSellingDate IS NULL OR i.LastSellingDate <> ISNULL(s.LastSale, '2000-01-01');
SELECT @@ROWCOUNT;"
                }
            },
            {
                "COD01", new FixDef
                {
                    KeyColumn = "Change",
                    Description = "Changes the items of each selected spelling to KeepAs, the spelling most items use.",
                    Sql =
@"DECLARE @Merged int = 0;
" + CodeChecks.MergeSpellingsSql("Group", "InventoryGroup") + CodeChecks.MergeSpellingsSql("Type", "InventoryType") + CodeChecks.MergeSpellingsSql("Brand", "InventoryCategory") + @"SELECT @Merged;"
                }
            },
            {
                "STK03", new FixDef
                {
                    Description = "Adds a warehouse row (0 stock) for each item sold or received in the period in a warehouse it had no row for, with rows for its aliases. The movements that were lost there are not replayed: count the item in that warehouse afterwards.",
                    Sql =
@"
SELECT DISTINCT x.PartNumber, x.WareHouse INTO #Missing
FROM (SELECT l.PartNumber, LTRIM(RTRIM(l.Warehouse)) AS WareHouse
      FROM dbo.InvoiceHeader h JOIN dbo.InvoiceLine l ON l.InvoiceNumber = h.InvoiceNumber
      WHERE h.TransactionClosed = 1 AND h.ClosedDate >= @From AND h.ClosedDate < @To
      UNION
      SELECT l.PartNumber, LTRIM(RTRIM(l.Warehouse))
      FROM dbo.GRVHeader h JOIN dbo.GRVLine l ON l.GRVNumber = h.GRVNumber
      WHERE h.DeliveryDate >= @From AND h.DeliveryDate < @To AND l.Qty > 0) x
JOIN dbo.Inventory i ON i.PartNumber = x.PartNumber AND ISNULL(i.NonStockItem, 0) = 0
WHERE x.WareHouse <> ''
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryWarehouse w WHERE w.PartNumber = x.PartNumber AND LTRIM(RTRIM(w.WareHouse)) = x.WareHouse);

INSERT INTO dbo.InventoryWarehouse (PartNumber, WareHouse, OnHandQty, OnOrderQty, LastReceivedCost, Location, Active, ConsOHQty)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
SELECT PartNumber, WareHouse, 0, 0, 0, '', 1, 0 FROM #Missing;
DECLARE @Changed int = @@ROWCOUNT;

IF OBJECT_ID('dbo.InventoryAliasWarehouse') IS NOT NULL
BEGIN
    INSERT INTO dbo.InventoryAliasWarehouse (Alias, OnHandQty, ConsOnHandQty, WareHouse)
    OUTPUT inserted.Alias INTO #TA (Alias)
    SELECT DISTINCT a.Alias, 0, 0, m.WareHouse
    FROM #Missing m JOIN dbo.InventoryAlias a ON a.Itemcode = m.PartNumber
    WHERE LEN(a.Alias) <= 50
      AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAliasWarehouse w WHERE w.Alias = a.Alias AND LTRIM(RTRIM(w.WareHouse)) = m.WareHouse);
    SET @Changed = @Changed + @@ROWCOUNT;
END
SELECT @Changed;"
                }
            },
            {
                "CRN01", new FixDef
                {
                    Description = "For each listed invoice item: adds up what its credit notes and invoiced credit exchanges actually credited and, when that is no more than was sold, spreads it over the item's invoice lines in order (each up to what it sold). Items where the credit documents themselves credit more than was sold, or that have no credit documents, are left for you to look at.",
                    Sql =
@"
SELECT l.InvoiceNumber, l.PartNumber, " + AliasKeySql + @" AS A, SUM(l.Quantity) AS Sold INTO #F
FROM dbo.InvoiceLine l WHERE l.Quantity > 0
GROUP BY l.InvoiceNumber, l.PartNumber, " + AliasKeySql + @"
HAVING SUM(ISNULL(l.CreditQty, 0)) > SUM(l.Quantity) + 0.0001;

SELECT x.InvoiceNumber, x.PartNumber, x.A, SUM(x.Q) AS Credited INTO #Cr
FROM (SELECT h.InvoiceNumber, cl.PartNumber, " + AliasKeyClSql + @" AS A, cl.Quantity AS Q
      FROM dbo.CreditNoteLine cl JOIN dbo.CreditNoteHeader h ON h.CreditNoteNumber = cl.CreditNoteNumber
      WHERE h.InvoiceNumber IN (SELECT InvoiceNumber FROM #F)
      UNION ALL
      SELECT h.InvoiceNumber, cl.PartNumber, " + AliasKeyClSql + @", cl.Quantity
      FROM dbo.CreditExchangeCreditLine cl JOIN dbo.CreditExchangeHeader h ON h.CreditExchangeNumber = cl.CreditExchangeNumber
      WHERE h.Invoiced = 1 AND h.InvoiceNumber IN (SELECT InvoiceNumber FROM #F)) x
GROUP BY x.InvoiceNumber, x.PartNumber, x.A;

-- The lines of the items that can be put right, with what the lines before each one sold
SELECT l.ILineID, l.Quantity, c.Credited,
       ISNULL(SUM(l.Quantity) OVER (PARTITION BY l.InvoiceNumber, l.PartNumber, f.A ORDER BY l.ILineID
                                    ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0) AS Before
INTO #L
FROM #F f
JOIN #Cr c ON c.InvoiceNumber = f.InvoiceNumber AND c.PartNumber = f.PartNumber AND c.A = f.A
JOIN dbo.InvoiceLine l ON l.InvoiceNumber = f.InvoiceNumber AND l.PartNumber = f.PartNumber AND l.Quantity > 0
     AND " + AliasKeySql + @" = f.A
WHERE c.Credited > 0.0001 AND c.Credited <= f.Sold + 0.0001;

UPDATE l SET CreditQty = CASE WHEN x.Credited - x.Before <= 0 THEN 0
                              WHEN x.Credited - x.Before >= x.Quantity THEN x.Quantity
                              ELSE x.Credited - x.Before END
FROM dbo.InvoiceLine l JOIN #L x ON x.ILineID = l.ILineID;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "VAR01", new FixDef
                {
                    Description = "Makes each listed item's variable cost layers hold its own stock on hand: negative layers are removed; when the layers hold too much, the oldest are used up first (the newest costs stay); when they hold too little, a layer for the difference is added at the item's last received cost, dated now.",
                    Sql =
@"
DECLARE @Changed int = 0;
SELECT DISTINCT PartNumber INTO #Had FROM dbo.InventoryVarCost;
DELETE dbo.InventoryVarCost OUTPUT deleted.PartNumber INTO #TI (PartNumber) WHERE Quantity < 0 OR Quantity IS NULL;
SET @Changed = @@ROWCOUNT;

SELECT v.ID, v.PartNumber, v.Quantity, CASE WHEN ISNULL(i.OnHandQty, 0) > 0 THEN i.OnHandQty ELSE 0 END AS Stock,
       ISNULL(SUM(v.Quantity) OVER (PARTITION BY v.PartNumber ORDER BY v.DateReceived DESC, v.ID DESC
                                    ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0) AS Newer
INTO #V
FROM dbo.InventoryVarCost v JOIN dbo.Inventory i ON i.PartNumber = v.PartNumber
WHERE v.Quantity > 0;

-- Too much in the layers: keep the newest up to the stock, use up the oldest
UPDATE v SET Quantity = CASE WHEN x.Stock - x.Newer <= 0 THEN 0 ELSE x.Stock - x.Newer END
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryVarCost v JOIN #V x ON x.ID = v.ID
WHERE x.Newer + x.Quantity > x.Stock + 0.0001;
SET @Changed = @Changed + @@ROWCOUNT;
DELETE dbo.InventoryVarCost WHERE Quantity = 0;

-- Too little: a layer for the difference at the last received cost
INSERT INTO dbo.InventoryVarCost (PartNumber, ActualCost, Quantity, DateReceived)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
SELECT i.PartNumber, ISNULL(i.LastReceivedCost, 0), i.OnHandQty - ISNULL(t.Q, 0), GETDATE()
FROM dbo.Inventory i JOIN #Had h ON h.PartNumber = i.PartNumber
LEFT JOIN (SELECT PartNumber, SUM(Quantity) AS Q FROM dbo.InventoryVarCost GROUP BY PartNumber) t ON t.PartNumber = i.PartNumber
WHERE ISNULL(i.OnHandQty, 0) - ISNULL(t.Q, 0) > 0.0001;
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;"
                }
            },
            {
                "STK01", new FixDef
                {
                    Description = "Sets each listed item's own and consignment stock to the total of its warehouses. Stock moves per warehouse, so the warehouses are taken as right." + NegativeNote,
                    Sql = WithNegativeToZero(
@"
UPDATE i SET OnHandQty = ISNULL(w.Own, 0), ConsOHQty = ISNULL(w.Cons, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOHQty, 0)) AS Cons
           FROM dbo.InventoryWarehouse GROUP BY PartNumber) w ON w.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0
  AND (ABS(ISNULL(i.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(i.ConsOHQty, 0) - ISNULL(w.Cons, 0)) > 0.0001);
SELECT @@ROWCOUNT;")
                }
            },
            {
                "ALI03", new FixDef
                {
                    Description = "Sets each listed alias's own and consignment stock to the total of its warehouse rows. Alias stock moves per warehouse, so the warehouse rows are taken as right. Run ALI04 first so no warehouse row is missing." + NegativeNote,
                    Sql = WithNegativeToZero(
@"
UPDATE a SET OnHandQty = ISNULL(w.Own, 0), ConsOnHandQty = ISNULL(w.Cons, 0)
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(OnHandQty) AS Own, SUM(ConsOnHandQty) AS Cons FROM dbo.InventoryAliasWarehouse GROUP BY Alias) w
       ON w.Alias = a.Alias
WHERE ABS(ISNULL(a.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(a.ConsOnHandQty, 0) - ISNULL(w.Cons, 0)) > 0.0001;
SELECT @@ROWCOUNT;")
                }
            },
            {
                "ALI04", new FixDef
                {
                    Description = "Adds the missing warehouse rows (with 0 stock) for each alias in every warehouse its item is in. Aliases with codes over 50 characters are skipped (ALI05).",
                    Sql =
@"
INSERT INTO dbo.InventoryAliasWarehouse (Alias, OnHandQty, ConsOnHandQty, WareHouse)
OUTPUT inserted.Alias INTO #TA (Alias)
SELECT DISTINCT a.Alias, 0, 0, LTRIM(RTRIM(iw.WareHouse))
FROM dbo.InventoryAlias a
JOIN dbo.InventoryWarehouse iw ON iw.PartNumber = a.Itemcode
WHERE LEN(a.Alias) <= 50 AND LTRIM(RTRIM(ISNULL(iw.WareHouse, ''))) <> ''
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAliasWarehouse w
                  WHERE w.Alias = a.Alias AND LTRIM(RTRIM(w.WareHouse)) = LTRIM(RTRIM(iw.WareHouse)));
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ORD01", new FixDef
                {
                    Description = "Sets each listed item's on-order quantity to what its open purchase orders still have to receive (not cancelled, not closed).",
                    Sql = OpenOrderLines + @"
UPDATE i SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(Q) AS Q FROM #Open GROUP BY PartNumber) o ON o.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(i.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ORD02", new FixDef
                {
                    Description = "Sets each listed alias's on-order quantity to what its open purchase order lines still have to receive.",
                    Sql = OpenOrderLines + @"
UPDATE a SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(Q) AS Q FROM #Open WHERE Alias IS NOT NULL GROUP BY Alias) o ON o.Alias = a.Alias
WHERE ABS(ISNULL(a.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
SELECT @@ROWCOUNT;"
                }
            },
            {
                "ORD03", new FixDef
                {
                    Description = "Sets the on-order quantity of each item's warehouses from its open purchase order lines (the line's warehouse, else the order's), and the item's from the same lines. Lines for a warehouse the item has no row for stay on the item only.",
                    Sql = OpenOrderLines + @"
DECLARE @Changed int = 0;
UPDATE w SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse w
LEFT JOIN (SELECT PartNumber, WareHouse, SUM(Q) AS Q FROM #Open GROUP BY PartNumber, WareHouse) o
       ON o.PartNumber = w.PartNumber AND o.WareHouse = LTRIM(RTRIM(w.WareHouse))
WHERE ABS(ISNULL(w.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
SET @Changed = @@ROWCOUNT;
UPDATE i SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(Q) AS Q FROM #Open GROUP BY PartNumber) o ON o.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(i.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;"
                }
            },
            {
                "ORD04", new FixDef
                {
                    KeyColumn = "OrderNumber",
                    Description = "Cancels the selected orders (still open, dated more than six months ago, not pay-on-PO) with the reason \"Open more than six months (System Integrity)\", then sets the on-order quantities of their items, warehouses and aliases from the orders still open. Pay-on-PO orders are left: cancel those on the purchase order.",
                    Sql =
@"
CREATE TABLE #Cancelled (OrderNumber nvarchar(50) COLLATE DATABASE_DEFAULT);
UPDATE oh SET Cancelled = 1, CancelReason = 'Open more than six months (System Integrity)'
OUTPUT inserted.OrderNumber INTO #Cancelled (OrderNumber)
FROM dbo.OrderHeader oh
JOIN (SELECT DISTINCT LTRIM(RTRIM([Key])) AS OrderNumber FROM #Keys) k ON k.OrderNumber = oh.OrderNumber
WHERE oh.Cancelled = 0 AND oh.Closed = 0 AND ISNULL(oh.PPO, 0) = 0
  AND oh.OrderDate < DATEADD(month, -6, CAST(GETDATE() AS date));
DECLARE @Cancelled int = @@ROWCOUNT;

SELECT DISTINCT ol.PartNumber INTO #Parts FROM dbo.OrderLine ol JOIN #Cancelled c ON c.OrderNumber = ol.OrderNumber;
SELECT DISTINCT LTRIM(RTRIM(ol.AliasItemcode)) AS Alias INTO #Aliases
FROM dbo.OrderLine ol JOIN #Cancelled c ON c.OrderNumber = ol.OrderNumber WHERE ol.IsAlias = 1;
" + OpenOrderLines + @"
UPDATE w SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse w
JOIN #Parts p ON p.PartNumber = w.PartNumber
LEFT JOIN (SELECT PartNumber, WareHouse, SUM(Q) AS Q FROM #Open GROUP BY PartNumber, WareHouse) o
       ON o.PartNumber = w.PartNumber AND o.WareHouse = LTRIM(RTRIM(w.WareHouse))
WHERE ABS(ISNULL(w.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
UPDATE i SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
JOIN #Parts p ON p.PartNumber = i.PartNumber
LEFT JOIN (SELECT PartNumber, SUM(Q) AS Q FROM #Open GROUP BY PartNumber) o ON o.PartNumber = i.PartNumber
WHERE ABS(ISNULL(i.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;
UPDATE a SET OnOrderQty = ISNULL(o.Q, 0)
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAlias a
JOIN #Aliases x ON x.Alias = a.Alias
LEFT JOIN (SELECT Alias, SUM(Q) AS Q FROM #Open WHERE Alias IS NOT NULL GROUP BY Alias) o ON o.Alias = a.Alias
WHERE ABS(ISNULL(a.OnOrderQty, 0) - ISNULL(o.Q, 0)) > 0.0001;

DROP TABLE #Cancelled; DROP TABLE #Parts; DROP TABLE #Aliases; DROP TABLE #Open;
SELECT @Cancelled;"
                }
            },
            {
                "NUM02", new FixDef
                {
                    Description = "Empties the number pool slots that hold a number a saved document already has, free or taken. Melvinix refills an empty slot from the counter the next time it takes a number of that type. Run it when nobody is saving documents.",
                    Sql = CodeChecks.NumberedDocumentsSql + CodeChecks.PoolSlotsSql + @"
CREATE TABLE #Used (NumberType nvarchar(20), Slot int, Number nvarchar(100));
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'INSERT #Used SELECT p.NumberType, p.Slot, p.Number FROM #Pool p WHERE p.NumberType = ''' +
    NumberType + N''' AND EXISTS (SELECT 1 FROM dbo.[' + Tbl + N'] d WHERE d.[' + Col + N'] = p.Number); '
FROM @Docs;
EXEC sp_executesql @sql;

DECLARE @Changed int = 0, @Type nvarchar(20), @Slot int, @Value nvarchar(100), @Upd nvarchar(400);
DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT DISTINCT NumberType, Slot, Number FROM #Used;
OPEN c;
FETCH NEXT FROM c INTO @Type, @Slot, @Value;
WHILE @@FETCH_STATUS = 0
BEGIN
    -- Only while the slot still holds the same value
    SET @Upd = N'UPDATE dbo.NumberPool SET Num' + CAST(@Slot AS nvarchar(5)) + N' = ''0'' WHERE RTRIM(NUMBERTYPE) = @T AND Num' +
               CAST(@Slot AS nvarchar(5)) + N' IN (@V, @V + N'',INUSE'')';
    EXEC sp_executesql @Upd, N'@T nvarchar(20), @V nvarchar(100)', @T = @Type, @V = @Value;
    SET @Changed = @Changed + @@ROWCOUNT;
    FETCH NEXT FROM c INTO @Type, @Slot, @Value;
END
CLOSE c;
DEALLOCATE c;
SELECT @Changed;"
                }
            },
            {
                "SUP01", new FixDef
                {
                    Description = "For items with supplier rows: where none is preferred and only one is active, makes that one preferred; then sets the item's supplier to its one preferred supplier. Items with several preferred suppliers are left for you to choose on the item's Suppliers tab.",
                    Sql =
@"
DECLARE @Changed int = 0;
UPDATE s SET IsPreferred = 1
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventorySupplier s
WHERE ISNULL(s.Active, 1) = 1
  AND NOT EXISTS (SELECT 1 FROM dbo.InventorySupplier p WHERE p.PartNumber = s.PartNumber AND p.IsPreferred = 1 AND ISNULL(p.Active, 1) = 1)
  AND (SELECT COUNT(*) FROM dbo.InventorySupplier x WHERE x.PartNumber = s.PartNumber AND ISNULL(x.Active, 1) = 1) = 1;
SET @Changed = @@ROWCOUNT;
UPDATE i SET Supplier = p.SupplierNumber
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
JOIN (SELECT PartNumber, MAX(SupplierNumber) AS SupplierNumber FROM dbo.InventorySupplier
      WHERE IsPreferred = 1 AND ISNULL(Active, 1) = 1 GROUP BY PartNumber HAVING COUNT(*) = 1) p ON p.PartNumber = i.PartNumber
WHERE LTRIM(RTRIM(ISNULL(i.Supplier, ''))) <> LTRIM(RTRIM(p.SupplierNumber));
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;"
                }
            },
            {
                "ACC01", new FixDef
                {
                    Description = "Removes the journal template account lines whose template no longer exists. They post nothing today; templates left without an account then show under ACC02 and are given one in Accounting > Journal Templates.",
                    Sql =
@"
DELETE a FROM dbo.AccJournalAccounts a
WHERE a.JournalID IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.ACCJournals j WHERE j.ID = a.JournalID);
SELECT @@ROWCOUNT;"
                }
            }
        };

        // Per check: the output column that names the record to open, and the kind of record it is
        private static readonly Dictionary<string, string[]> Open = new Dictionary<string, string[]>
        {
            {
                "DUP01", new[]
                {
                    "Code",
                    "Code"
                }
            },
            {
                "NUM01", new[]
                {
                    "Number",
                    "Document"
                }
            },
            {
                "NUM03", new[]
                {
                    "After",
                    "Document"
                }
            },
            {
                "DEB10", new[]
                {
                    "Client",
                    "Customer"
                }
            },
            {
                "INV01", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            },
            {
                "INV02", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            },
            {
                "SER01", new[]
                {
                    "SoldOn",
                    "Invoice"
                }
            },
            {
                "FA01", new[]
                {
                    "PartNumber",
                    "Firearm"
                }
            },
            {
                "FA02", new[]
                {
                    "PartNumber",
                    "Firearm"
                }
            },
            {
                "SER02", new[]
                {
                    "PartNumber",
                    "Firearm"
                }
            },
            {
                "SIZ01", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            },
            {
                "CRN02", new[]
                {
                    "CreditNoteNumber",
                    "CreditNote"
                }
            },
            {
                "DEB05", new[]
                {
                    "Client",
                    "Customer"
                }
            },
            {
                "DEB07", new[]
                {
                    "Client",
                    "Customer"
                }
            },
            {
                "DEB08", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            },
            {
                "DEB09", new[]
                {
                    "CustomerNumber",
                    "Customer"
                }
            },
            {
                "DEB12", new[]
                {
                    "CustomerNumber",
                    "Customer"
                }
            },
            {
                "GRV02", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "CON01", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            },
            {
                "GRV03", new[]
                {
                    "GRVNumber",
                    "GRV"
                }
            },
            {
                "CCV01", new[]
                {
                    "CCVNumber",
                    "CCV"
                }
            },
            {
                "ACC04", new[]
                {
                    "CCVNumber",
                    "CCV"
                }
            },
            {
                "SIN01", new[]
                {
                    "SupplierInvoiceID",
                    "SupplierInvoice"
                }
            },
            {
                "SIN02", new[]
                {
                    "SupplierInvoiceID",
                    "SupplierInvoice"
                }
            },
            {
                "SDN01", new[]
                {
                    "DebitNoteNumber",
                    "DebitNote"
                }
            },
            {
                "SDN02", new[]
                {
                    "SupplierInvoiceID",
                    "SupplierInvoice"
                }
            },
            {
                "PAY01", new[]
                {
                    "GRVNumber",
                    "GRV"
                }
            },
            {
                "PAY02", new[]
                {
                    "GRVNumber",
                    "GRV"
                }
            },
            {
                "STK01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "STK05", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "STK08", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "PRC01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "CST01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "SUP03", new[]
                {
                    "SupplierNumber",
                    "Supplier"
                }
            },
            {
                "SUP04", new[]
                {
                    "SupplierNumber",
                    "Supplier"
                }
            },
            {
                "ITM01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ITM02", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ITM03", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ITM04", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "STK06", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ALI01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ORD01", new[]
                {
                    "PartNumber",
                    "Item"
                }
            },
            {
                "ORD04", new[]
                {
                    "OrderNumber",
                    "PurchaseOrder"
                }
            },
            {
                "CRN01", new[]
                {
                    "InvoiceNumber",
                    "Invoice"
                }
            }
        };

        /// <summary>
        /// Copies the Open and All entries for each check's Code onto that check. A code found in
        /// neither leaves the check untouched, and a matched fix writes all its properties, null
        /// ones included. A null sequence makes the foreach throw NullReferenceException, and a
        /// check with a null Code makes TryGetValue throw ArgumentNullException. Codes such as
        /// DUP01 or NUM01 appear only in Open and get an open column but no fix; codes such as
        /// DEB01 or STK02 appear only in All and get a fix but no open column.
        /// </summary>
        public static void Attach(IEnumerable<IntegrityCheck> checks)
        {
            // Each check is handled on its own, so two checks with the same code receive the same
            // column names and the same script text.
            foreach (var c in checks)
            {
                string[] o;
                // Every array in Open holds exactly two entries, column first and kind second, so
                // both indexes read below exist for every code found here.
                if (Open.TryGetValue(c.Code, out o))
                {
                    // SER01's rows, for example, get OpenColumn SoldOn, the same name that SER01's
                    // fix script gives the invoice that sold the serial in #SER.
                    c.OpenColumn = o[0];
                    // The kind says what sort of record the named value is, for example Customer
                    // for DEB10's Client and PurchaseOrder for ORD04's OrderNumber.
                    c.OpenKind = o[1];
                }
                FixDef d;
                if (All.TryGetValue(c.Code, out d))
                {
                    // ALI01 and ALI02 get the same text, ItemFromAliasesDescription followed by
                    // NegativeNote, because they run the same script.
                    c.FixDescription = d.Description;
                    // A plain ordinal substring test over the whole script, so any occurrence of
                    // #TI or #TA counts, one inside an SQL comment included. Every script built by
                    // WithNegativeToZero contains #TI because its prefix writes there, so STK01,
                    // STK02, STK04, ALI01 to ALI03 and ALI06 are always wrapped. INV01, DEB02 and
                    // the journal fixes mention neither and run as written.
                    var tracks = d.Sql.Contains("#TI") || d.Sql.Contains("#TA");
                    // TrackSql goes first so that #TI and #TA exist when the script's OUTPUT INTO
                    // and INSERT statements write to them; without it those statements fail on a
                    // missing table. StampSql goes last so it reads every row the script recorded.
                    // It returns no result set of its own, so the script's final SELECT stays the
                    // only result and its count is unchanged.
                    c.FixSql = tracks ? TrackSql + d.Sql + StampSql : d.Sql;
                    // Null for fixes that act on everything their own script finds, such as SER01,
                    // STK02, STK04 and DEB10. It is set where the script reads the selected values
                    // from #Keys.[Key]. DEB03, PAY03 and GRV01 CAST [Key] to int, so their key
                    // column must hold whole numbers. The item scripts trim [Key] and take
                    // DISTINCT, so a padded or repeated key still matches an item once.
                    c.FixKeyColumn = d.KeyColumn;
                    // Only STK06 sets ChoiceSql. It lists each missing warehouse as Value,
                    // upper-cased and trimmed, with NULL standing for items in no warehouse. The
                    // STK06 script reads the answers from #Choices as FromValue and ToValue and
                    // compares FromValue in that same form. A ToValue that names no existing
                    // warehouse drops out of the CROSS APPLY, and a FromValue that names an
                    // existing warehouse is ignored, so a choice never empties a real warehouse.
                    c.FixChoiceSql = d.ChoiceSql;
                    // Gives the target names offered. DISTINCT runs on the trimmed name, so two
                    // warehouses spelt alike but padded differently show once, and blank and '*'
                    // names are never offered.
                    c.FixOptionsSql = d.OptionsSql;
                    // Text shown above the list of missing warehouses.
                    c.FixChoicePrompt = d.ChoicePrompt;
                    // Heading of the column in which each row's target warehouse is chosen.
                    c.FixChoiceHeading = d.ChoiceHeading;
                }
            }
        }

        // The tables that collect the items (#TI) and aliases (#TA) a fix changes
        private const string TrackSql = @"
CREATE TABLE #TI (PartNumber nvarchar(200) COLLATE DATABASE_DEFAULT);
CREATE TABLE #TA (Alias nvarchar(200) COLLATE DATABASE_DEFAULT);
";

        // Stamps LastActionDate on the items and aliases the fix changed (and on the aliases of those items, and the items of
        // those aliases), where the database has that column
        private const string StampSql = @"
SELECT DISTINCT CAST(x.PartNumber AS nvarchar(200)) AS PartNumber INTO #StampI
FROM (SELECT PartNumber FROM #TI
      UNION
      SELECT a.Itemcode FROM dbo.InventoryAlias a JOIN (SELECT DISTINCT Alias FROM #TA) t ON t.Alias = a.Alias) x
WHERE x.PartNumber IS NOT NULL;
CREATE CLUSTERED INDEX IX_StampI ON #StampI (PartNumber);
IF COL_LENGTH('dbo.Inventory', 'LastActionDate') IS NOT NULL
    EXEC sp_executesql N'UPDATE i SET LastActionDate = GETDATE() FROM dbo.Inventory i JOIN #StampI s ON s.PartNumber = i.PartNumber';
IF COL_LENGTH('dbo.InventoryAlias', 'LastActionDate') IS NOT NULL
BEGIN
    SELECT DISTINCT CAST(x.Alias AS nvarchar(200)) AS Alias INTO #StampA
    FROM (SELECT Alias FROM #TA
          UNION
          SELECT a.Alias FROM dbo.InventoryAlias a JOIN #StampI s ON s.PartNumber = a.Itemcode) x
    WHERE x.Alias IS NOT NULL;
    CREATE CLUSTERED INDEX IX_StampA ON #StampA (Alias);
    EXEC sp_executesql N'UPDATE a SET LastActionDate = GETDATE() FROM dbo.InventoryAlias a JOIN #StampA s ON s.Alias = a.Alias';
END";

        /// <summary>
        /// A plain holder for one fix, filled by the object initializers in All; any field an entry
        /// leaves out stays null. Every entry sets Description and Sql, and only STK06 sets the
        /// four choice fields.
        /// </summary>
        private class FixDef
        {
            /// <summary>
            /// Text shown for the fix; ALI01 and ALI02 build theirs from the shared description
            /// constants below.
            /// </summary>
            public string Description;
            /// <summary>
            /// The T-SQL run for the fix, before Attach adds any tracking wrapper. It must end with
            /// a SELECT of one count, and PlusCount relies on that being the last "SELECT " in the
            /// text. Statements that name a table or column the database may lack are guarded with
            /// OBJECT_ID or COL_LENGTH and run through sp_executesql or EXEC, so the batch still
            /// compiles without them.
            /// </summary>
            public string Sql;
            /// <summary>
            /// Names the check result column the fix is applied by; the script reads its chosen
            /// values from #Keys. Selection narrows a fix but never widens it. INV02 still requires
            /// its 'Sale stands' verdict for a selected invoice, and ORD04 still requires the order
            /// to be open, not pay-on-PO and older than six months.
            /// </summary>
            public string KeyColumn;
            /// <summary>
            /// Query whose rows each need a target chosen. In STK06, items in no warehouse come
            /// first because the ORDER BY puts the NULL value before named ones, and the Own stock
            /// column sums item rows only, with aliases adding 0.
            /// </summary>
            public string ChoiceSql;
            /// <summary>
            /// Query giving the values offered for each choice. In STK06, a target the item already
            /// has a row in receives the moved quantities. For example, moving 'OLD' with own stock
            /// 2 for an item whose MAIN row holds 5 leaves one MAIN row of 7. With no MAIN row, the
            /// OLD row is just renamed MAIN.
            /// </summary>
            public string OptionsSql;
            /// <summary>
            /// Sentence shown above the choice grid.
            /// </summary>
            public string ChoicePrompt;
            /// <summary>
            /// Caption of the column holding each choice.
            /// </summary>
            public string ChoiceHeading;
        }

        // Sets own and consignment stock below 0 to 0 in the item warehouse rows (recorded as a stock adjustment, INTEGRITY)
        // and the alias warehouse rows, then sets the affected items' and aliases' totals from their warehouse rows.
        // @Neg counts the rows changed.
        private const string NegativeToZeroSql = @"
SELECT iw.ID, iw.PartNumber, LTRIM(RTRIM(iw.WareHouse)) AS WareHouse, ISNULL(iw.OnHandQty, 0) AS OldOwn,
       ISNULL(iw.ConsOHQty, 0) AS OldCons, ISNULL(i.LastReceivedCost, 0) AS Cost
INTO #NegW
FROM dbo.InventoryWarehouse iw JOIN dbo.Inventory i ON i.PartNumber = iw.PartNumber AND ISNULL(i.NonStockItem, 0) = 0
WHERE iw.OnHandQty < 0 OR iw.ConsOHQty < 0;
UPDATE iw SET OnHandQty = CASE WHEN iw.OnHandQty < 0 THEN 0 ELSE iw.OnHandQty END,
              ConsOHQty = CASE WHEN iw.ConsOHQty < 0 THEN 0 ELSE iw.ConsOHQty END
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse iw JOIN #NegW n ON n.ID = iw.ID;
DECLARE @Neg int = @@ROWCOUNT;
INSERT INTO dbo.InventoryTransaction (Warehouse, TransactionType, TransactionNumber, PartNumber, Quantity, QtyAfter, UnitCostPrice, UnitSellingPrice, Reason, [User], [DateTime])
SELECT n.WareHouse, 'STOCK ADJUSTMENT', 'INTEGRITY', n.PartNumber, CASE WHEN n.OldOwn < 0 THEN -n.OldOwn ELSE 0 END,
       CASE WHEN n.OldOwn < 0 THEN 0 ELSE n.OldOwn END, n.Cost, 0,
       'System Integrity: negative stock set to 0' +
       CASE WHEN n.OldCons < 0 THEN ' (consignment ' + CAST(n.OldCons AS nvarchar(20)) + ' -> 0)' ELSE '' END,
       'SYSTEM', GETDATE()
FROM #NegW n;

UPDATE w SET OnHandQty = CASE WHEN w.OnHandQty < 0 THEN 0 ELSE w.OnHandQty END,
             ConsOnHandQty = CASE WHEN w.ConsOnHandQty < 0 THEN 0 ELSE w.ConsOnHandQty END
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAliasWarehouse w
WHERE w.OnHandQty < 0 OR w.ConsOnHandQty < 0;
SET @Neg = @Neg + @@ROWCOUNT;

INSERT INTO #TA (Alias) SELECT Alias FROM dbo.InventoryAlias WHERE OnHandQty < 0 OR ConsOnHandQty < 0;
INSERT INTO #TI (PartNumber) SELECT PartNumber FROM dbo.Inventory WHERE ISNULL(NonStockItem, 0) = 0 AND (OnHandQty < 0 OR ConsOHQty < 0);
UPDATE a SET OnHandQty = ISNULL(w.Own, 0), ConsOnHandQty = ISNULL(w.Cons, 0)
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOnHandQty, 0)) AS Cons FROM dbo.InventoryAliasWarehouse GROUP BY Alias) w
       ON w.Alias = a.Alias
WHERE a.Alias IN (SELECT Alias FROM #TA)
  AND (ABS(ISNULL(a.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(a.ConsOnHandQty, 0) - ISNULL(w.Cons, 0)) > 0.0001);
SET @Neg = @Neg + @@ROWCOUNT;
UPDATE i SET OnHandQty = ISNULL(w.Own, 0), ConsOHQty = ISNULL(w.Cons, 0)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOHQty, 0)) AS Cons FROM dbo.InventoryWarehouse GROUP BY PartNumber) w
       ON w.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND i.PartNumber IN (SELECT PartNumber FROM #TI)
  AND (ABS(ISNULL(i.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(i.ConsOHQty, 0) - ISNULL(w.Cons, 0)) > 0.0001);
SET @Neg = @Neg + @@ROWCOUNT;
";

        // Marks each #Keys item non-stock and sets its own on-hand quantity to 0 in every warehouse, recorded as a stock
        // adjustment. Consignment stock is left as it is.
        private const string MarkNonStockSql = @"
SELECT DISTINCT LTRIM(RTRIM([Key])) AS PartNumber INTO #Svc FROM #Keys;
INSERT INTO dbo.InventoryTransaction (Warehouse, TransactionType, TransactionNumber, PartNumber, Quantity, QtyAfter, UnitCostPrice, UnitSellingPrice, Reason, [User], [DateTime])
SELECT LTRIM(RTRIM(w.WareHouse)), 'STOCK ADJUSTMENT', 'INTEGRITY', w.PartNumber, -ISNULL(w.OnHandQty, 0), 0, ISNULL(i.LastReceivedCost, 0), 0,
       'System Integrity: marked non-stock (a service), stock set to 0', 'SYSTEM', GETDATE()
FROM dbo.InventoryWarehouse w JOIN dbo.Inventory i ON i.PartNumber = w.PartNumber JOIN #Svc s ON s.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(w.OnHandQty, 0)) > 0.0001;
UPDATE w SET OnHandQty = 0
FROM dbo.InventoryWarehouse w JOIN dbo.Inventory i ON i.PartNumber = w.PartNumber JOIN #Svc s ON s.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0 AND ABS(ISNULL(w.OnHandQty, 0)) > 0.0001;
UPDATE i SET NonStockItem = 1, OnHandQty = 0
FROM dbo.Inventory i JOIN #Svc s ON s.PartNumber = i.PartNumber
WHERE ISNULL(i.NonStockItem, 0) = 0;
SELECT @@ROWCOUNT;";

        private static string WithNegativeToZero(string sql) { return PlusCount(NegativeToZeroSql, "@Neg", sql); }

        // Puts prefix before the statement and adds countVar to the count its last SELECT returns
        private static string PlusCount(string prefix, string countVar, string sql)
        {
            // Ordinal, case-sensitive search for the last "SELECT " with its trailing space,
            // wherever it is, even inside a subquery, a string or a comment, so the count SELECT
            // must be the last such text in sql. Lower-case "select ", or SELECT followed by a
            // line break, isn't found. If sql has none, last is −1 and Substring(0, −1) throws
            // ArgumentOutOfRangeException.
            var last = sql.LastIndexOf("SELECT ", StringComparison.Ordinal);
            // With sql ending "...; SELECT @@ROWCOUNT;" and countVar "@Neg", the result is prefix,
            // then sql up to that SELECT, then "SELECT @Neg + @@ROWCOUNT;". DEB02 passes the split
            // script as prefix, @Split as counter, and InvoiceDocs plus PostToMatch as sql. Its
            // invoices are therefore split before #Doc reads the headers, and its count is headers
            // written plus journal rows inserted. The prefix is placed in front unchanged, so it
            // must itself declare countVar.
            return prefix + sql.Substring(0, last) + "SELECT " + countVar + " + " + sql.Substring(last + "SELECT ".Length);
        }

        // Adds journal rows of the given kind so each #Doc document's postings add up to its target on its customer and to
        // nothing on any other customer: a missing posting at the document's date, a correction dated today
        private static string PostToMatch(string journalDesc)
        {
            // Needs #Doc (Ref, Customer, Target, DocDate, RefInv) to exist. A Ref listed twice
            // there, from a repeated key or a second header, is dropped and gets no rows. Example:
            // invoice 100 for C1 has target 500, with Invoice rows of 300 on C1 and 200 on C2, so
            // #Net holds (C1, 300) and (C2, 200). #Adj then adds +200 on C1 and −200 on C2, both
            // dated today as corrections because the number already had rows. With no rows at all,
            // one +500 row at DocDate is added as a missing posting. Amounts of 0.005 or less are
            // skipped.
            return @"
DELETE FROM #Doc WHERE Ref IN (SELECT Ref FROM #Doc GROUP BY Ref HAVING COUNT(*) > 1);

SELECT j.Reference AS Ref, LTRIM(RTRIM(j.Client)) AS Client, SUM(j.Amount) AS Net INTO #Net
FROM dbo.Journal j JOIN #Doc d ON d.Ref = j.Reference
WHERE j.JournalDesc = '" + journalDesc + @"'
GROUP BY j.Reference, LTRIM(RTRIM(j.Client));

SELECT d.Ref, d.RefInv, x.Client, x.Target - ISNULL(n.Net, 0) AS Adj,
       CASE WHEN EXISTS (SELECT 1 FROM #Net e WHERE e.Ref = d.Ref) THEN GETDATE() ELSE d.DocDate END AS JDate,
       CASE WHEN EXISTS (SELECT 1 FROM #Net e WHERE e.Ref = d.Ref) THEN 'System Integrity: correction'
            ELSE 'System Integrity: missing posting' END AS Reason
INTO #Adj
FROM #Doc d
CROSS APPLY (SELECT d.Customer AS Client, d.Target AS Target
             UNION
             SELECT n2.Client, 0 FROM #Net n2 WHERE n2.Ref = d.Ref AND n2.Client <> d.Customer) x
LEFT JOIN #Net n ON n.Ref = d.Ref AND n.Client = x.Client;

INSERT INTO dbo.Journal (Client, JournalDate, JournalDesc, Reference, Amount, RefInv, Reason, IntAmount, Balance, Posted, ByUser, CreatedByUser)
SELECT Client, JDate, '" + journalDesc + @"', Ref, Adj, RefInv, Reason, 0, Adj, 0, @User, 0
FROM #Adj WHERE ABS(Adj) > 0.005;
SELECT @@ROWCOUNT;";
        }

        // The closed, not cancelled invoices selected, each with its inclusive total as the target of its Invoice postings
        private const string InvoiceDocs = @"
SELECT h.InvoiceNumber AS Ref, LTRIM(RTRIM(h.CustomerNumber)) AS Customer, h.Inclusive AS Target, h.ClosedDate AS DocDate,
       h.InvoiceNumber AS RefInv
INTO #Doc
FROM dbo.InvoiceHeader h JOIN #Keys k ON k.[Key] = h.InvoiceNumber
WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0
  -- A number two headers share can't be matched to one total (UPG02 lists them; give one a new number first)
  AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceHeader h2 WHERE h2.InvoiceNumber = h.InvoiceNumber AND h2.InvID <> h.InvID);";

        /// <summary>
        /// Shown for DEB01, and ahead of SplitDescription for DEB02. Because only rows
        /// are added, an invoice posted at 520 against a total of 500 gets a −20 correction dated
        /// today instead of an edit to the 520 row. The corrections carry the same JournalDesc that
        /// PostToMatch nets, so running the fix again on the same invoices adds nothing more.
        /// </summary>
        private const string InvoicePostDescription =
            "For the selected invoices: adds journal rows so each invoice's Invoice postings add up to its inclusive total on its customer and to nothing on any other customer. A missing posting is added at the invoice's date; a correction is dated today. Existing journal rows are not changed or deleted.";

        private const string SplitDescription =
            " An invoice number that holds two or more sales (the 2 in 1 error, see INV01) is first split: the firearm sale (else the header's) keeps the number and its notes, and each other sale gets its own invoice (the number with A, B, ... added) with its customer, date, lines, serials, journal rows and receipts.";

        // Splits the #Cand invoice numbers that hold more than one sale; @Split counts the headers written
        private const string SplitSharedInvoicesSql = DebtorChecks.SharedInvoiceSalesSql + @"
-- Every sale but the one that keeps the number (the firearm sale, else the header's) gets a new number
SELECT s.Ref, s.Seq, s.JournalKey, s.Client, s.JournalDate, s.ByUser, s.Amount,
       s.Ref + CHAR(64 + ROW_NUMBER() OVER (PARTITION BY s.Ref ORDER BY s.Seq)) AS NewRef
INTO #New
FROM #Sale s JOIN #Keep k ON k.Ref = s.Ref
WHERE s.Seq <> k.KeepSeq;
DELETE #New WHERE Ref IN (SELECT n.Ref FROM #New n
                          WHERE EXISTS (SELECT 1 FROM dbo.InvoiceHeader h WHERE h.InvoiceNumber = n.NewRef)
                             OR EXISTS (SELECT 1 FROM dbo.InvoiceLine l WHERE l.InvoiceNumber = n.NewRef));

SELECT l.ILineID, n.Ref, n.NewRef INTO #Mv
FROM #New n JOIN #SL l ON l.Ref = n.Ref AND l.Seq = n.Seq;

-- The headers to write: one per new invoice, and the original's when it keeps another sale than the one it holds
SELECT n.Ref, n.Seq, n.NewRef AS Target, n.Client, n.JournalDate, n.ByUser, n.Amount, 0 AS Repoint INTO #Tg FROM #New n;
INSERT INTO #Tg
SELECT s.Ref, s.Seq, s.Ref, s.Client, s.JournalDate, s.ByUser, s.Amount, 1
FROM #Sale s JOIN #Keep k ON k.Ref = s.Ref AND k.KeepSeq = s.Seq JOIN #HS hs ON hs.Ref = s.Ref
WHERE k.KeepSeq <> hs.HeaderSeq AND s.Ref IN (SELECT Ref FROM #New);

SELECT tg.Target,
       SUM(ISNULL(l.Total, 0) / (1 + ISNULL(l.TAX, 0) / 100.0)) AS Sub,
       SUM(ISNULL(l.[Discounted Total], 0) / (1 + ISNULL(l.TAX, 0) / 100.0)) AS Excl,
       SUM(ISNULL(l.[Discounted Total], 0)) AS Incl
INTO #T
FROM #Tg tg JOIN #SL sl ON sl.Ref = tg.Ref AND sl.Seq = tg.Seq JOIN dbo.InvoiceLine l ON l.ILineID = sl.ILineID
GROUP BY tg.Target;

SELECT tg.Target, SUM(p.AmountDue) AS Paid INTO #Pay
FROM #Tg tg JOIN dbo.Payment p ON p.InvoiceNumber = tg.Ref AND LTRIM(RTRIM(p.CustomerNumber)) = tg.Client
                                AND ABS(DATEDIFF(second, p.PaymentDate, tg.JournalDate)) <= 300
GROUP BY tg.Target;

-- Copies of the original header with each sale's own customer, date, user and totals
SELECT h.*, tg.Target AS NewRef_, tg.Client AS Client_, tg.JournalDate AS Date_, tg.ByUser AS User_, tg.Amount AS Amount_,
       tg.Repoint AS Repoint_
INTO #H
FROM dbo.InvoiceHeader h JOIN #Tg tg ON tg.Ref = h.InvoiceNumber;
UPDATE x SET InvoiceNumber = x.NewRef_, CustomerNumber = x.Client_,
       CustomerName = CASE WHEN c.CustomerNumber IS NULL THEN x.CustomerName
                           ELSE LTRIM(RTRIM(ISNULL(c.Title, '') + ' ' + ISNULL(c.Initial, '') + ' ' + ISNULL(c.CustomerName, ''))) END,
       AccountNumber = CASE WHEN c.CustomerNumber IS NULL THEN x.AccountNumber ELSE c.AccountNumber END,
       Address1 = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.Address1 END,
       Address2 = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.Address2 END,
       Address3 = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.Address3 END,
       Address4 = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.Address4 END,
       AddressCode = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.AddressCode END,
       VATNumber = CASE WHEN c.CustomerNumber IS NULL THEN '' ELSE c.VatNumber END,
       InvoiceDate = x.Date_, ClosedDate = x.Date_, DeliveryDate = x.Date_,
       [User] = CASE WHEN LTRIM(RTRIM(ISNULL(x.User_, ''))) = '' THEN x.[User] ELSE x.User_ END,
       SubTotal = ROUND(t.Sub, 2), Exclusive = ROUND(t.Excl, 2), Discount = ROUND(t.Sub, 2) - ROUND(t.Excl, 2),
       VAT = ROUND(t.Incl - t.Excl, 2), Inclusive = x.Amount_, Rounding = ROUND(x.Amount_ - t.Incl, 2),
       DiscountPerc = CASE WHEN t.Sub > 0 THEN ROUND((t.Sub - t.Excl) / t.Sub * 100, 2) ELSE 0 END,
       AmountPaid = ISNULL(p.Paid, 0), Balance = x.Amount_ - ISNULL(p.Paid, 0),
       Paid = CASE WHEN x.Amount_ - ISNULL(p.Paid, 0) <= 0.005 THEN 1 ELSE 0 END,
       CustPaidInFull = CASE WHEN x.Amount_ - ISNULL(p.Paid, 0) <= 0.005 THEN 1 ELSE 0 END
FROM #H x
JOIN #T t ON t.Target = x.NewRef_
LEFT JOIN #Pay p ON p.Target = x.NewRef_
LEFT JOIN dbo.Customer c ON c.CustomerNumber = x.Client_;
-- The new invoices get a note instead of the original's (which holds any firearm's serial and register numbers)
UPDATE #H SET Notes = 'System Integrity: split from ' + LEFT(NewRef_, LEN(NewRef_) - 1) + ' (one invoice number held two sales)',
       Signature = NULL, CommPaid = 0, CommPaidFull = 0, CommAmount1 = 0, CommAmount2 = 0, CommAmount3 = 0, CommAmount4 = 0,
       CommAmount5 = 0, CommPayable = 0, CommCredits = 0
WHERE Repoint_ = 0;
DECLARE @HCols nvarchar(max) = STUFF((SELECT N',[' + name + N']' FROM sys.columns
                                      WHERE object_id = OBJECT_ID('dbo.InvoiceHeader') AND is_identity = 0 AND is_computed = 0
                                      ORDER BY column_id FOR XML PATH('')), 1, 1, N'');
EXEC (N'INSERT INTO dbo.InvoiceHeader (' + @HCols + N') SELECT ' + @HCols + N' FROM #H WHERE Repoint_ = 0');
-- The original now holds the firearm sale: its customer, date, user and totals (notes, number and the rest stay)
UPDATE h SET CustomerNumber = x.CustomerNumber, CustomerName = x.CustomerName, AccountNumber = x.AccountNumber,
       Address1 = x.Address1, Address2 = x.Address2, Address3 = x.Address3, Address4 = x.Address4, AddressCode = x.AddressCode,
       VATNumber = x.VATNumber, InvoiceDate = x.InvoiceDate, ClosedDate = x.ClosedDate, DeliveryDate = x.DeliveryDate,
       [User] = x.[User], SubTotal = x.SubTotal, Exclusive = x.Exclusive, Discount = x.Discount, VAT = x.VAT,
       Inclusive = x.Inclusive, Rounding = x.Rounding, DiscountPerc = x.DiscountPerc, AmountPaid = x.AmountPaid,
       Balance = x.Balance, Paid = x.Paid, CustPaidInFull = x.CustPaidInFull
FROM dbo.InvoiceHeader h JOIN #H x ON x.Repoint_ = 1 AND x.InvoiceNumber = h.InvoiceNumber;
DECLARE @Split int = (SELECT COUNT(*) FROM #H);

-- The sale's lines, serials and ammo register rows to the new invoice
UPDATE s SET InvoiceNumber = m.NewRef
FROM dbo.InvoiceSerials s
JOIN #Mv m ON m.Ref = s.InvoiceNumber
JOIN dbo.InvoiceLine l ON l.ILineID = m.ILineID
WHERE LEN(LTRIM(RTRIM(ISNULL(l.Serialnumber, '')))) > 3 AND LTRIM(RTRIM(s.SerialNumber)) = LTRIM(RTRIM(l.Serialnumber));
UPDATE l SET InvoiceNumber = m.NewRef
FROM dbo.InvoiceLine l JOIN #Mv m ON m.ILineID = l.ILineID;
IF OBJECT_ID('dbo.AmmoRegister') IS NOT NULL
    EXEC sp_executesql N'UPDATE a SET TransactionNumber = n.NewRef
        FROM dbo.AmmoRegister a JOIN #New n ON n.Ref = a.TransactionNumber AND LTRIM(RTRIM(a.CustNo)) = n.Client
        WHERE a.ItemCode IN (SELECT l.PartNumber FROM #Mv m JOIN dbo.InvoiceLine l ON l.ILineID = m.ILineID WHERE m.NewRef = n.NewRef)';

-- Its journal rows and receipts (same customer, within 5 minutes of the sale)
UPDATE j SET Reference = n.NewRef, RefInv = n.NewRef
FROM dbo.Journal j JOIN #New n ON n.JournalKey = j.JournalKey;
UPDATE j SET RefInv = n.NewRef
FROM dbo.Journal j JOIN #New n ON j.Client = n.Client AND j.RefInv = n.Ref
WHERE j.JournalDesc <> 'Invoice' AND ABS(DATEDIFF(second, j.JournalDate, n.JournalDate)) <= 300;
UPDATE p SET InvoiceNumber = n.NewRef
FROM dbo.Payment p JOIN #New n ON p.InvoiceNumber = n.Ref AND LTRIM(RTRIM(p.CustomerNumber)) = n.Client
WHERE ABS(DATEDIFF(second, p.PaymentDate, n.JournalDate)) <= 300;
";

        /// <summary>
        /// Appended to ItemFromAliasesDescription for ALI01 and ALI02, whose script is wrapped by
        /// WithNegativeToZero, and to the STK01, STK02, ALI03 and ALI06 descriptions. The leading
        /// space separates it from the sentence before.
        /// </summary>
        private const string NegativeNote =
            " Stock below 0 (items, aliases and their warehouses) is first set to 0, recorded as a stock adjustment (INTEGRITY).";

        /// <summary>
        /// Works in three stages. First, alias warehouse rows are completed and alias totals reset.
        /// Then #AW sums alias stock per item and trimmed warehouse for items with LotSize = 1.
        /// Last, item warehouse rows that differ from #AW are set to it, and item totals are
        /// recomputed from the warehouse rows. Example: aliases A1 (3) and A2 (2) of item P in MAIN
        /// give #AW an own total of 5, so P's MAIN row of 4 becomes 5, logged with Quantity +1 and
        /// QtyAfter 5. A P row with no alias total in its warehouse joins to NULL and is set to 0.
        /// The logged Quantity covers own stock only; a consignment change is noted in the reason
        /// text.
        /// </summary>
        private const string ItemFromAliases = @"
-- First the aliases themselves (ALI04, then ALI03), so the item is set from alias figures that agree with each other:
-- missing alias warehouse rows added, each alias's totals set from its warehouse rows
INSERT INTO dbo.InventoryAliasWarehouse (Alias, OnHandQty, ConsOnHandQty, WareHouse)
OUTPUT inserted.Alias INTO #TA (Alias)
SELECT DISTINCT a.Alias, 0, 0, LTRIM(RTRIM(iw.WareHouse))
FROM dbo.InventoryAlias a
JOIN dbo.InventoryWarehouse iw ON iw.PartNumber = a.Itemcode
WHERE LEN(a.Alias) <= 50 AND LTRIM(RTRIM(ISNULL(iw.WareHouse, ''))) <> ''
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAliasWarehouse w
                  WHERE w.Alias = a.Alias AND LTRIM(RTRIM(w.WareHouse)) = LTRIM(RTRIM(iw.WareHouse)));
DECLARE @AliasRows int = @@ROWCOUNT;
UPDATE a SET OnHandQty = ISNULL(w.Own, 0), ConsOnHandQty = ISNULL(w.Cons, 0)
OUTPUT inserted.Alias INTO #TA (Alias)
FROM dbo.InventoryAlias a
LEFT JOIN (SELECT Alias, SUM(OnHandQty) AS Own, SUM(ConsOnHandQty) AS Cons FROM dbo.InventoryAliasWarehouse GROUP BY Alias) w
       ON w.Alias = a.Alias
WHERE ABS(ISNULL(a.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(a.ConsOnHandQty, 0) - ISNULL(w.Cons, 0)) > 0.0001;
SET @AliasRows = @AliasRows + @@ROWCOUNT;

SELECT a.Itemcode AS PartNumber, LTRIM(RTRIM(w.WareHouse)) AS WareHouse, SUM(w.OnHandQty) AS Own, SUM(w.ConsOnHandQty) AS Cons
INTO #AW
FROM dbo.InventoryAliasWarehouse w
JOIN dbo.InventoryAlias a ON a.Alias = w.Alias
JOIN dbo.Inventory i ON i.PartNumber = a.Itemcode AND i.LotSize = 1
WHERE LTRIM(RTRIM(ISNULL(w.WareHouse, ''))) <> ''
GROUP BY a.Itemcode, LTRIM(RTRIM(w.WareHouse));

-- Warehouses where the aliases hold stock but the item has no row
INSERT INTO dbo.InventoryWarehouse (PartNumber, WareHouse, OnHandQty, OnOrderQty, LastReceivedCost, Location, Active, ConsOHQty)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
SELECT aw.PartNumber, aw.WareHouse, 0, 0, 0, '', 1, 0
FROM #AW aw
WHERE (ABS(aw.Own) > 0.0001 OR ABS(aw.Cons) > 0.0001)
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryWarehouse iw WHERE iw.PartNumber = aw.PartNumber AND LTRIM(RTRIM(iw.WareHouse)) = aw.WareHouse);

SELECT iw.ID, iw.PartNumber, LTRIM(RTRIM(iw.WareHouse)) AS WareHouse,
       ISNULL(iw.OnHandQty, 0) AS OldOwn, ISNULL(aw.Own, 0) AS NewOwn, ISNULL(iw.ConsOHQty, 0) AS OldCons, ISNULL(aw.Cons, 0) AS NewCons,
       ISNULL(i.LastReceivedCost, 0) AS Cost
INTO #Chg
FROM dbo.InventoryWarehouse iw
JOIN dbo.Inventory i ON i.PartNumber = iw.PartNumber AND i.LotSize = 1
LEFT JOIN #AW aw ON aw.PartNumber = iw.PartNumber AND aw.WareHouse = LTRIM(RTRIM(iw.WareHouse))
WHERE ABS(ISNULL(iw.OnHandQty, 0) - ISNULL(aw.Own, 0)) > 0.0001 OR ABS(ISNULL(iw.ConsOHQty, 0) - ISNULL(aw.Cons, 0)) > 0.0001;

UPDATE iw SET OnHandQty = c.NewOwn, ConsOHQty = c.NewCons
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.InventoryWarehouse iw JOIN #Chg c ON c.ID = iw.ID;
DECLARE @Changed int = @@ROWCOUNT + @AliasRows;

-- The change in own stock, as a stock adjustment (Quantity = change, QtyAfter = new stock)
INSERT INTO dbo.InventoryTransaction (Warehouse, TransactionType, TransactionNumber, PartNumber, Quantity, QtyAfter, UnitCostPrice, UnitSellingPrice, Reason, [User], [DateTime])
SELECT c.WareHouse, 'STOCK ADJUSTMENT', 'INTEGRITY', c.PartNumber, c.NewOwn - c.OldOwn, c.NewOwn, c.Cost, 0,
       'System Integrity: warehouse stock set from its aliases' +
       CASE WHEN ABS(c.NewCons - c.OldCons) > 0.0001 THEN ' (consignment ' + CAST(c.OldCons AS nvarchar(20)) + ' -> ' + CAST(c.NewCons AS nvarchar(20)) + ')' ELSE '' END,
       'SYSTEM', GETDATE()
FROM #Chg c
WHERE ABS(c.NewOwn - c.OldOwn) > 0.0001 OR ABS(c.NewCons - c.OldCons) > 0.0001;

UPDATE i SET OnHandQty = ISNULL(w.Own, 0), ConsOHQty = ISNULL(w.Cons, 0)
OUTPUT inserted.PartNumber INTO #TI (PartNumber)
FROM dbo.Inventory i
LEFT JOIN (SELECT PartNumber, SUM(ISNULL(OnHandQty, 0)) AS Own, SUM(ISNULL(ConsOHQty, 0)) AS Cons FROM dbo.InventoryWarehouse GROUP BY PartNumber) w
       ON w.PartNumber = i.PartNumber
WHERE i.LotSize = 1 AND (ABS(ISNULL(i.OnHandQty, 0) - ISNULL(w.Own, 0)) > 0.0001 OR ABS(ISNULL(i.ConsOHQty, 0) - ISNULL(w.Cons, 0)) > 0.0001);
SET @Changed = @Changed + @@ROWCOUNT;
SELECT @Changed;";

        /// <summary>
        /// Shared by ALI01 and ALI02, whose Sql is the same ItemFromAliases script; NegativeNote is
        /// appended to it in both entries.
        /// </summary>
        private const string ItemFromAliasesDescription =
            @"For items with aliases: sets each warehouse's own and consignment stock to the total of its aliases there (adding the warehouse row when the aliases have stock in a warehouse the item has none for), records each change as a stock adjustment (INTEGRITY), then sets the item's totals from its warehouses. Aliases count as right because aliased items are sold and received per alias. It first adds missing alias warehouse rows and sets each alias's totals from its warehouse rows (as ALI04 and ALI03 do), so the order you run fixes in doesn't matter.";

        /// <summary>
        /// Normalises an invoice line's alias: blank, spaces-only, NULL and 'NA' all read as '',
        /// and any other code is trimmed, so ' NA ' gives '' and ' X1 ' gives 'X1'. It names the
        /// line table l, so it fits only a query that aliases InvoiceLine as l. CRN01 uses it to
        /// group quantities per item and alias, then spreads the credited
        /// quantity over the lines in ILineID order. For example, 5 credited over lines selling 3
        /// and 4 gives CreditQty 3 and 2.
        /// </summary>
        private const string AliasKeySql =
            "CASE WHEN LTRIM(RTRIM(ISNULL(l.AliasItemcode, ''))) IN ('', 'NA') THEN '' ELSE LTRIM(RTRIM(l.AliasItemcode)) END";

        /// <summary>
        /// The same normalisation for a credit line aliased cl, so credit note and invoiced credit
        /// exchange lines group under the same key as invoice lines. For example, a credit line
        /// with a NULL alias matches an invoice line whose alias is 'NA'.
        /// </summary>
        private const string AliasKeyClSql =
            "CASE WHEN LTRIM(RTRIM(ISNULL(cl.AliasItemcode, ''))) IN ('', 'NA') THEN '' ELSE LTRIM(RTRIM(cl.AliasItemcode)) END";

        // Open purchase order lines (order not cancelled, not closed) with the quantity still to be received; the line's
        // warehouse, else the order's
        private const string OpenOrderLines = @"
SELECT ol.PartNumber,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(ol.Warehouse)), ''), oh.WarehouseShortName))) AS WareHouse,
       CASE WHEN ol.IsAlias = 1 THEN LTRIM(RTRIM(ol.AliasItemcode)) END AS Alias,
       ol.Quantity - ISNULL(ol.GRVQty, 0) AS Q
INTO #Open
FROM dbo.OrderLine ol JOIN dbo.OrderHeader oh ON oh.OrderNumber = ol.OrderNumber
WHERE oh.Cancelled = 0 AND oh.Closed = 0 AND ol.Quantity > ISNULL(ol.GRVQty, 0);";
    }
}

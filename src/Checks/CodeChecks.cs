/*
 * Defines SQL health checks for stock, document numbering, supplier and costing data, each
 * returned as an IntegrityCheck. Each check's Sql lists one problem per row, and its optional
 * RequiresSql returns 1 only when the tables the check reads exist. All() yields the checks lazily
 * in a fixed order. Shared SQL pieces are plain strings pasted into several checks: the
 * document-number table, the pool-slot unpivot, the blank-value test and the spelling query.
 * Several checks assemble their real statement at run time with dynamic SQL over @Docs or the
 * schema catalog, so they adapt to the tables present. MergeSpellingsSql reuses the spelling query
 * to write fixes and relies on #Keys and @Merged being set up by the surrounding batch.
 */

namespace MiriVex.Checks
{
    /// <summary>Code integrity checks: undetected things that can sell, bill or report wrongly.</summary>
    public static class CodeChecks
    {
        private const string NumberedDocuments = @"
DECLARE @Docs TABLE (NumberType nvarchar(20), Tbl sysname, Col sysname, DateCol sysname NULL);
INSERT @Docs VALUES
    ('INVOICE', 'InvoiceHeader', 'InvoiceNumber', 'InvoiceDate'),
    ('CREDIT', 'CreditNoteHeader', 'CreditNoteNumber', 'CreditNoteDate'),
    ('CREDITEXCH', 'CreditExchangeHeader', 'CreditExchangeNumber', 'CreditExchangeDate'),
    ('GRV', 'GRVHeader', 'GRVNumber', 'DeliveryDate'),
    ('PORDER', 'OrderHeader', 'OrderNumber', NULL),
    ('DEBIT', 'SupplierDebitNoteHeader', 'DebitNoteNumber', NULL),
    ('QUOTE', 'QuoteHeader', 'QuoteNumber', NULL),
    ('JOBCARD', 'JobCard', 'JobNumber', NULL),
    ('CCV', 'CCVHeader', 'CCVNumber', NULL),
    ('CASHDISB', 'CashDisb', 'DisbursementNo', NULL),
    ('IWT', 'IWTHeader', 'IWTNumber', NULL),
    ('IWT', 'TransfersIBTHeader', 'IBTNumber', NULL),
    ('CUST', 'Customer', 'CustomerNumber', NULL),
    ('SUPP', 'Supplier', 'SupplierNumber', NULL),
    ('SERVDOCK', 'ServiceDocket', 'ServiceDocketNumber', NULL),
    ('LEGALARM', 'LegalyArmed', 'LegalyArmedNumber', NULL),
    ('BORDER', 'InventoryBackOrder', 'BONumber', NULL),
    ('TRANSREQ', 'TransferRequestHeader', 'TRNumber', NULL);
-- Only the tables and columns this database has
DELETE @Docs WHERE COL_LENGTH('dbo.' + Tbl, Col) IS NULL;
UPDATE @Docs SET DateCol = NULL WHERE DateCol IS NOT NULL AND COL_LENGTH('dbo.' + Tbl, DateCol) IS NULL;";

        /// <summary>
        /// Unpivots NumberPool's thirty columns Num1 to Num30 into one #Pool row per filled slot,
        /// keeping the slot number. A ",INUSE" marker is stripped from the number and recorded as
        /// Taken = 1, so a slot holding "INV1005,INUSE" becomes Number INV1005, Taken 1, while a
        /// bare "INV1006" gives Taken 0. Empty and "0" slots are dropped, so #Pool holds only
        /// numbers the pool has handed out or will hand out. It creates #Pool with SELECT INTO, so
        /// it can appear only once per batch.
        /// </summary>
        private const string PoolSlots = @"
SELECT RTRIM(p.NUMBERTYPE) AS NumberType, v.Slot,
       LTRIM(RTRIM(REPLACE(v.Value, ',INUSE', ''))) AS Number,
       CASE WHEN v.Value LIKE '%INUSE%' THEN 1 ELSE 0 END AS Taken
INTO #Pool
FROM dbo.NumberPool p
CROSS APPLY (VALUES (1, p.Num1), (2, p.Num2), (3, p.Num3), (4, p.Num4), (5, p.Num5), (6, p.Num6), (7, p.Num7), (8, p.Num8),
                    (9, p.Num9), (10, p.Num10), (11, p.Num11), (12, p.Num12), (13, p.Num13), (14, p.Num14), (15, p.Num15),
                    (16, p.Num16), (17, p.Num17), (18, p.Num18), (19, p.Num19), (20, p.Num20), (21, p.Num21), (22, p.Num22),
                    (23, p.Num23), (24, p.Num24), (25, p.Num25), (26, p.Num26), (27, p.Num27), (28, p.Num28), (29, p.Num29),
                    (30, p.Num30)) v (Slot, Value)
WHERE LTRIM(RTRIM(ISNULL(v.Value, ''))) NOT IN ('', '0');";

        internal const string NumberedDocumentsSql = NumberedDocuments;
        /// <summary>
        /// Like the check queries, any batch that includes this creates #Pool and so must not
        /// already hold one.
        /// </summary>
        internal const string PoolSlotsSql = PoolSlots;

        /// <summary>
        /// RequiresSql probes: each returns 1 when the named dbo object exists and 0 otherwise.
        /// This one gates the three numbering checks.
        /// </summary>
        private const string HasNumberPool = "SELECT CASE WHEN OBJECT_ID('dbo.NumberPool') IS NOT NULL THEN 1 ELSE 0 END";
        /// <summary>
        /// Gates both supplier-row checks, which read InventorySupplier directly.
        /// </summary>
        private const string HasInventorySupplier = "SELECT CASE WHEN OBJECT_ID('dbo.InventorySupplier') IS NOT NULL THEN 1 ELSE 0 END";
        /// <summary>
        /// Gates only the variable-cost layer check.
        /// </summary>
        private const string HasVarCost = "SELECT CASE WHEN OBJECT_ID('dbo.InventoryVarCost') IS NOT NULL THEN 1 ELSE 0 END";

        /// <summary>SQL test that a column is empty, the way shared queries do it (NA, * and "NONE" also count).</summary>
        internal static string Blank(string column) =>
            "ISNULL(LTRIM(RTRIM(" + column + ")), '') IN ('', 'NA', '*', 'NONE')";

        // Spellings of a group/type/brand that several items use in ways that differ only by case, spaces or
        // punctuation: reports show them as separate groups. Groups for one name key go to the spelling most items use.
        private static string SpellingsSql(string kind, string column)
        {
            // Spellings are grouped by the expression CodeKeySql returns for the column. Which
            // spellings count as one name is therefore decided by that expression, not by this
            // query.
            string key = MelvinixDataLib.InventoryDL.CodeKeySql(column);
            // Two identical derived tables group live items with a non-blank value by exact
            // trimmed spelling. The binary collation keeps case and punctuation variants apart.
            // Within each name key the spellings are ranked by item count, most first, with ties
            // going to the lower binary spelling. s keeps spellings ranked 2 and below, and k
            // joins the rank-1 spelling of the same key as KeepAs. For example, "Optics" on 40
            // items and "OPTICS" on 3 give one row: OPTICS, 3, KeepAs Optics, 40. A key with one
            // spelling yields nothing. Change is kind + "\|" + spelling, the key callers tick.
            return @"
SELECT '" + kind + @"' AS Kind, s.Spelling, s.Items, k.Spelling AS KeepAs, k.Items AS KeepItems, '" + kind + @"|' + s.Spelling AS Change
FROM (SELECT LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2 AS Spelling, " + key + @" AS NameKey, COUNT(*) AS Items,
             ROW_NUMBER() OVER (PARTITION BY " + key + @" ORDER BY COUNT(*) DESC, LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2) AS Rn
      FROM dbo.Inventory WHERE ISNULL(Deleted, 0) = 0 AND NOT " + Blank(column) + @"
      GROUP BY LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2, " + key + @") s
JOIN (SELECT LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2 AS Spelling, " + key + @" AS NameKey, COUNT(*) AS Items,
             ROW_NUMBER() OVER (PARTITION BY " + key + @" ORDER BY COUNT(*) DESC, LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2) AS Rn
      FROM dbo.Inventory WHERE ISNULL(Deleted, 0) = 0 AND NOT " + Blank(column) + @"
      GROUP BY LTRIM(RTRIM(" + column + @")) COLLATE Latin1_General_BIN2, " + key + @") k ON k.NameKey = s.NameKey AND k.Rn = 1
WHERE s.Rn > 1";
        }

        internal static string MergeSpellingsSql(string kind, string column)
        {
            // Keeps only spelling rows whose Change exactly matches a trimmed #Keys entry (binary
            // comparison) and stores them in #M plus the kind. The temp table name depends on
            // kind, so each kind can be pasted once per batch. The UPDATE rewrites every inventory
            // row with that exact trimmed spelling to KeepAs and stamps LastActionDate. @@ROWCOUNT
            // must be read straight after the UPDATE, before any other statement resets it.
            return @"SELECT x.Spelling, x.KeepAs INTO #M" + kind + @" FROM (" + SpellingsSql(kind, column) + @") x
JOIN #Keys kk ON LTRIM(RTRIM(kk.[Key])) COLLATE Latin1_General_BIN2 = x.Change;
UPDATE i SET " + column + @" = m.KeepAs, LastActionDate = GETDATE()
FROM dbo.Inventory i JOIN #M" + kind + @" m ON LTRIM(RTRIM(i." + column + @")) COLLATE Latin1_General_BIN2 = m.Spelling;
SET @Merged = @Merged + @@ROWCOUNT;
";
        }

        public static System.Collections.Generic.IEnumerable<IntegrityCheck> All()
        {
            // Collects codes from four sources into #Codes, upper-cased and trimmed. Each row gets
            // an OwnerKey: "I:" plus the item code for item rows, "A:" plus the alias ID for alias
            // rows. Counting distinct owners rather than rows lets an item whose barcode equals
            // its own code pass, since both rows share one key. For example, ABC as item code and
            // barcode of item ABC counts 1, but if alias 17 also has barcode ABC it counts 2 and
            // is listed. Blank, NA and 0 are skipped. UsedAs joins each owner with "; " via FOR
            // XML PATH, and STUFF removes the leading separator.
            yield return new IntegrityCheck
            {
                Code = "DUP01",
                Area = "Codes",
                Name = "Item codes, barcodes and alias codes are unique",
                Description =
                    "A code scanned or typed at the till must find one item. A row here is a code used by more than one item or alias (as item code, barcode, alias code or alias barcode), so a sale can land on the wrong item. " +
                    "An item whose barcode is its own item code is fine. Change the barcode or code on all but one: Inventory Integrity, Duplicate Alias Barcodes ticks the aliases without stock on hand (one alias keeps the barcode), and Change All Without Stock does that for every duplicate at once. A changed barcode sets BarcodeChanged and the item's LastActionDate, so the Group Management System asks the branches to reprint labels where there is stock. " +
                    "Most rows are alias barcodes that an older barcode method made from the colour and size alone, so the same size of two items got one barcode; alias barcodes are now made unique. Item, barcode and alias screens refuse a code already in use, and since 2026-12-06 so does Change Alias Colour (it renamed the sizes to a code the item could already have).",
                Sql = @"
SELECT CAST(UPPER(LTRIM(RTRIM(Code))) AS nvarchar(200)) AS Code, Kind, Owner, OwnerKey
INTO #Codes
FROM (
    SELECT PartNumber AS Code, 'item code' AS Kind, PartNumber AS Owner, 'I:' + UPPER(LTRIM(RTRIM(PartNumber))) AS OwnerKey FROM dbo.Inventory
    UNION ALL
    SELECT Barcode, 'barcode', PartNumber, 'I:' + UPPER(LTRIM(RTRIM(PartNumber))) FROM dbo.Inventory
    UNION ALL
    SELECT Alias, 'alias code', Itemcode + ' / ' + Alias, 'A:' + CAST(ID AS nvarchar(20)) FROM dbo.InventoryAlias
    UNION ALL
    SELECT AliasBarcode, 'alias barcode', Itemcode + ' / ' + Alias, 'A:' + CAST(ID AS nvarchar(20)) FROM dbo.InventoryAlias
) c
WHERE LTRIM(RTRIM(ISNULL(Code, ''))) NOT IN ('', 'NA', '0');
CREATE CLUSTERED INDEX IX_Codes ON #Codes (Code);

SELECT Code, COUNT(DISTINCT OwnerKey) AS UsedBy INTO #Dup
FROM #Codes GROUP BY Code HAVING COUNT(DISTINCT OwnerKey) > 1;

-- Listing who uses each code only for the clashing ones
SELECT d.Code, d.UsedBy,
       STUFF((SELECT '; ' + c.Kind + ' of ' + c.Owner FROM #Codes c WHERE c.Code = d.Code ORDER BY c.Kind, c.Owner
              FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') AS UsedAs
FROM #Dup d
ORDER BY d.Code;",
                RequiresSql = "SELECT CASE WHEN OBJECT_ID('dbo.InventoryAlias') IS NOT NULL AND COL_LENGTH('dbo.InventoryAlias', 'AliasBarcode') IS NOT NULL THEN 1 ELSE 0 END"
            };

            // Appends one INSERT per @Docs row. Each groups that table's trimmed numbers, ignoring
            // blank and "0", and keeps those stored more than once. All the INSERTs then run in a
            // single sp_executesql call. #Dup is created in the outer batch so the dynamic batch
            // can fill it and the final SELECT can read it, because a temp table made inside
            // sp_executesql would vanish when the call returns. Each table is compared only with
            // itself, so the two IWT tables are checked separately.
            yield return new IntegrityCheck
            {
                Code = "NUM01",
                Area = "Numbering",
                Name = "No document number used twice",
                Description = "Every document number (invoice, credit note, credit exchange, GRV, order, customer, supplier, ...) belongs to one document. " +
                    "A row here is a number saved on more than one document of a type, so looking it up, paying it or crediting it can pick the wrong one. " +
                    "Since 2 Nov 2026 the number pool never hands out a number a saved document already has (cash disbursement numbers restarted in 2019 and were issued again until Dec 2025), and since 2026-12-06 saving a CCV again doesn't add a second order row with its number.",
                Sql = NumberedDocuments + @"
CREATE TABLE #Dup (NumberType nvarchar(20), TableName sysname, Number nvarchar(100), Times int);
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'INSERT #Dup SELECT ''' + NumberType + N''', ''' + Tbl + N''', LTRIM(RTRIM([' + Col + N'])), COUNT(*) FROM dbo.[' + Tbl +
    N'] WHERE LTRIM(RTRIM(ISNULL([' + Col + N'], ''''))) NOT IN ('''', ''0'') GROUP BY LTRIM(RTRIM([' + Col + N'])) HAVING COUNT(*) > 1; '
FROM @Docs;
EXEC sp_executesql @sql;
SELECT NumberType, TableName, Number, Times FROM #Dup ORDER BY NumberType, Number;",
                RequiresSql = HasNumberPool
            };

            // With #Pool built, one INSERT per @Docs row keeps pool slots of that type whose
            // number equals a number already stored in that table's column. For IWT both tables
            // are searched, so one slot can be listed twice with different UsedIn values. Free and
            // taken slots are both reported, with Taken shown as "taken" or "free", since either
            // would be issued again.
            yield return new IntegrityCheck
            {
                Code = "NUM02",
                Area = "Numbering",
                Name = "Number pool doesn't hold numbers already used",
                Description =
                    "The number pool hands out the next numbers for each document type. " +
                    "A row here is a number still in the pool (free or taken) that a saved document already has, so it would be issued a second time. " +
                    "Clear that slot; the pool refills it from the counter.",
                Sql = NumberedDocuments + PoolSlots + @"
CREATE TABLE #Used (NumberType nvarchar(20), Slot int, Number nvarchar(100), Taken bit, UsedIn sysname);
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'INSERT #Used SELECT p.NumberType, p.Slot, p.Number, p.Taken, ''' + Tbl + N''' FROM #Pool p WHERE p.NumberType = ''' +
    NumberType + N''' AND EXISTS (SELECT 1 FROM dbo.[' + Tbl + N'] d WHERE d.[' + Col + N'] = p.Number); '
FROM @Docs;
EXEC sp_executesql @sql;
SELECT NumberType, Slot, Number, CASE WHEN Taken = 1 THEN 'taken' ELSE 'free' END AS SlotState, UsedIn FROM #Used ORDER BY NumberType, Number;",
                RequiresSql = HasNumberPool
            };

            // Only invoice, credit, credit exchange and GRV numbers with a date column, dated from
            // @From up to but not including @To, are read. Each number is split at its first digit
            // into Prefix and N. The tail must be all digits and at most 18 long so the bigint
            // cast always fits. LEAD finds the next N within the same type, prefix and length L,
            // and only each type's most common prefix and length is kept. INV1005 followed by
            // INV1009 gives Missing 3. If the pool holds INV1007, then InPool is 1 and Lost is 2.
            // Rows appear only when Lost is above 0.
            yield return new IntegrityCheck
            {
                Code = "NUM03",
                Area = "Numbering",
                Name = "Document numbers run in sequence",
                Description =
                    "Invoices, credit notes, credit exchanges and GRVs are numbered without gaps. " +
                    "A row here is a run of numbers between two documents of the period that no document has and the pool isn't holding, i.e. numbers lost (a document deleted, or a number issued and never saved). " +
                    "Cancelled documents keep their number and are not gaps. Only each type's main numbering counts (its most used prefix and length): invoices renamed with a 1 added after two tills gave one number to two sales " +
                    "(before 2 Nov 2026) made gaps of thousands. Since 2 Nov 2026 a cancelled new invoice gives its number back to the pool, and the pool never hands out a number a document already has.",
                Sql = NumberedDocuments + PoolSlots + @"
CREATE TABLE #Num (NumberType nvarchar(20), Prefix nvarchar(20), N bigint, Number nvarchar(100), L int);
DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + N'INSERT #Num SELECT ''' + NumberType + N''', LEFT(Number, PATINDEX(''%[0-9]%'', Number) - 1), ' +
    N'CAST(SUBSTRING(Number, PATINDEX(''%[0-9]%'', Number), 20) AS bigint), Number, LEN(Number) FROM (SELECT LTRIM(RTRIM([' + Col +
    N'])) AS Number FROM dbo.[' + Tbl + N'] WHERE [' + DateCol + N'] >= @From AND [' + DateCol + N'] < @To) d ' +
    N'WHERE PATINDEX(''%[0-9]%'', Number) > 0 AND SUBSTRING(Number, PATINDEX(''%[0-9]%'', Number), 20) NOT LIKE ''%[^0-9]%'' ' +
    N'AND LEN(SUBSTRING(Number, PATINDEX(''%[0-9]%'', Number), 20)) BETWEEN 1 AND 18; '
FROM @Docs WHERE NumberType IN ('INVOICE', 'CREDIT', 'CREDITEXCH', 'GRV') AND DateCol IS NOT NULL;
EXEC sp_executesql @sql, N'@From datetime, @To datetime', @From = @From, @To = @To;

-- Only each type's main numbering (its most used prefix and length), so imported or branch numbers aren't gaps
SELECT g.NumberType, g.Prefix, g.N AS PrevN, g.NextN, g.Number AS After, g.NextNumber AS Before
INTO #Gaps
FROM (SELECT n.*, LEAD(n.N) OVER (PARTITION BY n.NumberType, n.Prefix, n.L ORDER BY n.N) AS NextN,
             LEAD(n.Number) OVER (PARTITION BY n.NumberType, n.Prefix, n.L ORDER BY n.N) AS NextNumber
      FROM (SELECT DISTINCT * FROM #Num) n) g
CROSS APPLY (SELECT TOP 1 m.Prefix, m.L FROM #Num m WHERE m.NumberType = g.NumberType GROUP BY m.Prefix, m.L ORDER BY COUNT(*) DESC) main
WHERE g.NextN - g.N > 1 AND g.Prefix = main.Prefix AND g.L = main.L;

-- The pool's numbers in a gap are waiting to be used, not lost
SELECT g.NumberType, g.After, g.Before, g.NextN - g.PrevN - 1 AS Missing,
       (SELECT COUNT(*) FROM #Pool p WHERE p.NumberType = g.NumberType AND LEFT(p.Number, LEN(g.Prefix)) = g.Prefix
            AND SUBSTRING(p.Number, LEN(g.Prefix) + 1, 20) NOT LIKE '%[^0-9]%' AND LEN(p.Number) > LEN(g.Prefix)
            AND CAST(SUBSTRING(p.Number, LEN(g.Prefix) + 1, 18) AS bigint) > g.PrevN
            AND CAST(SUBSTRING(p.Number, LEN(g.Prefix) + 1, 18) AS bigint) < g.NextN) AS InPool
INTO #Out
FROM #Gaps g;
SELECT NumberType, After, Before, Missing - InPool AS Lost, InPool FROM #Out WHERE Missing - InPool > 0 ORDER BY NumberType, After;",
                RequiresSql = HasNumberPool
            };

            // The inner join means only items with at least one supplier row appear. A preferred
            // row counts only when Active is 1 or NULL. An item is listed when it has zero or
            // several counting preferred rows, or when its own Supplier, trimmed and with NULL
            // read as empty, differs from the preferred supplier number. With several preferred
            // rows MAX reports just one of them, but the count of preferred rows already lists the
            // item.
            yield return new IntegrityCheck
            {
                Code = "SUP01",
                Area = "Suppliers",
                Name = "Item supplier = its preferred supplier",
                Description = "An item's supplier (on the item) is always its preferred supplier on the Suppliers tab. " +
                    "A row here is an item with supplier rows where they differ, or none or several rows are preferred. Open the item's Suppliers tab and mark the right one preferred.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.Supplier AS ItemSupplier,
       SUM(CASE WHEN s.IsPreferred = 1 AND ISNULL(s.Active, 1) = 1 THEN 1 ELSE 0 END) AS PreferredRows,
       MAX(CASE WHEN s.IsPreferred = 1 AND ISNULL(s.Active, 1) = 1 THEN s.SupplierNumber END) AS PreferredSupplier,
       COUNT(*) AS SupplierRows
FROM dbo.Inventory i JOIN dbo.InventorySupplier s ON s.PartNumber = i.PartNumber
GROUP BY i.PartNumber, i.Description, i.Supplier
HAVING SUM(CASE WHEN s.IsPreferred = 1 AND ISNULL(s.Active, 1) = 1 THEN 1 ELSE 0 END) <> 1
    OR LTRIM(RTRIM(ISNULL(i.Supplier, ''))) <> LTRIM(RTRIM(ISNULL(MAX(CASE WHEN s.IsPreferred = 1 AND ISNULL(s.Active, 1) = 1 THEN s.SupplierNumber END), '')))
ORDER BY i.PartNumber",
                RequiresSql = HasInventorySupplier
            };

            // One output row per offending supplier row. The CASE reports the first problem in the
            // order item missing, supplier missing, listed twice. A row that is both orphaned and
            // duplicated therefore shows only the first reason. The duplicate test compares
            // against rows with a different ID, so both rows of a repeated pair are listed.
            yield return new IntegrityCheck
            {
                Code = "SUP02",
                Area = "Suppliers",
                Name = "Item supplier rows are for known items and suppliers, once each",
                Description = "A row here is a supplier row for an item or supplier that no longer exists (renamed or deleted without the supplier rows following), or the same supplier listed twice for one item. Delete or merge the extra rows.",
                Sql = @"
SELECT s.ID, s.PartNumber, s.SupplierNumber, s.IsPreferred,
       CASE WHEN NOT EXISTS (SELECT 1 FROM dbo.Inventory i WHERE i.PartNumber = s.PartNumber) THEN 'item not found'
            WHEN NOT EXISTS (SELECT 1 FROM dbo.Supplier p WHERE p.SupplierNumber = s.SupplierNumber) THEN 'supplier not found'
            ELSE 'supplier listed twice for the item' END AS Problem
FROM dbo.InventorySupplier s
WHERE NOT EXISTS (SELECT 1 FROM dbo.Inventory i WHERE i.PartNumber = s.PartNumber)
   OR NOT EXISTS (SELECT 1 FROM dbo.Supplier p WHERE p.SupplierNumber = s.SupplierNumber)
   OR EXISTS (SELECT 1 FROM dbo.InventorySupplier d WHERE d.PartNumber = s.PartNumber AND d.SupplierNumber = s.SupplierNumber AND d.ID <> s.ID)
ORDER BY s.PartNumber, s.SupplierNumber",
                RequiresSql = HasInventorySupplier
            };

            // NameKey pads the name with spaces, upper-cases it, turns punctuation into spaces,
            // removes the whole words PTY, LTD, CC, THE, AND and INC, then drops all spaces. The
            // padding lets the first and last words match these word-bounded replacements. "Acme
            // (Pty) Ltd." becomes ACME. Cell keeps the last nine characters after stripping
            // spaces, dashes and brackets, so "0123456789" and "123456789" match. VAT numbers need
            // eight or more digits, and all-zero values never match. a.SupplierNumber <
            // b.SupplierNumber lists each pair once and never pairs a supplier with itself. Each
            // reason starts with ", ", and STUFF drops the first one.
            yield return new IntegrityCheck
            {
                Code = "SUP03",
                Area = "Suppliers",
                Name = "Possible duplicate suppliers",
                Description =
                    "Two supplier accounts for one supplier split its purchases, payments, statements and items. " +
                    "A row here is a pair of suppliers with the same VAT number, cell number or email, or whose names match once Pty, Ltd, CC, spaces and punctuation are dropped " +
                    "(one name starting with the other counts, as in Normark / Normark Africa). " +
                    "To merge, right-click the supplier in the supplier list (name view) and choose Merge Suppliers: items keep both supplier rows folded into one and the preferred supplier carries over. " +
                    "New suppliers are checked when saved, typos included.",
                Sql = @"
;WITH s AS (
    SELECT SupplierNumber, SupplierName,
           REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
               ' ' + UPPER(LTRIM(RTRIM(ISNULL(SupplierName, '')))) + ' ',
               '.', ' '), ',', ' '), '(', ' '), ')', ' '), '-', ' '), '&', ' '), '/', ' '),
               ' PTY ', ' '), ' LTD ', ' '), ' CC ', ' '), ' THE ', ' '), ' AND ', ' '), ' INC ', ' '), ' ', '') AS NameKey,
           REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(VATNumber, ''))), ' ', ''), '-', '') AS Vat,
           RIGHT(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(CellNumber, ''))), ' ', ''), '-', ''), '(', ''), ')', ''), 9) AS Cell,
           LOWER(LTRIM(RTRIM(ISNULL(EmailAddress, '')))) AS Email
    FROM dbo.Supplier
    WHERE ISNULL(Deleted, 0) = 0
)
SELECT a.SupplierNumber, a.SupplierName, b.SupplierNumber AS OtherNumber, b.SupplierName AS OtherName,
       STUFF(
           CASE WHEN a.NameKey = b.NameKey AND LEN(a.NameKey) >= 4 THEN ', same name'
                WHEN LEN(a.NameKey) >= 5 AND LEN(b.NameKey) >= 5
                     AND (b.NameKey LIKE a.NameKey + '%' OR a.NameKey LIKE b.NameKey + '%') THEN ', name alike' ELSE '' END +
           CASE WHEN LEN(a.Vat) >= 8 AND a.Vat = b.Vat AND a.Vat NOT LIKE '%[^0-9]%' AND REPLACE(a.Vat, '0', '') <> '' THEN ', same VAT number' ELSE '' END +
           CASE WHEN LEN(a.Cell) = 9 AND a.Cell = b.Cell AND a.Cell NOT LIKE '%[^0-9]%' AND REPLACE(a.Cell, '0', '') <> '' THEN ', same cell number' ELSE '' END +
           CASE WHEN a.Email LIKE '%_@_%' AND a.Email = b.Email THEN ', same email' ELSE '' END,
           1, 2, '') AS Reason
FROM s a JOIN s b ON a.SupplierNumber < b.SupplierNumber
WHERE (a.NameKey = b.NameKey AND LEN(a.NameKey) >= 4)
   OR (LEN(a.NameKey) >= 5 AND LEN(b.NameKey) >= 5 AND (b.NameKey LIKE a.NameKey + '%' OR a.NameKey LIKE b.NameKey + '%'))
   OR (LEN(a.Vat) >= 8 AND a.Vat = b.Vat AND a.Vat NOT LIKE '%[^0-9]%' AND REPLACE(a.Vat, '0', '') <> '')
   OR (LEN(a.Cell) = 9 AND a.Cell = b.Cell AND a.Cell NOT LIKE '%[^0-9]%' AND REPLACE(a.Cell, '0', '') <> '')
   OR (a.Email LIKE '%_@_%' AND a.Email = b.Email)
ORDER BY a.SupplierName, b.SupplierName"
            };

            // A NULL name counts as blank, the same as spaces. Deleted suppliers are included,
            // with their Deleted flag shown.
            yield return new IntegrityCheck
            {
                Code = "SUP04",
                Area = "Suppliers",
                Name = "Suppliers have a name",
                Description =
                    "A supplier without a name can't be found in the supplier list or picked on orders, GRVs and payments by name. " +
                    "Adding a supplier allowed saving it with no name (fixed 2026-12-04). Open the supplier and enter its name, or merge it into the right supplier.",
                Sql = @"
SELECT LTRIM(RTRIM(SupplierNumber)) AS SupplierNumber, Deleted
FROM dbo.Supplier
WHERE LTRIM(RTRIM(ISNULL(SupplierName, ''))) = ''
ORDER BY SupplierNumber"
            };

            // Only items that have layer rows appear, because the query starts from
            // InventoryVarCost. LayerQty sums positive layers only. Any negative layer lists the
            // item on its own, and negative own stock is compared as 0. So OnHand -2 with no
            // positive layers passes, while OnHand 5 with layers totalling 3 is listed. The 0.0001
            // tolerance stops decimal rounding from producing rows.
            yield return new IntegrityCheck
            {
                Code = "VAR01",
                Area = "Costing",
                Name = "Variable cost layers = own stock on hand",
                Description = "With variable costing every unit in stock sits in a cost layer (quantity at the cost it was received at). " +
                    "A row here is an item whose layers hold more or less than its own stock on hand, so sales are costed from layers that aren't there or stock is left without a cost. Credits before the November 2026 fix didn't put layers back.",
                Sql = @"
SELECT i.PartNumber, i.Description, ISNULL(i.OnHandQty, 0) AS OwnOnHand, v.LayerQty, v.Layers, v.NegativeLayers
FROM (SELECT PartNumber, SUM(CASE WHEN Quantity > 0 THEN Quantity ELSE 0 END) AS LayerQty, COUNT(*) AS Layers,
             SUM(CASE WHEN Quantity < 0 THEN 1 ELSE 0 END) AS NegativeLayers
      FROM dbo.InventoryVarCost GROUP BY PartNumber) v
JOIN dbo.Inventory i ON i.PartNumber = v.PartNumber
WHERE ABS(v.LayerQty - CASE WHEN ISNULL(i.OnHandQty, 0) > 0 THEN i.OnHandQty ELSE 0 END) > 0.0001 OR v.NegativeLayers > 0
ORDER BY i.PartNumber",
                RequiresSql = HasVarCost
            };

            // Both thresholds are formatted into the description and into the SQL. The SQL copies
            // use the invariant culture so the digits in the query don't depend on the machine's
            // regional settings, while the description follows the current culture. Cost is the
            // last received cost when positive, else the standard cost. A price of 1,000,000 or
            // more is listed for any live item. Otherwise a stock item with a positive cost is
            // listed only above ten times cost: cost 50 with price 600 is listed, price 500 is
            // not. TimesCost is NULL when cost is 0.
            yield return new IntegrityCheck
            {
                Code = "PRC01",
                Area = "Costing",
                Name = "Selling prices look sound",
                Description = "Items whose selling price is more than " + 10.0.ToString("0") + " times their cost (last received, else standard), or R" + 1000000.0.ToString("#,##0") +
                    " or more (the times-cost rule leaves out services: non-stock and labour items), such as test items at R100 trillion or R1.23bn on a R9,375 item (TelvoZo shortcoming 3.1). " +
                    "They distort sales and stock reports, and one sold by mistake bills the customer. Correct the price on the item (Update Retail Price, which now warns), or delete test items. Report only.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.InventoryGroup, ISNULL(i.UnitPrice, 0) AS SellingPrice, x.Cost,
       CASE WHEN x.Cost > 0 THEN ISNULL(i.UnitPrice, 0) / x.Cost END AS TimesCost, ISNULL(i.OnHandQty, 0) AS OnHand
FROM dbo.Inventory i
CROSS APPLY (SELECT CASE WHEN ISNULL(i.LastReceivedCost, 0) > 0 THEN i.LastReceivedCost ELSE ISNULL(i.StandardCost, 0) END AS Cost) x
WHERE ISNULL(i.Deleted, 0) = 0
  AND (ISNULL(i.UnitPrice, 0) >= " + 1000000.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + @"
       OR (x.Cost > 0 AND ISNULL(i.NonStockItem, 0) = 0 AND ISNULL(i.LabourItem, 0) = 0 AND ISNULL(i.UnitPrice, 0) > x.Cost * " + 10.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + @"))
ORDER BY ISNULL(i.UnitPrice, 0) DESC"
            };

            // Lists only live stock items with positive own stock and neither cost positive.
            // LastGRVCost comes from the GRV line with the highest GLineID that has a positive
            // price and quantity. It is NULL when there is none, which is why some rows need a
            // cost entered by hand. LooksLikeTest only matches TEST or DEMO in the code or
            // description. The ordering puts the largest selling value on hand first.
            yield return new IntegrityCheck
            {
                Code = "CST01",
                Area = "Costing",
                Name = "Stock on hand has a cost",
                Description =
                    "Stock items with own stock on hand whose cost (last received and standard) is 0 or below. They are missing from the stock value and their sales show full profit " +
                    "(TelvoZo shortcoming 3.2). LastGRVCost is the latest cost the item was received at: Fix Selected sets the last received cost to it (rows without one need the cost entered on the item). " +
                    "LooksLikeTest marks test and demo codes, which should be deleted or costed. GRVs now warn when stock is received at 0.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.InventoryGroup, ISNULL(i.OnHandQty, 0) AS OnHand, ISNULL(i.LastReceivedCost, 0) AS LastReceivedCost,
       ISNULL(i.StandardCost, 0) AS StandardCost, g.Price AS LastGRVCost, ISNULL(i.UnitPrice, 0) AS SellingPrice,
       CASE WHEN i.PartNumber LIKE '%TEST%' OR i.Description LIKE '%TEST%' OR i.PartNumber LIKE '%DEMO%' OR i.Description LIKE '%DEMO%' THEN 1 ELSE 0 END AS LooksLikeTest
FROM dbo.Inventory i
OUTER APPLY (SELECT TOP 1 l.Price FROM dbo.GRVLine l WHERE l.PartNumber = i.PartNumber AND ISNULL(l.Price, 0) > 0 AND ISNULL(l.Qty, 0) > 0 ORDER BY l.GLineID DESC) g
WHERE ISNULL(i.Deleted, 0) = 0 AND ISNULL(i.NonStockItem, 0) = 0 AND ISNULL(i.LabourItem, 0) = 0
  AND ISNULL(i.OnHandQty, 0) > 0 AND ISNULL(i.LastReceivedCost, 0) <= 0 AND ISNULL(i.StandardCost, 0) <= 0
ORDER BY ISNULL(i.OnHandQty, 0) * ISNULL(i.UnitPrice, 0) DESC"
            };

            // tg counts live items per type and group where both are set, with the type total
            // taken by a window SUM over the grouped counts. A group is joined only when it is
            // ranked first and holds more than half of its type: 6 of 10 suggests that group,
            // while 5 of 10 suggests nothing because 10 is not greater than 10. Items with a blank
            // type get no suggestion, and SuggestedGroup is filled only when the item's own group
            // is blank. Items are listed if stock is non-zero, negative included, or if an invoice
            // line for them falls in the year before now.
            yield return new IntegrityCheck
            {
                Code = "ITM01",
                Area = "Codes",
                Name = "Items have a group, type and brand",
                Description =
                    "Items in stock, or sold in the last year, without a group, type or brand (blank, NA, * or NONE). They are left out of every report by group, type or brand " +
                    "(TelvoZo shortcoming 3.3: R7.0m of stock without a department at one branch). SuggestedGroup is the group most items of the same type have (more than half of them): Fix Selected sets a missing group to it. " +
                    "Type and brand are entered on the item, which now warns when they are missing.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.InventoryGroup, i.InventoryType, i.InventoryCategory AS Brand,
       ISNULL(i.OnHandQty, 0) AS OnHand, ISNULL(i.OnHandQty, 0) * ISNULL(i.LastReceivedCost, 0) AS StockValue,
       CASE WHEN " + Blank("i.InventoryGroup") + @" THEN tg.InventoryGroup END AS SuggestedGroup
FROM dbo.Inventory i
LEFT JOIN (SELECT InventoryType, InventoryGroup, COUNT(*) AS N,
                  SUM(COUNT(*)) OVER (PARTITION BY InventoryType) AS Total,
                  ROW_NUMBER() OVER (PARTITION BY InventoryType ORDER BY COUNT(*) DESC) AS Rn
           FROM dbo.Inventory
           WHERE ISNULL(Deleted, 0) = 0 AND NOT " + Blank("InventoryGroup") + " AND NOT " + Blank("InventoryType") + @"
           GROUP BY InventoryType, InventoryGroup) tg
       ON tg.InventoryType = i.InventoryType AND tg.Rn = 1 AND tg.N * 2 > tg.Total
WHERE ISNULL(i.Deleted, 0) = 0
  AND (" + Blank("i.InventoryGroup") + " OR " + Blank("i.InventoryType") + " OR " + Blank("i.InventoryCategory") + @")
  AND (ISNULL(i.OnHandQty, 0) <> 0 OR EXISTS (SELECT 1 FROM dbo.InvoiceLine l JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber
                                               WHERE l.PartNumber = i.PartNumber AND h.InvoiceDate >= DATEADD(year, -1, GETDATE())))
ORDER BY ISNULL(i.OnHandQty, 0) * ISNULL(i.LastReceivedCost, 0) DESC, i.PartNumber"
            };

            // "0" is tested separately because Blank doesn't treat it as empty. Any other value
            // with no matching supplier is reported as "supplier not found". LastGRVSupplier is
            // the newest GRV line, by GLineID, whose header's supplier still exists, since the
            // inner joins skip lines for removed suppliers. That can be an earlier GRV than the
            // newest one. Rows with a suggestion sort first, then by stock value.
            yield return new IntegrityCheck
            {
                Code = "ITM02",
                Area = "Codes",
                Name = "Stock items have a supplier",
                Description =
                    "Stock items (not non-stock or labour) whose supplier is blank, \"0\", or a supplier that no longer exists. They can't be put on a supplier order and are left out of reports by supplier " +
                    "(TelvoZo shortcoming 3.6). LastGRVSupplier is the supplier the item was last received from: Fix Selected makes it the item's supplier (and its preferred supplier on the Suppliers tab). " +
                    "Items never received need the supplier entered on the item, which now warns when it is missing.",
                Sql = @"
SELECT i.PartNumber, i.Description, i.Supplier,
       CASE WHEN " + Blank("i.Supplier") + @" OR LTRIM(RTRIM(i.Supplier)) = '0' THEN 'no supplier' ELSE 'supplier not found' END AS Problem,
       ISNULL(i.OnHandQty, 0) AS OnHand, ISNULL(i.OnHandQty, 0) * ISNULL(i.LastReceivedCost, 0) AS StockValue,
       g.SupplierNumber AS LastGRVSupplier, g.SupplierName AS LastGRVSupplierName
FROM dbo.Inventory i
OUTER APPLY (SELECT TOP 1 s.SupplierNumber, s.SupplierName
             FROM dbo.GRVLine l JOIN dbo.GRVHeader h ON h.GRVNumber = l.GRVNumber
             JOIN dbo.Supplier s ON s.SupplierNumber = h.SupplierNumber
             WHERE l.PartNumber = i.PartNumber
             ORDER BY l.GLineID DESC) g
WHERE ISNULL(i.Deleted, 0) = 0 AND ISNULL(i.NonStockItem, 0) = 0 AND ISNULL(i.LabourItem, 0) = 0
  AND (" + Blank("i.Supplier") + @" OR LTRIM(RTRIM(i.Supplier)) = '0'
       OR NOT EXISTS (SELECT 1 FROM dbo.Supplier s WHERE s.SupplierNumber = i.Supplier))
ORDER BY CASE WHEN g.SupplierNumber IS NULL THEN 1 ELSE 0 END, ISNULL(i.OnHandQty, 0) * ISNULL(i.LastReceivedCost, 0) DESC, i.PartNumber"
            };

            // LastSale is the latest ClosedDate, or InvoiceDate when ClosedDate is NULL, over
            // closed, non-cancelled invoice lines selling a positive quantity. A LastSellingDate
            // before the day after the never-sold date is treated as that marker. Dates are
            // compared by day, so the time of day never creates a row. A never-sold item is listed
            // only when its date is on or after both the day after the marker and the first
            // invoice. If InvoiceHeader is empty, @FirstInvoice is NULL and that case never fires.
            // ShouldBe is the last sale's date, or the never-sold date.
            yield return new IntegrityCheck
            {
                Code = "ITM03",
                Area = "Codes",
                Name = "Last selling date agrees with the sales",
                Description =
                    "1 Jan 2000 is Melvinix's \"never sold\" date (TelvoZo shortcoming 3.8). A row here is an item whose last selling date disagrees with its invoices: blank, \"never sold\" although it sold, " +
                    "earlier than its last sale, or a date since the first invoice in this database although it never sold (items created by imports, branch sync and colour/size screens were given the day they were made). " +
                    "Dates before the first invoice are left: those sales may be in an older system. Aged and redundant stock reports read this date. Fix Selected sets ShouldBe: the last invoice date, or 1 Jan 2000 when it never sold. " +
                    "Only closed, not cancelled invoices that sell the item (quantity above 0) count as sales, dated when they closed: the till sets the date when it closes an invoice, so open (unpaid) invoices are no sale yet. " +
                    "Since 2026-12-06 MyBonus/Agri redemption invoices, which are saved closed without the till, set it too, and a minus line on the till no longer sets it. New items get 1 Jan 2000 since 2026-12-03; most 'never sold, but has a date' rows were made before that.",
                Sql = @"
DECLARE @FirstInvoice datetime = (SELECT MIN(InvoiceDate) FROM dbo.InvoiceHeader);
SELECT i.PartNumber, i.Description, i.LastSellingDate, s.LastSale,
       ISNULL(CAST(s.LastSale AS date), '2000-01-01') AS ShouldBe,
       CASE WHEN i.LastSellingDate IS NULL THEN 'blank'
            WHEN s.LastSale IS NOT NULL AND i.LastSellingDate < '2000-01-02' THEN 'never sold, but it sold'
            WHEN s.LastSale IS NOT NULL THEN 'earlier than its last sale'
            ELSE 'never sold, but has a date' END AS Problem
FROM dbo.Inventory i
LEFT JOIN (SELECT l.PartNumber, MAX(ISNULL(h.ClosedDate, h.InvoiceDate)) AS LastSale
           FROM dbo.InvoiceLine l JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber
           WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND l.Quantity > 0
           GROUP BY l.PartNumber) s ON s.PartNumber = i.PartNumber
WHERE ISNULL(i.Deleted, 0) = 0
  AND (i.LastSellingDate IS NULL
       OR (s.LastSale IS NOT NULL AND CAST(i.LastSellingDate AS date) < CAST(s.LastSale AS date))
       OR (s.LastSale IS NULL AND i.LastSellingDate >= '2000-01-02' AND i.LastSellingDate >= @FirstInvoice))
ORDER BY Problem, i.PartNumber"
            };

            // A NULL barcode counts as blank, the same as spaces. There is no Deleted filter here,
            // so deleted items without a barcode are listed too.
            yield return new IntegrityCheck
            {
                Code = "ITM04",
                Area = "Codes",
                Name = "Items have a barcode",
                Description = "Labels and scanning at the till use the barcode. A row here is an item with no barcode. " +
                    "Since 2026-12-04 saving a new item without one asks first. Open the item and use Create Barcode or Change Barcode.",
                Sql = @"
SELECT LTRIM(RTRIM(PartNumber)) AS PartNumber, Description, InventoryGroup
FROM dbo.Inventory
WHERE LTRIM(RTRIM(ISNULL(Barcode, ''))) = ''
ORDER BY PartNumber"
            };

            // Joins the three spelling queries with UNION ALL, so the final ORDER BY sorts the
            // combined rows. The Kind literals Group, Type and Brand match those in the Change
            // keys, so ticked rows can be passed to MergeSpellingsSql with the same kind and
            // column.
            yield return new IntegrityCheck
            {
                Code = "COD01",
                Area = "Codes",
                Name = "One spelling per group, type and brand",
                Description = "Groups, types and brands spelt more than one way (case, spaces or punctuation, e.g. \"Optics\" and \"OPTICS\"), so reports show them as separate groups, types or brands " +
                    "(TelvoZo shortcoming 3.4). Each row is a spelling to change to KeepAs, the spelling most items use. Fix Selected changes the items (Inventory Code Maintenance merges them too); " +
                    "the item screen now offers the spelling in use, and since 2026-12-06 imports (IBT import, supplier price lists, custom import, dashboard import) take the spelling items already use for the same name.",
                Sql = SpellingsSql("Group", "InventoryGroup") + @"
UNION ALL" + SpellingsSql("Type", "InventoryType") + @"
UNION ALL" + SpellingsSql("Brand", "InventoryCategory") + @"
ORDER BY Kind, KeepAs, Spelling"
            };

            // #Merged is dropped first so the check can run again in one session. It holds trimmed
            // alt codes that are no longer item codes, and when one alt code points to several
            // items MAX picks a single KeptAs. DATABASE_DEFAULT collation on #Merged and in the
            // join stops tempdb's collation from clashing with the user tables. The catalog query
            // builds one counting SELECT per dbo base-table text column named like PartNumber or
            // ItemCode, minus the excluded names, joined with UNION ALL. If no column qualifies,
            // an empty result with the same columns is returned.
            yield return new IntegrityCheck
            {
                Code = "MRG01",
                Area = "Codes",
                Name = "Merged item codes still in use",
                Description = "When an item is merged into another, everything that refers to it moves to the kept item and the old code is listed in InventoryAltNumbers. " +
                    "A row here is a table that still uses such a code (listed there, but no longer an item), so its stock, history or documents don't show on the item it now belongs to (KeptAs). " +
                    "The old merge missed many tables (fixed 23 Nov 2026, ItemMerge). Some listed codes may be alternative codes rather than merges: check KeptAs before moving them with Inventory Integrity > merged items.",
                RequiresSql = "SELECT CASE WHEN OBJECT_ID('dbo.InventoryAltNumbers', 'U') IS NULL THEN 0 ELSE 1 END",
                Sql = @"
IF OBJECT_ID('tempdb..#Merged') IS NOT NULL DROP TABLE #Merged;
SELECT LTRIM(RTRIM(a.AltPartNumber)) COLLATE DATABASE_DEFAULT AS Code, MAX(a.PartNumber) COLLATE DATABASE_DEFAULT AS KeptAs
INTO #Merged
FROM dbo.InventoryAltNumbers a
WHERE ISNULL(LTRIM(RTRIM(a.AltPartNumber)), '') <> ''
  AND NOT EXISTS (SELECT 1 FROM dbo.Inventory i WHERE i.PartNumber = a.AltPartNumber)
GROUP BY LTRIM(RTRIM(a.AltPartNumber));

DECLARE @sql nvarchar(max) = N'';
SELECT @sql = @sql + CASE WHEN @sql = N'' THEN N'' ELSE N' UNION ALL ' END +
       N'SELECT N''' + REPLACE(c.TABLE_NAME, '''', '''''') + N''' AS TableName, N''' + c.COLUMN_NAME + N''' AS ColumnName, ' +
       N'm.Code AS MergedCode, m.KeptAs, COUNT(*) AS Rows FROM dbo.' + QUOTENAME(c.TABLE_NAME) + N' x JOIN #Merged m ON m.Code = x.' +
       QUOTENAME(c.COLUMN_NAME) + N' COLLATE DATABASE_DEFAULT GROUP BY m.Code, m.KeptAs'
FROM INFORMATION_SCHEMA.COLUMNS c
JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME AND t.TABLE_TYPE = 'BASE TABLE'
WHERE c.TABLE_SCHEMA = 'dbo'
  AND c.DATA_TYPE IN ('nvarchar', 'varchar', 'nchar', 'char')
  AND (c.COLUMN_NAME LIKE '%PartNumber%' OR c.COLUMN_NAME LIKE '%ItemCode%')
  AND c.COLUMN_NAME NOT LIKE '%Alias%' AND c.COLUMN_NAME NOT LIKE '%Supp%' AND c.COLUMN_NAME NOT LIKE '%Manufacturer%'
  AND c.COLUMN_NAME NOT LIKE '%Alt%' AND c.COLUMN_NAME NOT LIKE '%Old%' AND c.COLUMN_NAME NOT LIKE '%From%' AND c.COLUMN_NAME NOT LIKE '%Changed%'
  AND c.TABLE_NAME NOT IN ('Inventory', 'AuditTrail');

IF @sql = N''
    SELECT CAST(NULL AS nvarchar(128)) AS TableName, CAST(NULL AS nvarchar(128)) AS ColumnName, CAST(NULL AS nvarchar(255)) AS MergedCode,
           CAST(NULL AS nvarchar(255)) AS KeptAs, 0 AS Rows WHERE 1 = 0;
ELSE
BEGIN
    SET @sql = N'SELECT TableName, ColumnName, MergedCode, KeptAs, Rows FROM (' + @sql + N') r ORDER BY KeptAs, MergedCode, TableName';
    EXEC sp_executesql @sql;
END"
            };
        }
    }
}

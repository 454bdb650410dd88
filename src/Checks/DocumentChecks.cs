/*
 * Builds the catalogue of database integrity checks, each an IntegrityCheck carrying a code, an
 * area, a name, a description and the SQL text that lists the disagreeing records. All yields the
 * checks in a fixed order. The SQL is assembled from shared fragments: Alias and GrvShaped drop a
 * column expression into the AliasKey and GrvShapedKey templates, so every query blanks aliases
 * the same way and recognises GRV numbers by the same rule. SER01 reuses the temp-table batch in
 * SoldSerialsSql. Queries that mention @From and @To need the caller to bind both parameters; the
 * rest ignore the period and scan every row.
 */
using System.Collections.Generic;

namespace MiriVex.Checks
{
    /// <summary>
    /// Integrity checks over the documents saved to the database. For each one: what it
    /// compares, the query that finds what disagrees, and what a row in its result means.
    /// </summary>
    public static class DocumentChecks
    {
        /// <summary>
        /// The documents' line aliases are trimmed here, so a join on them does not depend on
        /// how wide the column that holds them is. A blank-or-'NA' alias is no alias at all, so
        /// both are blanked.
        /// </summary>
        private const string AliasKey = "CASE WHEN LTRIM(RTRIM(ISNULL({0}, ''))) IN ('', 'NA') THEN '' ELSE LTRIM(RTRIM({0})) END";

        /// <summary>
        /// A document number only counts when it's shaped like the GRV numbers in the database:
        /// its prefix occurs in the GRVs' own numbers, it has the length one of them used, and
        /// the rest is digits within their range. Otherwise a marker or another reference links
        /// to whichever GRV happens to share its letters and length.
        /// </summary>
        private const string GrvShapedKey =
            "EXISTS (SELECT 1 FROM (\r\n" +
            "        SELECT LEFT(GRVNumber, PATINDEX('%[0-9]%', GRVNumber + '0') - 1) AS Prefix, LEN(GRVNumber) AS Len,\r\n" +
            "               MIN(GRVNumber) AS Lo, MAX(GRVNumber) AS Hi\r\n" +
            "        FROM dbo.GRVHeader\r\n" +
            "        GROUP BY LEFT(GRVNumber, PATINDEX('%[0-9]%', GRVNumber + '0') - 1), LEN(GRVNumber)) sh\r\n" +
            "    WHERE sh.Prefix <> '' AND LEN({0}) = sh.Len AND LEFT({0}, LEN(sh.Prefix)) = sh.Prefix\r\n" +
            "      AND SUBSTRING({0}, LEN(sh.Prefix) + 1, 50) NOT LIKE '%[^0-9]%'\r\n" +
            "      AND {0} BETWEEN sh.Lo AND sh.Hi)";

        /// <summary>
        /// Returns the alias expression with the given column expression placed in both slots of
        /// the CASE. For example, a value of ' M ' gives 'M', while NULL, '' and ' NA ' all give
        /// ''. The queries pass the same argument in a SELECT list and in its GROUP BY. SQL Server
        /// needs the two expressions to match text for text, which is why the text is built here
        /// once rather than typed out again in each query.
        /// </summary>
        private static string Alias(string column)
        {
            // string.Format replaces every {0} in AliasKey, so one argument fills both the test
            // and the trimmed result. The argument must be a column expression valid in the query
            // it lands in, such as "il.AliasItemcode".
            return string.Format(AliasKey, column);
        }

        /// <summary>
        /// Returns an EXISTS predicate that is true only when the column looks like a real GRV
        /// number. Example: GRVHeader holds 'GRV00100' and 'GRV00950'. PATINDEX finds the first
        /// digit at position 4, so the prefix is 'GRV', the length is 8 and the range runs from
        /// 'GRV00100' to 'GRV00950'. 'GRV00500' passes. 'GRV0050X' fails the digits test, 'GRV1'
        /// fails the length test, and 'GRV00999' falls outside the range.
        /// </summary>
        private static string GrvShaped(string column)
        {
            // The template appends '0' before PATINDEX. A number with no digits then yields its
            // whole text as the prefix instead of a negative LEFT length. A number that starts
            // with a digit yields an empty prefix, which sh.Prefix <> '' throws out. BETWEEN
            // compares strings, which orders correctly here only because the prefix and the length
            // are already equal.
            return string.Format(GrvShapedKey, column);
        }

        /// <summary>
        /// The non-firearm serials that the latest closed invoice to sell them did not leave
        /// dispatched on it, put into #SER with the invoice and the date it closed.
        /// </summary>
        internal const string SoldSerialsSql =
            "\r\nSELECT s.ISID, s.PartNumber, s.SerialNumber, LTRIM(RTRIM(ISNULL(s.Objecttype, ''))) AS Status, s.Objectnumber,\r\n" +
            "       ISNULL(s.Dispatched, 0) AS Dispatched, s.ObjectReceived\r\n" +
            "INTO #S\r\n" +
            "FROM dbo.InventorySerialNumber s\r\n" +
            "WHERE ISNULL(s.FARegID, 0) <= 0;\r\n" +
            "\r\n" +
            "SELECT x.PartNumber, x.SerialNumber, x.InvoiceNumber, x.ClosedDate\r\n" +
            "INTO #Sold\r\n" +
            "FROM (SELECT i.PartNumber, i.SerialNumber, i.InvoiceNumber, h.ClosedDate,\r\n" +
            "             ROW_NUMBER() OVER (PARTITION BY i.PartNumber, i.SerialNumber ORDER BY h.ClosedDate DESC) AS rn\r\n" +
            "      FROM dbo.InvoiceSerials i\r\n" +
            "      JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = i.InvoiceNumber\r\n" +
            "      WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND ISNULL(i.FARegID, 0) <= 0) x\r\n" +
            "WHERE x.rn = 1;\r\n" +
            "\r\n" +
            "SELECT s.ISID, s.PartNumber, s.SerialNumber, s.Status, s.Objectnumber, s.Dispatched,\r\n" +
            "       d.InvoiceNumber AS SoldOn, d.ClosedDate AS SoldDate\r\n" +
            "INTO #SER\r\n" +
            "FROM #S s\r\n" +
            "JOIN #Sold d ON d.PartNumber = s.PartNumber AND d.SerialNumber = s.SerialNumber\r\n" +
            "WHERE NOT (s.Status = 'DISPATCHED' AND s.Dispatched = 1 AND s.Objectnumber = d.InvoiceNumber)\r\n" +
            "  -- Back in stock since: credited, received again, or on a new open invoice\r\n" +
            "  AND NOT EXISTS (SELECT 1 FROM dbo.CreditNoteSerials c JOIN dbo.CreditNoteHeader ch ON ch.CreditNoteNumber = c.CreditNoteNumber\r\n" +
            "                  WHERE c.PartNumber = s.PartNumber AND c.SerialNumber = s.SerialNumber AND ch.CreditNoteDate > d.ClosedDate)\r\n" +
            "  AND ISNULL(s.ObjectReceived, '19000101') <= d.ClosedDate\r\n" +
            "  AND s.Status <> 'OPENINVOICE';";

        /// <summary>
        /// All checks, in order. The queries that take a period report from @From to just
        /// before @To.
        /// </summary>
        public static IEnumerable<IntegrityCheck> All()
        {
            // The first of the yielded checks. Because All is an iterator, each enumeration builds
            // fresh IntegrityCheck objects in this order. CON01 lines up two per-invoice, item and
            // alias totals: what closed non-consignment invoices sold from consignment, and what
            // the register holds as INVOICE. The FULL OUTER JOIN keeps a total found on only one
            // side, with ISNULL turning the missing side into 0. For example, 3 sold with 2 in the
            // register gives a row of 3 and 2. The register side keeps only documents that exist
            // as non-consignment invoice headers. The invoice side filters by ClosedDate and the
            // register side by TransDate, so each half is limited by its own date.
            yield return new IntegrityCheck
            {
                Code = "CON01", Area = "Consignment",
                Name = "Invoice consignment records = consignment part of the lines",
                Description = "Every unit an invoice sold from consignment stock must be in the consignment register " +
                              "(type INVOICE), or the supplier isn't paid for it; and the register must hold no more than " +
                              "was sold. Compared per invoice, item and alias. Customer consignment invoices keep no " +
                              "supplier record and are left out, and so are the other documents the register keeps as " +
                              "INVOICE: customer consignment usage (CCI), transfers to a branch that is charged for the " +
                              "stock, and stocktake usage (ST). Register rows from before July 2024 were saved without " +
                              "the line's alias, so they show as two rows (one per alias); Fix Selected copies the alias " +
                              "from the invoice when its consignment line of the item is the only one.",
                Sql =
                    "\r\n" +
                    "SELECT COALESCE(l.InvoiceNumber, c.DocumentNo) AS InvoiceNumber, COALESCE(l.PartNumber, c.PartNumber) AS PartNumber,\r\n" +
                    "       COALESCE(l.A, c.A) AS Alias, ISNULL(l.ConsQty, 0) AS SoldFromConsignment, ISNULL(c.Qty, 0) AS InRegister\r\n" +
                    "FROM (SELECT il.InvoiceNumber, il.PartNumber, " + Alias("il.AliasItemcode") + " AS A, SUM(ISNULL(il.ConsQty, 0)) AS ConsQty\r\n" +
                    "      FROM dbo.InvoiceLine il JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = il.InvoiceNumber\r\n" +
                    "      WHERE h.TransactionClosed = 1 AND ISNULL(h.IsConsignment, 0) = 0 AND h.ClosedDate >= @From AND h.ClosedDate < @To\r\n" +
                    "        AND il.IsConsignment = 1 AND il.Quantity > 0\r\n" +
                    "      GROUP BY il.InvoiceNumber, il.PartNumber, " + Alias("il.AliasItemcode") + ") l\r\n" +
                    "FULL OUTER JOIN\r\n" +
                    "     (SELECT c.DocumentNo, c.PartNumber, " + Alias("c.AliasItemcode") + " AS A, SUM(c.TransQty) AS Qty\r\n" +
                    "      FROM dbo.Consignments c\r\n" +
                    "      WHERE c.DocType = 'INVOICE' AND c.TransDate >= @From AND c.TransDate < @To\r\n" +
                    "        AND EXISTS (SELECT 1 FROM dbo.InvoiceHeader x WHERE x.InvoiceNumber = c.DocumentNo AND ISNULL(x.IsConsignment, 0) = 0)\r\n" +
                    "      GROUP BY c.DocumentNo, c.PartNumber, " + Alias("c.AliasItemcode") + ") c\r\n" +
                    "  ON c.DocumentNo = l.InvoiceNumber AND c.PartNumber = l.PartNumber AND c.A = l.A\r\n" +
                    "WHERE ABS(ISNULL(l.ConsQty, 0) - ISNULL(c.Qty, 0)) > 0.0001\r\n" +
                    "ORDER BY 1, 2, 3"
            };

            // CON02 compares each register total with the share of the invoice line's discounted
            // total that belongs to the consignment units: Discounted Total × ConsQty ÷ Quantity,
            // summed per invoice, item and alias. For example, a line of 4 units with 1 from
            // consignment and a total of 100 expects 25. The inner JOIN reports only pairs present
            // on both sides, so missing records are left to CON01. Only the register side is
            // limited to the period. A difference must exceed 0.05 to count.
            yield return new IntegrityCheck
            {
                Code = "CON02", Area = "Consignment",
                Name = "Invoice consignment records carry the consignment part's sale value",
                Description = "An invoice line split between own and consignment stock used to record the whole line's sale " +
                              "value against the consignment units (1 unit selling for 58 instead of 29; fixed 21 Nov 2026). " +
                              "The cost (InvCost) was right. Shows the recorded and the expected sale value.",
                Sql =
                    "\r\n" +
                    "SELECT c.DocumentNo AS InvoiceNumber, c.PartNumber, c.A AS Alias, c.Qty AS ConsignmentQty, c.Total AS RecordedSaleValue,\r\n" +
                    "       ROUND(l.Value, 2) AS ExpectedSaleValue\r\n" +
                    "FROM (SELECT DocumentNo, PartNumber, " + Alias("AliasItemcode") + " AS A, SUM(TransQty) AS Qty, SUM(TransTotal) AS Total\r\n" +
                    "      FROM dbo.Consignments WHERE DocType = 'INVOICE' AND TransDate >= @From AND TransDate < @To\r\n" +
                    "      GROUP BY DocumentNo, PartNumber, " + Alias("AliasItemcode") + ") c\r\n" +
                    "JOIN (SELECT il.InvoiceNumber, il.PartNumber, " + Alias("il.AliasItemcode") + " AS A,\r\n" +
                    "             SUM(CASE WHEN il.Quantity <> 0 THEN il.[Discounted Total] * ISNULL(il.ConsQty, 0) / il.Quantity ELSE 0 END) AS Value\r\n" +
                    "      FROM dbo.InvoiceLine il\r\n" +
                    "      WHERE il.IsConsignment = 1 AND il.Quantity > 0\r\n" +
                    "      GROUP BY il.InvoiceNumber, il.PartNumber, " + Alias("il.AliasItemcode") + ") l\r\n" +
                    "  ON l.InvoiceNumber = c.DocumentNo AND l.PartNumber = c.PartNumber AND l.A = c.A\r\n" +
                    "WHERE ABS(c.Total - l.Value) > 0.05\r\n" +
                    "ORDER BY 1, 2, 3"
            };

            // CON03 lays out GRV totals against register totals like CON01, here per GRV, item and
            // alias. GRVs count when flagged consignment and delivered in the period; register
            // rows count when of type GRV and dated in the period. Note is filled only when the
            // GRV side is missing and no GRVHeader with that number exists at all. A register row
            // whose GRV still exists but falls outside the period, is not flagged consignment or
            // received nothing shows with Received 0 and a blank Note.
            yield return new IntegrityCheck
            {
                Code = "CON03", Area = "Consignment",
                Name = "GRV consignment records = consignment GRV lines",
                Description = "A consignment GRV must put each received unit in the consignment register (type GRV), " +
                              "and a cancelled GRV must take its records out again. A row with no GRV quantity is a " +
                              "record left by a GRV that no longer exists.",
                Sql =
                    "\r\n" +
                    "SELECT COALESCE(g.GRVNumber, c.DocumentNo) AS GRVNumber, COALESCE(g.PartNumber, c.PartNumber) AS PartNumber,\r\n" +
                    "       COALESCE(g.A, c.A) AS Alias, ISNULL(g.Qty, 0) AS Received, ISNULL(c.Qty, 0) AS InRegister,\r\n" +
                    "       CASE WHEN g.GRVNumber IS NULL AND NOT EXISTS (SELECT 1 FROM dbo.GRVHeader x WHERE x.GRVNumber = c.DocumentNo) THEN 'GRV no longer exists' ELSE '' END AS Note\r\n" +
                    "FROM (SELECT gl.GRVNumber, gl.PartNumber, " + Alias("gl.AliasItemcode") + " AS A, SUM(gl.Qty) AS Qty\r\n" +
                    "      FROM dbo.GRVLine gl JOIN dbo.GRVHeader h ON h.GRVNumber = gl.GRVNumber\r\n" +
                    "      WHERE h.IsConsignment = 1 AND h.DeliveryDate >= @From AND h.DeliveryDate < @To AND gl.Qty > 0\r\n" +
                    "      GROUP BY gl.GRVNumber, gl.PartNumber, " + Alias("gl.AliasItemcode") + ") g\r\n" +
                    "FULL OUTER JOIN\r\n" +
                    "     (SELECT c.DocumentNo, c.PartNumber, " + Alias("c.AliasItemcode") + " AS A, SUM(c.TransQty) AS Qty\r\n" +
                    "      FROM dbo.Consignments c\r\n" +
                    "      WHERE c.DocType = 'GRV' AND c.TransDate >= @From AND c.TransDate < @To\r\n" +
                    "      GROUP BY c.DocumentNo, c.PartNumber, " + Alias("c.AliasItemcode") + ") c\r\n" +
                    "  ON c.DocumentNo = g.GRVNumber AND c.PartNumber = g.PartNumber AND c.A = g.A\r\n" +
                    "WHERE ABS(ISNULL(g.Qty, 0) - ISNULL(c.Qty, 0)) > 0.0001\r\n" +
                    "ORDER BY 1, 2, 3"
            };

            // GRV01 lists AccountsPayable rows that name a GRV number for which no header exists.
            // Rows with the listed marker values or the import-cost flag never count, and
            // GrvShaped also drops references that don't look like a GRV number. There is no
            // period filter, so every such row in the database shows, newest GRVDate first.
            yield return new IntegrityCheck
            {
                Code = "GRV01", Area = "GRVs",
                Name = "No supplier invoices for GRVs that no longer exist",
                Description = "Cancelling a GRV removes its supplier invoice (accounts payable). A row here is a " +
                              "supplier invoice whose GRV is gone, so the supplier's balance still includes it.",
                Sql =
                    "\r\n" +
                    "SELECT ap.ID, ap.SupplierNumber, ap.GRVNumber, ap.GRVDate, ap.SupInvNo, ap.SupInvTotal, ap.AmountPaid, ap.Balance\r\n" +
                    "FROM dbo.AccountsPayable ap\r\n" +
                    "WHERE ISNULL(LTRIM(RTRIM(ap.GRVNumber)), '') NOT IN ('', 'POPO', 'NA', '0')\r\n" +
                    "  AND ISNULL(ap.IsImportCost, 0) = 0\r\n" +
                    "  AND " + GrvShaped("ap.GRVNumber") + "\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.GRVHeader h WHERE h.GRVNumber = ap.GRVNumber)\r\n" +
                    "ORDER BY ap.GRVDate DESC"
            };

            // GRV02 treats a serial as still in stock when Objecttype is blank, GRV or NONE and
            // Dispatched is not set. Of those, it lists every serial whose GRVNumber passes
            // GrvShaped but has no GRVHeader. Marker values are excluded first. There is no period
            // filter, and rows are sorted by item, then serial.
            yield return new IntegrityCheck
            {
                Code = "GRV02", Area = "GRVs",
                Name = "No serial numbers in stock from GRVs that no longer exist",
                Description = "Cancelling a GRV removes the serial numbers it received. A row here is a serial " +
                              "number still in stock (received, not sold or dispatched) whose GRV is gone.",
                Sql =
                    "\r\n" +
                    "SELECT s.ISID, s.PartNumber, s.SerialNumber, s.Warehouse, s.GRVNumber, s.Objecttype, s.Objectnumber, s.FARegID\r\n" +
                    "FROM dbo.InventorySerialNumber s\r\n" +
                    "WHERE ISNULL(LTRIM(RTRIM(s.GRVNumber)), '') NOT IN ('', 'NA', '0')\r\n" +
                    "  AND ISNULL(s.Objecttype, '') IN ('', 'GRV', 'NONE')\r\n" +
                    "  AND ISNULL(s.Dispatched, 0) = 0\r\n" +
                    "  AND " + GrvShaped("s.GRVNumber") + "\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.GRVHeader h WHERE h.GRVNumber = s.GRVNumber)\r\n" +
                    "ORDER BY s.PartNumber, s.SerialNumber"
            };

            // GRV03 first keeps, in PO, each order and item that has more than one non-alias line
            // with a positive quantity. G then counts, per GRV and item, the lines that received
            // something. A row appears when a GRV has fewer lines of the item than its order. For
            // example, an order with lines of 5, 5 and 2 (Ordered 12) and a GRV with one line of 5
            // gives 1 < 3. Each GRV is compared with the whole order on its own, and GRVsOnOrder
            // shows how many GRVs the order has.
            yield return new IntegrityCheck
            {
                Code = "GRV03", Area = "GRVs",
                Name = "GRVs received every line of an item the order had more than once",
                Description = "When a purchase order had the same item on more than one line, the GRV saved only " +
                              "the first line (fixed 2026-12-04), so the other lines' stock was never received. " +
                              "A row here is a GRV with fewer lines of an item than its order. Received is what the " +
                              "GRV took in; compare it with what was delivered. A second line received as 0 also shows here.",
                Sql =
                    "\r\n" +
                    "WITH PO AS (SELECT OL.OrderNumber, OL.PartNumber, COUNT(*) AS POLines, SUM(OL.Quantity) AS Ordered\r\n" +
                    "            FROM dbo.OrderLine OL WHERE ISNULL(OL.IsAlias, 0) = 0 AND OL.Quantity > 0\r\n" +
                    "            GROUP BY OL.OrderNumber, OL.PartNumber HAVING COUNT(*) > 1),\r\n" +
                    "G AS (SELECT GH.GRVNumber, GH.DeliveryDate, GH.OrderNumber, GH.SupplierName, GL.PartNumber, COUNT(*) AS GRVLines, SUM(GL.Qty) AS Received\r\n" +
                    "      FROM dbo.GRVHeader GH JOIN dbo.GRVLine GL ON GL.GRVNumber = GH.GRVNumber\r\n" +
                    "      WHERE ISNULL(GL.IsAlias, 0) = 0 AND GL.Qty > 0\r\n" +
                    "      GROUP BY GH.GRVNumber, GH.DeliveryDate, GH.OrderNumber, GH.SupplierName, GL.PartNumber)\r\n" +
                    "SELECT G.GRVNumber, G.DeliveryDate, G.OrderNumber, G.SupplierName, G.PartNumber, PO.POLines, G.GRVLines, PO.Ordered, G.Received,\r\n" +
                    "       (SELECT COUNT(*) FROM dbo.GRVHeader X WHERE X.OrderNumber = G.OrderNumber) AS GRVsOnOrder\r\n" +
                    "FROM PO JOIN G ON G.OrderNumber = PO.OrderNumber AND G.PartNumber = PO.PartNumber\r\n" +
                    "WHERE G.GRVLines < PO.POLines\r\n" +
                    "ORDER BY G.DeliveryDate DESC"
            };

            // CCV01 takes, for each closed CCV with a nonzero Inclusive, its summed line totals
            // and its matching supplier journal rows through OUTER APPLY. An aggregate there
            // always returns one row, so Rows is 0 when nothing matches. Problem names only the
            // first failing test, in the CASE's order. For example, 100.00 + 15.00 against 115.01
            // differs by 0.01, more than 0.004, so it is reported unless a journal test failed
            // first. Inclusive is shown to three decimals so that a fraction of a cent is visible.
            yield return new IntegrityCheck
            {
                Code = "CCV01", Area = "GRVs",
                Name = "CCVs balance to the cent with their lines and the supplier journal",
                Description = "A saved CCV (not consignment, not cancelled) must have Exclusive + VAT = Inclusive, its lines " +
                              "must add up to Exclusive, and the supplier journal must hold exactly one 'CCV -' row for it, for " +
                              "the Inclusive amount. MelvinixAccN posts the header amounts, so any difference here puts the creditors " +
                              "control out against the supplier journal. The inclusive used to be rounded from the unrounded VAT " +
                              "(a cent off; fixed 2026-12-04); two journal rows means the CCV was posted to the supplier twice.",
                Sql =
                    "\r\n" +
                    "SELECT h.CCVNumber, h.CCVDate, h.CCVType, h.SupplierNumber, h.Processed,\r\n" +
                    "       CAST(h.Exclusive AS decimal(19,2)) AS Exclusive, CAST(h.VAT AS decimal(19,2)) AS VAT, CAST(h.Inclusive AS decimal(19,3)) AS Inclusive,\r\n" +
                    "       CAST(l.LineTotal AS decimal(19,2)) AS LineTotal, CAST(j.Amount AS decimal(19,2)) AS JournalAmount, ISNULL(j.Rows, 0) AS JournalRows,\r\n" +
                    "       CASE WHEN ISNULL(j.Rows, 0) = 0 THEN 'No supplier journal'\r\n" +
                    "            WHEN j.Rows > 1 THEN 'In the supplier journal ' + CAST(j.Rows AS varchar(10)) + ' times'\r\n" +
                    "            WHEN ABS(j.Amount - h.Inclusive) > 0.004 THEN 'Journal differs from Inclusive'\r\n" +
                    "            WHEN ABS(ISNULL(h.Exclusive, 0) + ISNULL(h.VAT, 0) - ISNULL(h.Inclusive, 0)) > 0.004 THEN 'Exclusive + VAT <> Inclusive'\r\n" +
                    "            ELSE 'Lines <> Exclusive' END AS Problem\r\n" +
                    "FROM dbo.CCVHeader h\r\n" +
                    "OUTER APPLY (SELECT SUM(x.Total) AS LineTotal FROM dbo.CCVLine x WHERE x.CCVNumber = h.CCVNumber) l\r\n" +
                    "OUTER APPLY (SELECT SUM(sj.Amount) AS Amount, COUNT(*) AS Rows FROM dbo.SupplierJournal sj\r\n" +
                    "             WHERE sj.RefInv = h.CCVNumber AND sj.Supplier = h.SupplierNumber AND sj.JournalDesc LIKE 'CCV -%') j\r\n" +
                    "WHERE h.TransactionClosed = 1 AND ISNULL(h.IsConsignment, 0) = 0 AND ISNULL(h.DISPNotePrinted, 0) = 0 AND ISNULL(h.Inclusive, 0) <> 0\r\n" +
                    "  AND (ISNULL(j.Rows, 0) <> 1\r\n" +
                    "       OR ABS(ISNULL(j.Amount, 0) - h.Inclusive) > 0.004\r\n" +
                    "       OR ABS(ISNULL(h.Exclusive, 0) + ISNULL(h.VAT, 0) - ISNULL(h.Inclusive, 0)) > 0.004\r\n" +
                    "       OR ABS(ISNULL(h.Exclusive, 0) - ISNULL(l.LineTotal, 0)) > 0.004)\r\n" +
                    "ORDER BY h.CCVDate DESC"
            };

            // PAY01 joins each consignment GRV to its AccountsPayable rows and reports rows whose
            // SupInvTotal is more than 0.005 from zero. Import-cost rows are ignored. A GRV with
            // several such rows appears once per row. There is no period filter, and rows are
            // sorted by delivery date, newest first.
            yield return new IntegrityCheck
            {
                Code = "PAY01", Area = "Payables",
                Name = "Consignment GRVs carry no supplier invoice amount",
                Description = "Consignment stock is paid for when it is sold (the consignment register), not when it " +
                              "is received. A consignment GRV whose supplier invoice has an amount makes the supplier's " +
                              "balance count it twice.",
                Sql =
                    "\r\n" +
                    "SELECT h.GRVNumber, h.DeliveryDate, h.SupplierNumber, ap.SupInvNo, ap.SupInvTotal\r\n" +
                    "FROM dbo.GRVHeader h JOIN dbo.AccountsPayable ap ON ap.GRVNumber = h.GRVNumber\r\n" +
                    "WHERE h.IsConsignment = 1 AND ABS(ISNULL(ap.SupInvTotal, 0)) > 0.005 AND ISNULL(ap.IsImportCost, 0) = 0\r\n" +
                    "ORDER BY h.DeliveryDate DESC"
            };

            // PAY02 reports GRVs in the period that are not consignment, carry a nonzero Inclusive
            // and have no AccountsPayable row at all. The LEFT JOIN keeps a GRV whose supplier is
            // missing from Supplier: IsBranch is then NULL, counted as 0, so such a GRV is still
            // checked rather than dropped.
            yield return new IntegrityCheck
            {
                Code = "PAY02", Area = "Payables",
                Name = "Own-stock GRVs have a supplier invoice",
                Description = "Saving a GRV asks for the supplier's invoice (accounts payable). A GRV without one is " +
                              "missing from the supplier's balance and statement. Transfers from another branch are left out.",
                Sql =
                    "\r\n" +
                    "SELECT h.GRVNumber, h.DeliveryDate, h.SupplierNumber, h.SupplierName, h.Exclusive, h.Inclusive\r\n" +
                    "FROM dbo.GRVHeader h\r\n" +
                    "LEFT JOIN dbo.Supplier s ON s.SupplierNumber = h.SupplierNumber\r\n" +
                    "WHERE ISNULL(h.IsConsignment, 0) = 0 AND h.DeliveryDate >= @From AND h.DeliveryDate < @To\r\n" +
                    "  AND ISNULL(s.IsBranch, 0) = 0 AND ABS(ISNULL(h.Inclusive, 0)) > 0.005\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.AccountsPayable ap WHERE ap.GRVNumber = h.GRVNumber)\r\n" +
                    "ORDER BY h.DeliveryDate DESC"
            };

            // PAY03 takes supplier invoices in the period, dated by SupInvDate, that name a
            // real-looking GRV reference and have an amount. It reports those with no
            // SupplierJournal row whose Reference equals the GRV number. Any journal row with that
            // reference satisfies the test, whatever its supplier or amount, so this check finds
            // only invoices missing from the journal entirely.
            yield return new IntegrityCheck
            {
                Code = "PAY03", Area = "Payables",
                Name = "Supplier invoices are in the supplier journal",
                Description = "Every supplier invoice for a GRV must have its line in the supplier journal " +
                              "(reference = the GRV number), which the supplier statement and balance are built from.",
                Sql =
                    "\r\n" +
                    "SELECT ap.ID, ap.SupplierNumber, ap.GRVNumber, ap.SupInvNo, ap.SupInvDate, ap.SupInvTotal\r\n" +
                    "FROM dbo.AccountsPayable ap\r\n" +
                    "WHERE ISNULL(LTRIM(RTRIM(ap.GRVNumber)), '') NOT IN ('', 'POPO', 'NA', '0')\r\n" +
                    "  AND ISNULL(ap.IsImportCost, 0) = 0 AND ABS(ISNULL(ap.SupInvTotal, 0)) > 0.005\r\n" +
                    "  AND ap.SupInvDate >= @From AND ap.SupInvDate < @To\r\n" +
                    "  AND " + GrvShaped("ap.GRVNumber") + "\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.SupplierJournal j WHERE j.Reference = ap.GRVNumber)\r\n" +
                    "ORDER BY ap.SupInvDate DESC"
            };

            // CRN01 groups invoice lines per invoice, item and alias, and compares the summed
            // CreditQty with the summed Quantity. For example, two lines selling 2 and 1 with a
            // credit of 3 booked on the first line give Sold 3 and Credited 3, so no row appears,
            // although the first line alone is over. A credit of 4 would exceed 3 + 0.0001 and
            // show. There is no period filter.
            yield return new IntegrityCheck
            {
                Code = "CRN01", Area = "Credits",
                Name = "No item credited for more than the invoice sold",
                Description = "What an invoice's lines of an item have been credited (credit notes and credit exchanges) " +
                              "can't be more than they sold. A row here means more came back on credit than was sold, or " +
                              "credit exchanges added the credit to every line of the item (fixed); the credited quantity " +
                              "then blocks or allows further credits wrongly. Compared per invoice and item, because older " +
                              "credits booked the whole credit on the item's first line.",
                Sql =
                    "\r\n" +
                    "SELECT h.InvoiceNumber, h.ClosedDate, h.CustomerNumber, l.PartNumber, l.A AS AliasItemcode, l.Lines, l.Sold, l.Credited\r\n" +
                    "FROM (SELECT InvoiceNumber, PartNumber, " + Alias("AliasItemcode") + " AS A, COUNT(*) AS Lines,\r\n" +
                    "             SUM(Quantity) AS Sold, SUM(ISNULL(CreditQty, 0)) AS Credited\r\n" +
                    "      FROM dbo.InvoiceLine WHERE Quantity > 0\r\n" +
                    "      GROUP BY InvoiceNumber, PartNumber, " + Alias("AliasItemcode") + ") l\r\n" +
                    "JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber\r\n" +
                    "WHERE l.Credited > l.Sold + 0.0001\r\n" +
                    "ORDER BY h.ClosedDate DESC"
            };

            // SER01 runs SoldSerialsSql and then reads #SER. The batch must run as one piece: the
            // temp tables belong to that session and the final SELECT depends on them. #S takes
            // the non-firearm serials (FARegID zero or empty), and #Sold keeps each serial's
            // latest closed, uncancelled invoice through ROW_NUMBER. #SER drops serials already
            // DISPATCHED on that invoice. It also drops those credited after it closed, those
            // received after it closed and those now on an open invoice. A missing received date
            // counts as before the close.
            yield return new IntegrityCheck
            {
                Code = "SER01", Area = "Serials",
                Name = "Sold non-firearm serials are dispatched",
                Description = "A serialised item that is not a firearm (scope, optics, ...) is handed over with the " +
                              "sale, so closing its invoice sets it to DISPATCHED on that invoice. A row here is one " +
                              "its latest invoice sold that still looks in stock (GRV), sold but not dispatched, or on " +
                              "the wrong document. Removing a serial line from an invoice used to put every non-firearm " +
                              "serial back to GRV (all on one invoice number), so sold scopes could be sold again. The " +
                              "fix sets them DISPATCHED on the invoice that sold them, dated when it closed.",
                Sql = SoldSerialsSql + "\r\nSELECT ISID, PartNumber, SerialNumber, Status, Objectnumber, Dispatched, SoldOn, SoldDate FROM #SER ORDER BY SoldDate DESC"
            };

            // FA01 reads the firearm inventory group from Parameters, using FIREARMS when it is
            // blank or missing. It counts a part's serials that are neither sold, dispatched,
            // returned nor flagged dispatched, across all warehouses. Difference is OnHand +
            // ConsOnHand − SerialsInStock. For example, 2 + 1 − 4 = −1, meaning one serial more
            // than the stock. A part with no serial rows gets 0 from ISNULL. The largest
            // differences come first, regardless of sign, and there is no period filter.
            yield return new IntegrityCheck
            {
                Code = "FA01", Area = "Serials",
                Name = "Firearm on-hand matches its serial numbers in stock",
                Description = "A firearm's on-hand quantity (own and consignment) must equal its serial numbers in " +
                              "stock: received and not sold, dispatched or returned to the supplier (Kestrel Audit " +
                              "shortcoming 4.2). A row here is a firearm that went minus or was zeroed while its " +
                              "serials stay unsold, or that shows stock without a serial. Double-click a row to open " +
                              "the item's firearm check, which corrects the serials or sets the on-hand from them. " +
                              "Manual stocktakes set firearms without their serials; since 2026-12-06 a count that " +
                              "would put a serialised item out of step with its serials is warned and needs a " +
                              "supervisor, as stock adjustments in item code maintenance already did.",
                Sql =
                    "\r\n" +
                    "DECLARE @G nvarchar(100) = ISNULL(NULLIF(LTRIM(RTRIM((SELECT TOP 1 FirearmsInvGroup FROM dbo.Parameters))), ''), 'FIREARMS');\r\n" +
                    "SELECT i.PartNumber, i.Description, ISNULL(i.OnHandQty, 0) AS OnHand, ISNULL(i.ConsOHQty, 0) AS ConsOnHand,\r\n" +
                    "       ISNULL(s.InStock, 0) AS SerialsInStock,\r\n" +
                    "       ISNULL(i.OnHandQty, 0) + ISNULL(i.ConsOHQty, 0) - ISNULL(s.InStock, 0) AS Difference\r\n" +
                    "FROM dbo.Inventory i\r\n" +
                    "LEFT JOIN (SELECT PartNumber, COUNT(*) AS InStock FROM dbo.InventorySerialNumber\r\n" +
                    "           WHERE ISNULL(Objecttype, '') NOT IN ('INVOICE', 'DISPATCHED', 'CCVRETURN') AND ISNULL(Dispatched, 0) = 0\r\n" +
                    "           GROUP BY PartNumber) s ON s.PartNumber = i.PartNumber\r\n" +
                    "WHERE i.InventoryGroup = @G\r\n" +
                    "  AND ABS(ISNULL(i.OnHandQty, 0) + ISNULL(i.ConsOHQty, 0) - ISNULL(s.InStock, 0)) > 0.0001\r\n" +
                    "ORDER BY ABS(ISNULL(i.OnHandQty, 0) + ISNULL(i.ConsOHQty, 0) - ISNULL(s.InStock, 0)) DESC, i.PartNumber"
            };

            // FA02 finds serials whose GRVNumber is the literal ETR and that were received in the
            // period. It expects an InventoryTransaction of type USED FIREARM IN numbered 'ETR '
            // followed by the serial's FARegID; for example, FARegID 57 expects 'ETR 57'. When
            // FARegID is NULL the concatenation is NULL and can match nothing, so the serial is
            // always listed.
            yield return new IntegrityCheck
            {
                Code = "FA02", Area = "Serials",
                Name = "Used firearms booked in have a stock movement",
                Description = "A used firearm booked in through Firearm Control (Receive Used Firearms) adds 1 to " +
                              "its item's stock without a GRV. Since 3 Dec 2026 the intake is recorded as a stock " +
                              "movement (USED FIREARM IN), naming the owner and, when the used-firearm supplier is " +
                              "enabled, the supplier invoice. Rows here are intakes in the period without one, so " +
                              "their stock looks unexplained (Kestrel Audit shortcoming 2.9). Storage and transfer " +
                              "firearms (TransStore) are held for their owner. Report only.",
                Sql =
                    "\r\nSELECT s.PartNumber, s.SerialNumber, s.AlternateSerialNumber AS RegNumber, s.FARegID, s.ObjectReceived, LTRIM(RTRIM(s.Warehouse)) AS Warehouse,\r\n" +
                    "       s.CostPrice, ISNULL(s.TransStore, 0) AS TransStore, s.Objecttype\r\n" +
                    "FROM dbo.InventorySerialNumber s\r\n" +
                    "WHERE s.GRVNumber = 'ETR' AND s.ObjectReceived >= @From AND s.ObjectReceived < @To\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryTransaction t\r\n" +
                    "                  WHERE t.TransactionType = N'USED FIREARM IN' AND t.TransactionNumber = 'ETR ' + CAST(s.FARegID AS nvarchar(20)))\r\n" +
                    "ORDER BY s.ObjectReceived DESC"
            };

            // SER02 trims alternate serial numbers, skips blank and NA, and keeps the numbers used
            // by more than one row. It then joins back so every row sharing such a number is
            // listed with the count in UsedTimes. Because of the trim, ' A1 ' and 'A1' count as
            // the same number. The ordering puts the rows of one number together, the earliest
            // received first.
            yield return new IntegrityCheck
            {
                Code = "SER02", Area = "Serials",
                Name = "Each alternate serial (register) number is used once",
                Description = "A serial number may occur more than once (two makers, or the same firearm received " +
                              "again), but each occurrence has its own alternate serial number, for a firearm its " +
                              "register number. A row here is a serial row whose alternate serial number another row " +
                              "also has (blank and NA are left out), usually the same firearm captured twice or a " +
                              "register number changed on every row of a serial number. Since 2026-12-06 GRV serials, " +
                              "manual and used-firearm capture and register number changes warn and don't save a " +
                              "number already used, and a register number change only changes its own row. Report " +
                              "only: open the firearm register to correct the number or remove the duplicate.",
                Sql =
                    "\r\nSELECT s.ISID, LTRIM(RTRIM(s.AlternateSerialNumber)) AS AlternateSerialNumber, s.SerialNumber, s.PartNumber, s.GRVNumber,\r\n" +
                    "       s.Objecttype, s.Objectnumber, s.ObjectReceived, s.FARegID, d.Rows AS UsedTimes\r\n" +
                    "FROM dbo.InventorySerialNumber s\r\n" +
                    "JOIN (SELECT LTRIM(RTRIM(AlternateSerialNumber)) AS Alt, COUNT(*) AS Rows FROM dbo.InventorySerialNumber\r\n" +
                    "      WHERE LTRIM(RTRIM(ISNULL(AlternateSerialNumber, ''))) NOT IN ('', 'NA')\r\n" +
                    "      GROUP BY LTRIM(RTRIM(AlternateSerialNumber)) HAVING COUNT(*) > 1) d\r\n" +
                    "  ON d.Alt = LTRIM(RTRIM(s.AlternateSerialNumber))\r\n" +
                    "ORDER BY d.Alt, s.ObjectReceived, s.ISID"
            };

            // SIZ01 takes minus lines in the period that name an alias. It skips invoices whose
            // notes start with Credit Exchange; the cast keeps only the first 40 characters,
            // enough for that test. A line is listed when no other invoice dated on or before it
            // sold the same item and alias in a positive quantity. For example, a size returned on
            // an invoice with no earlier sale of that size anywhere in the database shows.
            yield return new IntegrityCheck
            {
                Code = "SIZ01", Area = "Sizes",
                Name = "Sizes taken back on the till were sold here before",
                Description = "A size taken back as a minus line on an ordinary till invoice, instead of through " +
                              "Credit Exchange or a credit note, does not come from the customer's invoice. A row " +
                              "here is a size taken back that this branch had never sold before, usually the wrong " +
                              "size taken back, so one size goes plus and the size the customer had stays minus (Kestrel " +
                              "Audit shortcoming 2.6). Credit exchanges are left out: they take the size from the " +
                              "invoice. Since 2026-12-03 the till names the sizes taken back (and those never sold " +
                              "here) and a negative line is saved only with a supervisor's approval and a reason, " +
                              "written to the invoice notes and the audit trail (InvoiceNegativeApproved).",
                Sql =
                    "\r\nSELECT h.InvoiceNumber, h.InvoiceDate, h.CustomerNumber, l.PartNumber, l.AliasItemcode, l.Colour, l.Size, l.Quantity, l.Warehouse\r\n" +
                    "FROM dbo.InvoiceLine l JOIN dbo.InvoiceHeader h ON h.InvoiceNumber = l.InvoiceNumber\r\n" +
                    "WHERE l.Quantity < 0 AND ISNULL(LTRIM(RTRIM(l.AliasItemcode)), 'NA') NOT IN ('', 'NA')\r\n" +
                    "  AND h.InvoiceDate >= @From AND h.InvoiceDate < @To\r\n" +
                    "  AND CAST(ISNULL(h.Notes, '') AS nvarchar(40)) NOT LIKE 'Credit Exchange%'\r\n" +
                    "  AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceLine p JOIN dbo.InvoiceHeader ph ON ph.InvoiceNumber = p.InvoiceNumber\r\n" +
                    "                  WHERE p.PartNumber = l.PartNumber AND p.AliasItemcode = l.AliasItemcode AND p.Quantity > 0\r\n" +
                    "                    AND ph.InvoiceDate <= h.InvoiceDate AND p.InvoiceNumber <> l.InvoiceNumber)\r\n" +
                    "ORDER BY h.InvoiceDate DESC"
            };

            // CRN02 lists credit note lines that are either not marked as an alias or name a blank
            // or NA alias, but only for items that have at least one InventoryAlias row, meaning
            // items with sizes. A NULL IsAlias fails the first test and falls to the alias test.
            // There is no period filter, and rows are sorted newest credit note first.
            yield return new IntegrityCheck
            {
                Code = "CRN02", Area = "Credits",
                Name = "Credit notes of items with sizes name the size",
                Description = "A credit note puts the size it names back into stock. A line of an item that has " +
                              "sizes but names no size puts the item back without a size, so the item total and its " +
                              "sizes no longer agree (Kestrel Audit shortcoming 2.6, the credits that did not restock " +
                              "the size). A credit note from an invoice copies the invoice line's size. Before " +
                              "2026-12-06 a credit note without an invoice saved every line without a size, even a " +
                              "size scanned on its own barcode; now it keeps the scanned size, asks for the sizes " +
                              "when the item is scanned, puts the size back into the size's stock and warns before " +
                              "saving a line of an item with sizes that names no size.",
                Sql =
                    "\r\nSELECT h.CreditNoteNumber, h.CreditNoteDate, h.CustomerNumber, l.PartNumber, l.Description, l.Quantity, l.Warehouse, l.IsAlias, l.AliasItemcode\r\n" +
                    "FROM dbo.CreditNoteLine l JOIN dbo.CreditNoteHeader h ON h.CreditNoteNumber = l.CreditNoteNumber\r\n" +
                    "WHERE (l.IsAlias = 0 OR ISNULL(LTRIM(RTRIM(l.AliasItemcode)), 'NA') IN ('', 'NA'))\r\n" +
                    "  AND EXISTS (SELECT 1 FROM dbo.InventoryAlias a WHERE a.Itemcode = l.PartNumber)\r\n" +
                    "ORDER BY h.CreditNoteDate DESC"
            };
            // SIN01 rounds Exclusive and VAT to cents, requires their sum to match Inclusive, and
            // requires Inclusive itself to be in whole cents. For example, 86.956 and 13.043 round
            // to 100.00, so an Inclusive of 99.999 fails both tests. Journal rows can't be told
            // apart between invoices sharing a supplier and number. The window counts and sums
            // over those invoices (SameNumber, SameNumberInclusive) are therefore compared with
            // the journal as a whole. The journal amounts are negated before they are compared
            // with the positive Inclusive.
            yield return new IntegrityCheck
            {
                Code = "SIN01", Area = "Suppliers",
                Name = "Supplier invoices balance to the cent with their lines and the supplier journal",
                Description = "A non-stock supplier invoice must have Exclusive + VAT = Inclusive, its lines must add up to the " +
                              "Inclusive (line totals include VAT) and the supplier journal must hold one 'Non Stock Supplier Invoice' row " +
                              "per invoice with that number, for the Inclusive. MelvinixAccN posts the header, so any difference puts " +
                              "creditors control out against the supplier's account. Inclusive used to be rounded from the unrounded " +
                              "Exclusive + VAT (a cent off), and the invoice, its journal row and its accounts payable row were saved " +
                              "separately (fixed 2026-12-04).",
                Sql =
                    "\r\nWITH inv AS (\r\n" +
                    "    SELECT h.ID, h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber)) AS Number, h.InvoiceDate, h.Exclusive, h.VAT, h.Inclusive,\r\n" +
                    "           COUNT(*) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber))) AS SameNumber,\r\n" +
                    "           SUM(h.Inclusive) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber))) AS SameNumberInclusive\r\n" +
                    "    FROM dbo.SupplierInvoiceHeader h)\r\n" +
                    "SELECT h.ID AS SupplierInvoiceID, h.SupplierNumber, h.Number AS SupplierInvoiceNumber, CAST(h.InvoiceDate AS date) AS InvoiceDate,\r\n" +
                    "       CAST(h.Exclusive AS decimal(19,3)) AS Exclusive, CAST(h.VAT AS decimal(19,3)) AS VAT, CAST(h.Inclusive AS decimal(19,3)) AS Inclusive,\r\n" +
                    "       CAST(l.Lines AS decimal(19,3)) AS Lines, j.JournalRows, CAST(j.Journal AS decimal(19,2)) AS Journal,\r\n" +
                    "       CASE WHEN ABS(ROUND(h.Exclusive, 2) + ROUND(h.VAT, 2) - h.Inclusive) > 0.004 OR ABS(h.Inclusive - ROUND(h.Inclusive, 2)) > 0.0001 THEN 'Exclusive + VAT <> Inclusive'\r\n" +
                    "            WHEN ABS(ROUND(ISNULL(l.Lines, 0), 2) - ROUND(h.Inclusive, 2)) > 0.004 THEN 'Lines <> Inclusive'\r\n" +
                    "            WHEN j.JournalRows = 0 THEN 'Not on the supplier''s account'\r\n" +
                    "            WHEN j.JournalRows > h.SameNumber THEN 'On the supplier''s account more than once'\r\n" +
                    "            ELSE 'Supplier''s account amount differs' END AS Problem\r\n" +
                    "FROM inv h\r\n" +
                    "OUTER APPLY (SELECT SUM(l.Total) AS Lines FROM dbo.SupplierInvoiceLines l WHERE l.InvoiceID = h.ID) l\r\n" +
                    "OUTER APPLY (SELECT COUNT(*) AS JournalRows, SUM(-j.Amount) AS Journal FROM dbo.SupplierJournal j\r\n" +
                    "             WHERE j.Supplier = h.SupplierNumber AND LTRIM(RTRIM(j.RefInv)) = h.Number AND j.JournalType = N'Non Stock Supplier Invoice') j\r\n" +
                    "WHERE ABS(ROUND(h.Exclusive, 2) + ROUND(h.VAT, 2) - h.Inclusive) > 0.004 OR ABS(h.Inclusive - ROUND(h.Inclusive, 2)) > 0.0001\r\n" +
                    "   OR ABS(ROUND(ISNULL(l.Lines, 0), 2) - ROUND(h.Inclusive, 2)) > 0.004\r\n" +
                    "   OR j.JournalRows <> h.SameNumber OR ABS(ISNULL(j.Journal, 0) - h.SameNumberInclusive) > 0.004\r\n" +
                    "ORDER BY h.InvoiceDate DESC"
            };

            // SIN02 counts, per supplier and trimmed number, every capture (Times), and every
            // capture with the same amount rounded to cents (SameAmount). Each capture of a
            // repeated number is listed. For example, three captures of 100, 100 and 80 all show
            // Times 3, with SameAmountAgain 1, 1 and 0. There is no period filter.
            yield return new IntegrityCheck
            {
                Code = "SIN02", Area = "Suppliers",
                Name = "Supplier invoice numbers are captured once per supplier",
                Description = "The same supplier invoice number captured more than once for a supplier puts it on the supplier's account " +
                              "more than once. SameAmountAgain = 1 means another capture has the same amount, which is almost certainly a " +
                              "double capture; reverse it with a debit note. Some suppliers reuse a reference for different invoices; since " +
                              "2026-12-04 capturing a number again needs a supervisor and a reason.",
                Sql =
                    "\r\nWITH inv AS (\r\n" +
                    "    SELECT h.ID, h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber)) AS Number, h.InvoiceDate, h.Inclusive, h.ByUser,\r\n" +
                    "           COUNT(*) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber))) AS Times,\r\n" +
                    "           COUNT(*) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber)), ROUND(h.Inclusive, 2)) AS SameAmount\r\n" +
                    "    FROM dbo.SupplierInvoiceHeader h)\r\n" +
                    "SELECT ID AS SupplierInvoiceID, SupplierNumber, Number AS SupplierInvoiceNumber, CAST(InvoiceDate AS date) AS InvoiceDate,\r\n" +
                    "       CAST(Inclusive AS decimal(19,2)) AS Inclusive, ByUser, Times, CASE WHEN SameAmount > 1 THEN 1 ELSE 0 END AS SameAmountAgain\r\n" +
                    "FROM inv WHERE Times > 1\r\n" +
                    "ORDER BY SupplierNumber, Number, ID"
            };

            // SDN01 follows SIN01 per supplier and trimmed debit note number, and also counts
            // ZeroLines, the lines whose DebitQuantity is NULL or 0. Here the journal amounts are
            // summed without negation. A note with no lines gets 0 for Lines and fails the lines
            // test unless its Inclusive is zero, and its NULL ZeroLines never trips the zero-line
            // test. Problem reports the first failing test, in the CASE's order.
            yield return new IntegrityCheck
            {
                Code = "SDN01", Area = "Suppliers",
                Name = "Supplier debit notes balance to the cent with their lines and the supplier journal",
                Description = "A supplier debit note must have Exclusive + VAT = Inclusive, its lines must add up to the Inclusive, it may not " +
                              "have lines with nothing debited and the supplier journal must hold one 'Non Stock Debit Note' row for it. " +
                              "Saving removed the grid's current row instead of the lines with nothing debited, so debited lines were dropped " +
                              "and empty ones kept (fixed 2026-12-04). Debit note numbers used more than once are listed by NUM01.",
                Sql =
                    "\r\nWITH dn AS (\r\n" +
                    "    SELECT h.ID, h.SupplierNumber, LTRIM(RTRIM(h.DebitNoteNumber)) AS Number, h.SupplierInvoiceID, h.SupplierInvoiceNumber, h.DebitNoteDate,\r\n" +
                    "           h.Exclusive, h.VAT, h.Inclusive,\r\n" +
                    "           COUNT(*) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.DebitNoteNumber))) AS SameNumber,\r\n" +
                    "           SUM(h.Inclusive) OVER (PARTITION BY h.SupplierNumber, LTRIM(RTRIM(h.DebitNoteNumber))) AS SameNumberInclusive\r\n" +
                    "    FROM dbo.SupplierDebitNoteHeader h)\r\n" +
                    "SELECT h.Number AS DebitNoteNumber, h.SupplierNumber, h.SupplierInvoiceID, h.SupplierInvoiceNumber, CAST(h.DebitNoteDate AS date) AS DebitNoteDate,\r\n" +
                    "       CAST(h.Exclusive AS decimal(19,3)) AS Exclusive, CAST(h.VAT AS decimal(19,3)) AS VAT, CAST(h.Inclusive AS decimal(19,3)) AS Inclusive,\r\n" +
                    "       CAST(l.Lines AS decimal(19,3)) AS Lines, l.ZeroLines, j.JournalRows, CAST(j.Journal AS decimal(19,2)) AS Journal,\r\n" +
                    "       CASE WHEN ABS(ROUND(h.Exclusive, 2) + ROUND(h.VAT, 2) - h.Inclusive) > 0.004 OR ABS(h.Inclusive - ROUND(h.Inclusive, 2)) > 0.0001 THEN 'Exclusive + VAT <> Inclusive'\r\n" +
                    "            WHEN ABS(ROUND(ISNULL(l.Lines, 0), 2) - ROUND(h.Inclusive, 2)) > 0.004 THEN 'Lines <> Inclusive'\r\n" +
                    "            WHEN l.ZeroLines > 0 THEN 'Lines with nothing debited'\r\n" +
                    "            WHEN j.JournalRows = 0 THEN 'Not on the supplier''s account'\r\n" +
                    "            WHEN j.JournalRows > h.SameNumber THEN 'On the supplier''s account more than once'\r\n" +
                    "            ELSE 'Supplier''s account amount differs' END AS Problem\r\n" +
                    "FROM dn h\r\n" +
                    "OUTER APPLY (SELECT SUM(l.Total) AS Lines, SUM(CASE WHEN ISNULL(l.DebitQuantity, 0) = 0 THEN 1 ELSE 0 END) AS ZeroLines\r\n" +
                    "             FROM dbo.SupplierDebitNoteLines l WHERE l.DebitNoteID = h.ID) l\r\n" +
                    "OUTER APPLY (SELECT COUNT(*) AS JournalRows, SUM(j.Amount) AS Journal FROM dbo.SupplierJournal j\r\n" +
                    "             WHERE j.Supplier = h.SupplierNumber AND LTRIM(RTRIM(j.RefInv)) = h.Number AND j.JournalType = N'Non Stock Debit Note') j\r\n" +
                    "WHERE ABS(ROUND(h.Exclusive, 2) + ROUND(h.VAT, 2) - h.Inclusive) > 0.004 OR ABS(h.Inclusive - ROUND(h.Inclusive, 2)) > 0.0001\r\n" +
                    "   OR ABS(ROUND(ISNULL(l.Lines, 0), 2) - ROUND(h.Inclusive, 2)) > 0.004 OR l.ZeroLines > 0\r\n" +
                    "   OR j.JournalRows <> h.SameNumber OR ABS(ISNULL(j.Journal, 0) - h.SameNumberInclusive) > 0.004\r\n" +
                    "ORDER BY h.DebitNoteDate DESC"
            };

            // SDN02 gives every supplier invoice line the total debited on the invoice's debit
            // notes. It matches lines by item, description and unit price, with NULL read as '' or
            // 0, and CROSS APPLY with ISNULL(SUM) yields 0 when nothing matches. For example, with
            // 10 invoiced, DebitQty 4 and notes of 3 and 3 (6 in all), the row reads 'DebitQty <>
            // debit notes'; notes totalling 12 give 'Debited more than invoiced'.
            yield return new IntegrityCheck
            {
                Code = "SDN02", Area = "Suppliers",
                Name = "Debited quantities on supplier invoices match their debit notes",
                Description = "SupplierInvoiceLines.DebitQty must be what the invoice's debit notes debited, and never more than was invoiced; it " +
                              "decides what a new debit note may still debit. A debit note used to set DebitQty to its own quantity (a second " +
                              "note replaced the first), match lines by description (a quote in the description stopped the update) and allow " +
                              "the invoiced quantity again (fixed 2026-12-04).",
                Sql =
                    "\r\nSELECT l.InvoiceID AS SupplierInvoiceID, h.SupplierNumber, LTRIM(RTRIM(h.SupplierInvoiceNumber)) AS SupplierInvoiceNumber, l.PartNumber, l.Description,\r\n" +
                    "       CAST(l.Quantity AS decimal(19,3)) AS Invoiced, CAST(ISNULL(l.DebitQty, 0) AS decimal(19,3)) AS DebitQty, CAST(d.OnDebitNotes AS decimal(19,3)) AS OnDebitNotes,\r\n" +
                    "       CASE WHEN ISNULL(l.DebitQty, 0) > l.Quantity + 0.0001 OR d.OnDebitNotes > l.Quantity + 0.0001 THEN 'Debited more than invoiced'\r\n" +
                    "            ELSE 'DebitQty <> debit notes' END AS Problem\r\n" +
                    "FROM dbo.SupplierInvoiceLines l\r\n" +
                    "JOIN dbo.SupplierInvoiceHeader h ON h.ID = l.InvoiceID\r\n" +
                    "CROSS APPLY (SELECT ISNULL(SUM(dl.DebitQuantity), 0) AS OnDebitNotes FROM dbo.SupplierDebitNoteLines dl\r\n" +
                    "             JOIN dbo.SupplierDebitNoteHeader dh ON dh.ID = dl.DebitNoteID\r\n" +
                    "             WHERE dh.SupplierInvoiceID = l.InvoiceID AND dl.PartNumber = l.PartNumber AND ISNULL(dl.Description, '') = ISNULL(l.Description, '')\r\n" +
                    "               AND ISNULL(dl.UnitPrice, 0) = ISNULL(l.UnitPrice, 0)) d\r\n" +
                    "WHERE ABS(ISNULL(l.DebitQty, 0) - d.OnDebitNotes) > 0.0001 OR ISNULL(l.DebitQty, 0) > l.Quantity + 0.0001 OR d.OnDebitNotes > l.Quantity + 0.0001\r\n" +
                    "ORDER BY h.InvoiceDate DESC"
            };
        }
    }
}

/*
 * Defines a fixed set of SQL Server checks on debtor data, each one an IntegrityCheck with a code,
 * an area, a name, a description and one SQL batch. A batch builds its own temp tables and ends
 * with a single SELECT whose rows are the findings. Most batches limit themselves to a window,
 * with @From inclusive and @To exclusive, and amounts count as equal within 0.05 so cent rounding
 * is not reported. Checks that need a column that may be absent also carry RequiresSql, which
 * returns 1 or 0. Two SQL fragments are kept as constants so more than one batch can reuse them:
 * the shared-invoice split and the closed-cancelled verdict.
 */
using System.Collections.Generic;

namespace MiriVex.Checks
{
    /// <summary>
    /// Holds no state: only string constants and the All iterator. SharedInvoiceSalesSql only works
    /// after #Cand has been created earlier in the same session, because temp tables live per
    /// session. It leaves #JS, #LS, #Sale, #Shared, #HS, #Ok, #SL, #FA, #TwoFA and #Keep for any
    /// SQL placed after it in that batch. ClosedCancelledSql needs nothing beforehand and leaves
    /// #CC0, #CC1 and #CC. Both reuse temp table names, so each fragment can appear at most once
    /// per batch and session unless those tables are dropped first.
    /// </summary>
    public static class DebtorChecks
    {
        /// <summary>Payment types that make up a receipt (till sale, account payment, deposit, gift card sale).</summary>
        private const string ReceiptTypes = "'Cash', 'Acc Payment', 'Deposit', 'GiftCard Sale'";
        /// <summary>Money taken back off a receipt when refunding: the payment refund path, which writes it
        /// on the same receipt number.</summary>
        private const string RefundTypes = "'REFUND', 'REFUND MYBONUS'";
        /// <summary>
        /// Where two sales use the same invoice number, its cumulative lines jump. Each sale's Invoice row in
        /// the journal is matched, in journal order, to the first invoice line where the lines' cumulative
        /// total meets the sales' cumulative amount. An invoice splits cleanly only when every sale finds its
        /// own last line and the last sale ends on the invoice's last line. A firearm keeps its sale on the
        /// original number; firearms on more than one sale leave the invoice unsplit.
        /// Shared by INV01 and the fix. Needs #Cand (the candidate invoice numbers); tempdb is per session.
        /// </summary>
        internal const string SharedInvoiceSalesSql = @"
SELECT j.Reference AS Ref, j.JournalKey, LTRIM(RTRIM(j.Client)) AS Client, j.JournalDate, j.ByUser, ROUND(j.Amount, 2) AS Amount,
       ROW_NUMBER() OVER (PARTITION BY j.Reference ORDER BY j.JournalDate, j.JournalKey) AS Seq,
       ROUND(SUM(j.Amount) OVER (PARTITION BY j.Reference ORDER BY j.JournalDate, j.JournalKey ROWS UNBOUNDED PRECEDING), 2) AS CumTo
INTO #JS
FROM dbo.Journal j JOIN #Cand c ON c.Ref = j.Reference
WHERE j.JournalDesc = 'Invoice' AND j.Amount > 0;
DELETE #JS WHERE Ref IN (SELECT Ref FROM #JS GROUP BY Ref HAVING COUNT(*) < 2)
              OR Ref IN (SELECT j.Reference FROM dbo.Journal j JOIN #Cand c ON c.Ref = j.Reference
                         WHERE j.JournalDesc = 'Invoice' AND j.Amount < 0);

SELECT l.InvoiceNumber AS Ref, l.ILineID, l.PartNumber,
       ROUND(SUM(ISNULL(l.[Discounted Total], 0)) OVER (PARTITION BY l.InvoiceNumber ORDER BY l.ILineID ROWS UNBOUNDED PRECEDING), 2) AS CumTo
INTO #LS
FROM dbo.InvoiceLine l WHERE l.InvoiceNumber IN (SELECT Ref FROM #JS);

SELECT s.*, (SELECT MIN(x.ILineID) FROM #LS x WHERE x.Ref = s.Ref AND ABS(x.CumTo - s.CumTo) <= 0.10 * s.Seq) AS LastLine
INTO #Sale FROM #JS s;

SELECT s.Ref INTO #Shared
FROM #Sale s
GROUP BY s.Ref
HAVING ABS(MAX(s.CumTo) - ISNULL((SELECT MAX(x.CumTo) FROM #LS x WHERE x.Ref = s.Ref), 0)) <= 0.10 * COUNT(*);

SELECT h.InvoiceNumber AS Ref, MAX(s.Seq) AS HeaderSeq INTO #HS
FROM dbo.InvoiceHeader h
JOIN #Sale s ON s.Ref = h.InvoiceNumber AND s.Client = LTRIM(RTRIM(h.CustomerNumber)) AND ABS(s.Amount - h.Inclusive) <= 0.10
WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND h.InvoiceNumber IN (SELECT Ref FROM #Shared)
GROUP BY h.InvoiceNumber;

SELECT s.Ref INTO #Ok
FROM #Sale s JOIN #HS hs ON hs.Ref = s.Ref
GROUP BY s.Ref
HAVING COUNT(*) = COUNT(s.LastLine) AND COUNT(DISTINCT s.LastLine) = COUNT(*)
   AND MAX(s.LastLine) = (SELECT MAX(x.ILineID) FROM #LS x WHERE x.Ref = s.Ref);

-- Each sale's lines; a firearm (item in the firearms inventory group, as Melvinix decides) keeps its sale on the original
-- number, whose notes hold its serial and register numbers. Firearms on more than one sale: left (#TwoFA).
SELECT x.Ref, x.ILineID, x.PartNumber, s.Seq INTO #SL
FROM #LS x
CROSS APPLY (SELECT TOP 1 s.Seq FROM #Sale s WHERE s.Ref = x.Ref AND s.LastLine >= x.ILineID ORDER BY s.LastLine, s.Seq) s
WHERE x.Ref IN (SELECT Ref FROM #Ok);
DECLARE @FAGroup nvarchar(200) = (SELECT TOP 1 LTRIM(RTRIM(ISNULL(FirearmsInvGroup, ''))) FROM dbo.Parameters);
SELECT DISTINCT l.Ref, l.Seq INTO #FA
FROM #SL l JOIN dbo.Inventory i ON i.PartNumber = l.PartNumber
WHERE ISNULL(@FAGroup, '') <> '' AND LTRIM(RTRIM(i.InventoryGroup)) = @FAGroup;
SELECT Ref INTO #TwoFA FROM #FA GROUP BY Ref HAVING COUNT(*) > 1;
DELETE #Ok WHERE Ref IN (SELECT Ref FROM #TwoFA);
SELECT o.Ref, ISNULL((SELECT MIN(f.Seq) FROM #FA f WHERE f.Ref = o.Ref), hs.HeaderSeq) AS KeepSeq INTO #Keep
FROM #Ok o JOIN #HS hs ON hs.Ref = o.Ref;
";

        // Closed invoices marked cancelled, with what the customer's journal, the receipts and the credit
        // notes say about each, and a verdict on whether the sale stands (INV02).
        internal const string ClosedCancelledSql = @"
SELECT h.InvoiceNumber, h.ClosedDate, h.PaymentType, LTRIM(RTRIM(h.CustomerNumber)) AS CustomerNumber, h.CustomerName,
       h.Inclusive, h.CancelledBy
INTO #CC0
FROM dbo.InvoiceHeader h
WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 1;

SELECT c.*,
       ISNULL((SELECT SUM(ISNULL(j.Amount, 0)) FROM dbo.Journal j WHERE j.JournalDesc = 'Invoice' AND j.Reference = c.InvoiceNumber
               AND LTRIM(RTRIM(j.Client)) = c.CustomerNumber), 0) AS OnCustomer,
       ISNULL((SELECT SUM(ISNULL(j.Amount, 0)) FROM dbo.Journal j WHERE j.JournalDesc = 'Invoice' AND j.Reference = c.InvoiceNumber
               AND LTRIM(RTRIM(j.Client)) <> c.CustomerNumber), 0) AS OnOthers,
       -ISNULL((SELECT SUM(ISNULL(j.Amount, 0)) FROM dbo.Journal j WHERE j.JournalDesc = 'Payment' AND j.RefInv = c.InvoiceNumber), 0) AS Received,
       (SELECT COUNT(*) FROM dbo.CreditNoteHeader n WHERE n.InvoiceNumber = c.InvoiceNumber) AS CreditNotes
INTO #CC1
FROM #CC0 c;

SELECT c.InvoiceNumber, c.ClosedDate, c.PaymentType, c.CustomerNumber, c.CustomerName, c.Inclusive, c.CancelledBy,
       c.OnCustomer AS InJournal, c.Received, c.CreditNotes,
       CASE WHEN ABS(c.OnCustomer - c.Inclusive) > 0.05 THEN 'Check by hand: the journal does not hold the invoice total'
            WHEN ABS(c.OnOthers) > 0.05 THEN 'Check by hand: the invoice is also posted on another customer'
            WHEN c.CreditNotes > 0 THEN 'Check by hand: a credit note was made on it'
            WHEN c.PaymentType <> 'Account' AND ABS(c.Received - c.Inclusive) > 0.05 THEN 'Check by hand: its receipts do not add up to the total'
            ELSE 'Sale stands: clear the cancelled flag' END AS Verdict
INTO #CC
FROM #CC1 c;";

        public static IEnumerable<IntegrityCheck> All()
        {
            // A closed, not-cancelled invoice must produce an Invoice row in the customer journal (that's
            // what its statement/account balance uses). A row in the result is an invoice with nothing on the account.
            yield return new IntegrityCheck
            {
                Code = "DEB01",
                Area = "Debtors",
                Name = "Every closed invoice is in the customer journal",
                Description = "Closing an invoice writes it to the customer's journal. A row here is a closed, not cancelled invoice with no Invoice row there, so the customer's statement and balance leave it out.",
                Sql = @"
SELECT DISTINCT Reference INTO #J FROM dbo.Journal WHERE JournalDesc = 'Invoice' AND Reference IS NOT NULL;
CREATE CLUSTERED INDEX IX_J ON #J (Reference);
SELECT h.InvoiceNumber, h.ClosedDate, h.PaymentType, h.CustomerNumber, h.CustomerName, h.Inclusive
FROM dbo.InvoiceHeader h
WHERE h.TransactionClosed = 1 AND ISNULL(h.Cancelled, 0) = 0 AND h.ClosedDate >= @From AND h.ClosedDate < @To
  AND NOT EXISTS (SELECT 1 FROM #J j WHERE j.Reference = h.InvoiceNumber)
ORDER BY h.ClosedDate DESC"
            };

            // The invoice's Invoice rows in the journal add up to its inclusive total on ONE customer:
            // the invoice's. A row in the result is a customer on whom an invoice is posted for the
            // wrong amount, posted twice, or not at all while it sits on another customer.
            yield return new IntegrityCheck
            {
                Code = "DEB02",
                Area = "Debtors",
                Name = "Invoice journal rows = the invoice",
                Description = "An invoice's Invoice rows in the journal add up to its inclusive total on the invoice's customer and to nothing on anyone else. A row here is a customer on whom an invoice is posted for the wrong amount, twice, or not at all while it sits on another customer.",
                Sql = @"
SELECT InvoiceNumber, ClosedDate, PaymentType, LTRIM(RTRIM(CustomerNumber)) AS CustomerNumber, Inclusive INTO #D
FROM dbo.InvoiceHeader
WHERE TransactionClosed = 1 AND ISNULL(Cancelled, 0) = 0 AND ClosedDate >= @From AND ClosedDate < @To;
CREATE CLUSTERED INDEX IX_D ON #D (InvoiceNumber);
SELECT j.Reference, LTRIM(RTRIM(j.Client)) AS Client, j.Amount INTO #J
FROM dbo.Journal j JOIN #D d ON d.InvoiceNumber = j.Reference
WHERE j.JournalDesc = 'Invoice';
CREATE CLUSTERED INDEX IX_J ON #J (Reference);

-- Net per customer, so correcting rows (the fix) balance out what they correct
SELECT h.InvoiceNumber, h.ClosedDate, h.PaymentType, h.CustomerNumber, h.Inclusive,
       n.Client AS JournalCustomer, n.Net AS JournalAmount, n.Rows AS JournalRows
FROM #D h
JOIN (SELECT Reference, Client, SUM(Amount) AS Net, COUNT(*) AS Rows FROM #J GROUP BY Reference, Client) n
  ON n.Reference = h.InvoiceNumber
WHERE (n.Client = h.CustomerNumber AND ABS(n.Net - h.Inclusive) > 0.05)
   OR (n.Client <> h.CustomerNumber AND ABS(n.Net) > 0.05)
ORDER BY h.ClosedDate DESC"
            };

            yield return new IntegrityCheck
            {
                Code = "INV01",
                Area = "Debtors",
                Name = "One invoice number holds one sale",
                Description = "An invoice number used for two or more sales (the 2 in 1 error): the journal has an Invoice row per sale, and the invoice's lines are all the sales' lines, while the header has only one sale's total and customer. It also shows on DEB02. The fix gives each other sale its own invoice.",
                Sql = @"
SELECT DISTINCT Reference AS Ref INTO #Cand
FROM dbo.Journal
WHERE JournalDesc = 'Invoice' AND Amount > 0 AND JournalDate >= @From AND JournalDate < @To
GROUP BY Reference HAVING COUNT(*) > 1;" + SharedInvoiceSalesSql + @"
SELECT s.Ref AS InvoiceNumber, COUNT(*) AS Sales,
       STUFF((SELECT ', ' + x.Client + ' at ' + CONVERT(nvarchar(16), x.JournalDate, 120) + ': ' + CAST(x.Amount AS nvarchar(20))
              FROM #Sale x WHERE x.Ref = s.Ref ORDER BY x.Seq FOR XML PATH('')), 1, 2, '') AS SalesInJournal,
       CASE WHEN EXISTS (SELECT 1 FROM #Ok o WHERE o.Ref = s.Ref) THEN 'Yes'
            WHEN EXISTS (SELECT 1 FROM #TwoFA f WHERE f.Ref = s.Ref) THEN 'No: firearms on more than one sale, use the 2 in 1 tab in Melvinix Import'
            ELSE 'No: the lines don''t split by the sales'' amounts, use the 2 in 1 tab in Melvinix Import' END AS FixCanSplit
FROM #Sale s
WHERE s.Ref IN (SELECT Ref FROM #Shared)
GROUP BY s.Ref
ORDER BY s.Ref DESC"
            };

            // Only open invoices can be cancelled, so a closed invoice marked cancelled is an old error.
            // Where the journal, receipts and credit notes agree the sale went through, only the
            // cancelled flag is wrong and the fix clears it.
            yield return new IntegrityCheck
            {
                Code = "INV02",
                Area = "Debtors",
                Name = "No closed invoice is marked cancelled",
                Description = "Only open invoices can be cancelled, so a closed invoice marked cancelled is an old system error (e.g. I1004738: a paid cash sale cancelled after closing while the duplicate account invoice was credited). Reports that skip cancelled invoices then leave out a real sale. Verdict 'Sale stands' means the journal, receipts and credit notes all show the sale went through, so only the flag is wrong; the fix clears it. Rows to check by hand may have been refunded or reversed another way. The cancel button followed what the invoice screen had loaded, so an invoice closed (paid) on another till meanwhile could still be cancelled; since 2026-12-06 its state is read again before cancelling.",
                Sql = ClosedCancelledSql + @"
SELECT * FROM #CC ORDER BY ClosedDate DESC"
            };

            // Changing an invoice's date moves the invoice and its payments to the date picked - with no
            // time, so the sale counts as that whole day. Melvinix stamps the invoice's creation time in
            // DeliveryDate, which the button leaves alone, so DeliveryDate vs InvoiceDate spots every
            // change (databases without that column: check skipped). Dated an earlier month than when it
            // was made, the sale drops out of that month's figures, which were already reported; the group
            // sync only picks it up again on its next 60-day re-read.
            yield return new IntegrityCheck
            {
                Code = "INV03",
                Area = "Debtors",
                Name = "Invoices whose date was changed by hand",
                Description = "A warning, not an error: the Change Invoice Date button on the invoice moves the invoice, its payments and its journal to the date picked (with no time), so the sale counts on that day. Melvinix stamps the invoice's creation time in DeliveryDate, which the button leaves alone; a row here is an invoice whose date no longer matches it. An invoice moved into an earlier month changes figures already reported for that month (sales, VAT, salespeople's targets), and the group sync only picks it up on its next 60-day re-read. Check that each change was meant. Melvinix V3 asks for the Change invoice date right and records who changed it (ChangedBy); Melvinix OLD did neither.",
                Sql = @"
SELECT h.InvoiceNumber, h.InvoiceDate, h.DeliveryDate, h.TransactionClosed, h.Cancelled,
       h.CustomerNumber, h.CustomerName, h.SalesMan, h.Inclusive
INTO #D
FROM dbo.InvoiceHeader h
WHERE h.DeliveryDate IS NOT NULL AND ABS(DATEDIFF(second, h.InvoiceDate, h.DeliveryDate)) > 60
  AND ((h.InvoiceDate >= @From AND h.InvoiceDate < @To) OR (h.DeliveryDate >= @From AND h.DeliveryDate < @To));

-- Who changed it (Melvinix V3 logs it); one pass over the audit trail, from the earliest change it can hold
DECLARE @Since datetime = (SELECT MIN(DeliveryDate) FROM #D);
SELECT a.ObjectID, a.UserName, a.DateAndTime
INTO #A
FROM dbo.AuditTrail a
WHERE @Since IS NOT NULL AND a.DateAndTime >= @Since AND a.ActionType = N'InvoiceAccountAmend'
  AND (a.NewValue LIKE N'Invoice date changed to%' OR a.Reason LIKE N'Invoice date changed to%');

SELECT d.InvoiceNumber, d.InvoiceDate AS DatedOn, d.DeliveryDate AS CreatedOn,
       DATEDIFF(day, d.InvoiceDate, d.DeliveryDate) AS DaysMovedBack,
       CASE WHEN DATEDIFF(month, d.InvoiceDate, d.DeliveryDate) > 0 THEN 'Yes' ELSE '' END AS IntoEarlierMonth,
       CASE WHEN ISNULL(d.TransactionClosed, 0) = 1 THEN 'Closed' WHEN ISNULL(d.Cancelled, 0) = 1 THEN 'Cancelled' ELSE 'Open' END AS State,
       d.CustomerNumber, d.CustomerName, d.SalesMan, d.Inclusive,
       (SELECT TOP 1 a.UserName FROM #A a WHERE a.ObjectID = d.InvoiceNumber ORDER BY a.DateAndTime DESC) AS ChangedBy
FROM #D d
ORDER BY d.DeliveryDate DESC",
                RequiresSql = "SELECT CASE WHEN COL_LENGTH('dbo.InvoiceHeader', 'DeliveryDate') IS NOT NULL THEN 1 ELSE 0 END"
            };

            // A journal row under an Invoice number must have that invoice and have it closed: an invoice
            // writes nothing until it is closed, and closing writes its total to the customer's journal.
            yield return new IntegrityCheck
            {
                Code = "DEB03",
                Area = "Debtors",
                Name = "Invoice journal rows have a closed invoice",
                Description = "A row here is an Invoice row in the customer journal whose invoice doesn't exist or isn't closed, so the customer owes for a sale that isn't there. Cancelled invoices are left out: only open invoices can be cancelled and an invoice writes nothing to the journal until it is closed, so a journal row under the number of an invoice cancelled while open belongs to another sale that used the same number, and a closed invoice marked cancelled is INV02's.",
                Sql = @"
SELECT JournalKey, JournalDate, Client, Reference, Amount INTO #JI
FROM dbo.Journal WHERE JournalDesc = 'Invoice' AND JournalDate >= @From AND JournalDate < @To;
CREATE CLUSTERED INDEX IX_JI ON #JI (Reference);
SELECT InvoiceNumber, TransactionClosed, Cancelled INTO #H
FROM dbo.InvoiceHeader WHERE InvoiceNumber IN (SELECT Reference FROM #JI);
CREATE CLUSTERED INDEX IX_H ON #H (InvoiceNumber);
SELECT Reference, SUM(Amount) AS Net INTO #N
FROM dbo.Journal WHERE Reference IN (SELECT Reference FROM #JI) GROUP BY Reference;
CREATE CLUSTERED INDEX IX_N ON #N (Reference);

SELECT j.JournalKey, j.JournalDate, j.Client, j.Reference, j.Amount,
       CASE WHEN h.InvoiceNumber IS NULL THEN 'invoice not found' ELSE 'invoice not closed' END AS Problem
FROM #JI j
LEFT JOIN #H h ON h.InvoiceNumber = j.Reference
LEFT JOIN #N n ON n.Reference = j.Reference
WHERE (h.InvoiceNumber IS NULL AND ABS(ISNULL(n.Net, 0)) > 0.05)
   -- Open and not cancelled (cancelled invoices: see the description)
   OR (h.InvoiceNumber IS NOT NULL AND ISNULL(h.TransactionClosed, 0) = 0 AND ISNULL(h.Cancelled, 0) = 0)
ORDER BY j.JournalDate DESC"
            };

            // The journal's Credit rows are summed per reference and trimmed client, with no date
            // limit, for credit notes dated in the window. A credit note writes minus its total,
            // so a match sums to zero. For example, Inclusive 115 and Net -115 give 0 and are not
            // flagged, while Net -100 gives 15 and is flagged. If the note sits only on another
            // customer, that customer's row is flagged because its net is beyond 0.05. The note's
            // own customer then has no joined row, so the note is not also reported as missing. A
            // note with no Credit row is flagged only when its total is above 0.005, so zero-value
            // notes pass.
            yield return new IntegrityCheck
            {
                Code = "DEB04",
                Area = "Debtors",
                Name = "Every credit note is in the customer journal",
                Description = "Saving a credit note writes minus its inclusive total to the customer's journal (a Credit row). A row here is a credit note with no Credit row, or a customer on whom it is posted for the wrong amount (net, so correcting rows balance out).",
                Sql = @"
SELECT CreditNoteNumber, CreditNoteDate, InvoiceNumber, LTRIM(RTRIM(CustomerNumber)) AS CustomerNumber, Inclusive INTO #D
FROM dbo.CreditNoteHeader WHERE CreditNoteDate >= @From AND CreditNoteDate < @To;
CREATE CLUSTERED INDEX IX_D ON #D (CreditNoteNumber);
SELECT j.Reference, LTRIM(RTRIM(j.Client)) AS Client, SUM(j.Amount) AS Net INTO #N
FROM dbo.Journal j JOIN #D d ON d.CreditNoteNumber = j.Reference
WHERE j.JournalDesc = 'Credit'
GROUP BY j.Reference, LTRIM(RTRIM(j.Client));

SELECT d.CreditNoteNumber, d.CreditNoteDate, d.InvoiceNumber, d.CustomerNumber, d.Inclusive,
       n.Client AS JournalCustomer, n.Net AS JournalAmount
FROM #D d LEFT JOIN #N n ON n.Reference = d.CreditNoteNumber
WHERE (n.Reference IS NULL AND ABS(d.Inclusive) > 0.005)
   OR (n.Client = d.CustomerNumber AND ABS(n.Net + d.Inclusive) > 0.05)
   OR (n.Client <> d.CustomerNumber AND ABS(n.Net) > 0.05)
ORDER BY d.CreditNoteDate DESC"
            };

            // The mirror of DEB04.
            yield return new IntegrityCheck
            {
                Code = "DEB05",
                Area = "Debtors",
                Name = "Credit journal rows have a credit note",
                Description = "A row here is a Credit row in the customer journal with no credit note behind it, so the customer was credited for nothing that can be shown.",
                Sql = @"
SELECT j.JournalKey, j.JournalDate, j.Client, j.Reference, j.Amount, j.RefInv, j.Reason
FROM dbo.Journal j
WHERE j.JournalDesc = 'Credit' AND j.JournalDate >= @From AND j.JournalDate < @To
  AND NOT EXISTS (SELECT 1 FROM dbo.CreditNoteHeader c WHERE c.CreditNoteNumber = j.Reference)
ORDER BY j.JournalDate DESC"
            };

            // A payment refund sits on the receipt it pays back, as a REFUND/REFUND MYBONUS row of the
            // receipt's number, so a refund is only judged against the receipt it names.
            yield return new IntegrityCheck
            {
                Code = "DEB06",
                Area = "Debtors",
                Name = "Every receipt is in the customer journal",
                Description = "Each receipt (till sale, account payment, deposit; reversals are DEB11) writes minus the amount received to the customer's journal under the receipt number. A payment refund is written under the same receipt number (REFUND in the payments, Refund in the journal), so it is taken off what was received. A row here is a receipt with no journal row, or whose journal total differs from what the receipt says was paid less what was refunded.",
                Sql = @"
SELECT [Receipt Number] AS ReceiptNumber, MIN(PaymentDate) AS PaymentDate, MIN(CustomerNumber) AS CustomerNumber,
       MIN([Payment Type]) + CASE WHEN MIN([Payment Type]) <> MAX([Payment Type]) THEN ', ' + MAX([Payment Type]) ELSE '' END AS Types,
       SUM(AmountDue) AS Received
INTO #P
FROM dbo.Payment
WHERE PaymentDate >= @From AND PaymentDate < @To AND [Receipt Number] LIKE 'R[0-9]%'
  AND [Payment Type] IN (" + ReceiptTypes + @")
GROUP BY [Receipt Number];
CREATE CLUSTERED INDEX IX_P ON #P (ReceiptNumber);
SELECT pm.[Receipt Number] AS ReceiptNumber, SUM(pm.AmountDue) AS Refunded INTO #F
FROM dbo.Payment pm JOIN #P p ON p.ReceiptNumber = pm.[Receipt Number]
WHERE pm.[Payment Type] IN (" + RefundTypes + @")
GROUP BY pm.[Receipt Number];
CREATE CLUSTERED INDEX IX_F ON #F (ReceiptNumber);
SELECT j.Reference, SUM(j.Amount) AS JournalAmount INTO #J
FROM dbo.Journal j JOIN #P p ON p.ReceiptNumber = j.Reference
WHERE j.JournalDesc <> 'Invoice'
GROUP BY j.Reference;
CREATE CLUSTERED INDEX IX_J ON #J (Reference);

SELECT p.ReceiptNumber, p.PaymentDate, p.CustomerNumber, p.Types, p.Received, ISNULL(f.Refunded, 0) AS Refunded, j.JournalAmount
FROM #P p LEFT JOIN #F f ON f.ReceiptNumber = p.ReceiptNumber LEFT JOIN #J j ON j.Reference = p.ReceiptNumber
WHERE j.Reference IS NULL OR ABS(j.JournalAmount + p.Received + ISNULL(f.Refunded, 0)) > 0.05
ORDER BY p.PaymentDate DESC"
            };

            // The mirror of DEB06: journal Payment rows whose receipt isn't in the payments.
            yield return new IntegrityCheck
            {
                Code = "DEB07",
                Area = "Debtors",
                Name = "Payment journal rows have a receipt",
                Description = "A row here is a Payment row in the customer journal whose receipt number isn't in the payments, so the money can't be traced to a till, cash-up or bank deposit.",
                Sql = @"
SELECT DISTINCT [Receipt Number] AS Receipt INTO #R FROM dbo.Payment WHERE [Receipt Number] IS NOT NULL;
CREATE CLUSTERED INDEX IX_R ON #R (Receipt);
SELECT j.JournalKey, j.JournalDate, j.Client, j.Reference, j.Amount, j.RefInv
FROM dbo.Journal j
WHERE j.JournalDesc = 'Payment' AND j.JournalDate >= @From AND j.JournalDate < @To
  AND NOT EXISTS (SELECT 1 FROM #R r WHERE r.Receipt = j.Reference)
ORDER BY j.JournalDate DESC"
            };

            // A cash invoice is paid while it is closed. Less paid than the total is short-paid - the till
            // or the cash-up is out by that much - more and it was paid twice. A payment reversed and the
            // invoice credited afterwards is money back as well, so payments plus credits must reach the
            // total. Payments on another customer, or a number reused with a 1 added, mark a number used
            // by two sales; Problem says which.
            yield return new IntegrityCheck
            {
                Code = "DEB08",
                Area = "Debtors",
                Name = "Cash invoices are paid in full",
                Description = "A cash invoice is paid at the till when it is closed. A row here is a closed cash invoice whose payments don't add up to its total (nor do payments and its credit notes, when a payment was reversed and the invoice credited), so the till, the cash-up or the customer's account is out. A credit exchange's refund (EXCH REFUND) pays out its Crd Exch row and isn't counted again. Problem says why: before 2 Nov 2026 two tills could give one invoice number to two sales (the second later renamed with a 1 added, its payment left on the first); a payment reversed and then paid on the customer's account is correct on the account. Since 2 Nov 2026 a cash invoice closes only together with a payment of at least its total.",
                Sql = @"
SELECT InvoiceNumber, ClosedDate, CustomerNumber, Inclusive INTO #D
FROM dbo.InvoiceHeader
WHERE PaymentType = 'Cash' AND TransactionClosed = 1 AND ISNULL(Cancelled, 0) = 0
  AND ClosedDate >= @From AND ClosedDate < @To;
CREATE CLUSTERED INDEX IX_D ON #D (InvoiceNumber);
SELECT p.InvoiceNumber, SUM(CASE WHEN p.[Payment Type] = 'EXCH REFUND' THEN 0 ELSE p.AmountDue END) AS Paid, COUNT(*) AS Receipts,
       SUM(CASE WHEN p.[Payment Type] = 'Payment Reversal' THEN 1 ELSE 0 END) AS Reversals,
       SUM(CASE WHEN LTRIM(RTRIM(p.CustomerNumber)) <> LTRIM(RTRIM(d.CustomerNumber)) THEN 1 ELSE 0 END) AS OtherCustomer
INTO #P
FROM dbo.Payment p JOIN #D d ON d.InvoiceNumber = p.InvoiceNumber
GROUP BY p.InvoiceNumber;
CREATE CLUSTERED INDEX IX_P ON #P (InvoiceNumber);
SELECT j.RefInv AS InvoiceNumber, -SUM(j.Amount) AS Credited INTO #C
FROM dbo.Journal j JOIN #D d ON d.InvoiceNumber = j.RefInv AND LTRIM(RTRIM(j.Client)) = LTRIM(RTRIM(d.CustomerNumber))
WHERE j.JournalDesc = 'Credit'
GROUP BY j.RefInv;

SELECT h.InvoiceNumber, h.ClosedDate, h.CustomerNumber, h.Inclusive, ISNULL(p.Paid, 0) AS Paid, ISNULL(c.Credited, 0) AS Credited, p.Receipts,
       CASE WHEN ISNULL(p.OtherCustomer, 0) > 0
                 OR EXISTS (SELECT 1 FROM dbo.InvoiceHeader x WHERE x.InvoiceNumber = h.InvoiceNumber + '1' OR h.InvoiceNumber = x.InvoiceNumber + '1')
                 THEN 'Number used by two sales (before 2 Nov 2026)'
            WHEN ISNULL(p.Reversals, 0) > 0 AND ABS(ISNULL(p.Paid, 0)) < 0.05 THEN 'Payment reversed: see the customer''s account'
            WHEN p.InvoiceNumber IS NULL THEN 'No payment'
            WHEN ABS(ISNULL(p.Paid, 0) - 2 * h.Inclusive) < 0.05 THEN 'Paid twice'
            WHEN ISNULL(p.Paid, 0) + ISNULL(c.Credited, 0) < h.Inclusive THEN 'Paid short'
            ELSE 'Paid more' END AS Problem
FROM #D h LEFT JOIN #P p ON p.InvoiceNumber = h.InvoiceNumber
LEFT JOIN #C c ON c.InvoiceNumber = h.InvoiceNumber
WHERE ABS(ISNULL(p.Paid, 0) - h.Inclusive) > 0.05 AND ABS(ISNULL(p.Paid, 0) + ISNULL(c.Credited, 0) - h.Inclusive) > 0.05
ORDER BY h.ClosedDate DESC"
            };

            // Where the ageing columns aren't in the schema, the check is skipped.
            yield return new IntegrityCheck
            {
                Code = "DEB09",
                Area = "Debtors",
                Name = "Customer ageing = customer journal",
                Description = "A customer's ageing (current, 30, 60, 90, 120+ days) adds up to their journal balance. A row here is a customer whose ageing differs, so statements and the debtors list disagree. Re-running the ageing usually puts it right; if not, the journal has a problem.",
                Sql = @"
SELECT c.CustomerNumber, c.CustomerName,
       ISNULL(c.Ageing01, 0) + ISNULL(c.Ageing02, 0) + ISNULL(c.Ageing03, 0) + ISNULL(c.Ageing04, 0) + ISNULL(c.Ageing05, 0) AS Ageing,
       ISNULL(j.Balance, 0) AS JournalBalance
FROM dbo.Customer c
LEFT JOIN (SELECT Client, SUM(Amount) AS Balance FROM dbo.Journal GROUP BY Client) j ON j.Client = c.CustomerNumber
WHERE ABS(ISNULL(c.Ageing01, 0) + ISNULL(c.Ageing02, 0) + ISNULL(c.Ageing03, 0) + ISNULL(c.Ageing04, 0) + ISNULL(c.Ageing05, 0)
          - ISNULL(j.Balance, 0)) > 0.05
ORDER BY c.CustomerNumber",
                RequiresSql = "SELECT CASE WHEN COL_LENGTH('dbo.Customer', 'Ageing05') IS NOT NULL THEN 1 ELSE 0 END"
            };

            // Looks at the whole journal with no date window, so an orphaned customer number stays
            // listed until its rows are moved or the customer exists again. The match is on the
            // untrimmed Client. SQL Server ignores trailing spaces when comparing, but leading
            // spaces do not match. A NULL Client never matches a customer, so all such rows form
            // one NULL group. The output has one row per unknown number, largest row count first.
            // Balance is the sum of its amounts, which shows how much is missing from every
            // statement.
            yield return new IntegrityCheck
            {
                Code = "DEB10",
                Area = "Debtors",
                Name = "Journal rows belong to a known customer",
                Description = "A row here is a customer number in the journal that isn't a customer (deleted, merged or mistyped), so its invoices, credits and payments are on no statement.",
                Sql = @"
SELECT j.Client, COUNT(*) AS JournalRows, SUM(j.Amount) AS Balance, MIN(j.JournalDate) AS FirstDate, MAX(j.JournalDate) AS LastDate
FROM dbo.Journal j
WHERE NOT EXISTS (SELECT 1 FROM dbo.Customer c WHERE c.CustomerNumber = j.Client)
GROUP BY j.Client
ORDER BY COUNT(*) DESC"
            };

            // Reversing a payment records a Payment Reversal row in the payments, under its own receipt
            // number, and a matching Payment Reversal row in the customer's journal.
            yield return new IntegrityCheck
            {
                Code = "DEB11",
                Area = "Debtors",
                Name = "Every payment reversal is in the customer journal",
                Description = "Reversing a receipt adds a Payment Reversal row to the customer's journal (under its own PR number) for the amount reversed. A row here is a reversed receipt with no such journal row for that customer and amount within a minute of the reversal, so the customer is still credited with money that was given back or moved.",
                Sql = @"
SELECT [Receipt Number] AS ReceiptNumber, PaymentDate, LTRIM(RTRIM(CustomerNumber)) AS CustomerNumber, AmountDue
INTO #R
FROM dbo.Payment
WHERE [Payment Type] = 'Payment Reversal' AND PaymentDate >= @From AND PaymentDate < @To;
SELECT LTRIM(RTRIM(Client)) AS Client, JournalDate, Reference, Amount
INTO #J
FROM dbo.Journal
WHERE JournalDesc = 'Payment Reversal' AND JournalDate >= DATEADD(day, -1, @From) AND JournalDate < DATEADD(day, 1, @To);

SELECT r.ReceiptNumber, r.PaymentDate, r.CustomerNumber, r.AmountDue AS Reversed
FROM #R r
WHERE ABS(r.AmountDue) > 0.005
  AND NOT EXISTS (SELECT 1 FROM #J j
                  WHERE j.Client = r.CustomerNumber AND ABS(ABS(j.Amount) - ABS(r.AmountDue)) <= 0.05
                    AND ABS(DATEDIFF(second, j.JournalDate, r.PaymentDate)) <= 60)
ORDER BY r.PaymentDate DESC"
            };

            // "0" means no ID number. A blank ID or a blank branch code kept a customer from being saved.
            yield return new IntegrityCheck
            {
                Code = "DEB12",
                Area = "Debtors",
                Name = "Customers have an ID number (or 0) and a branch code",
                Description = "A customer without an ID number crashed the duplicate-ID check when saving, so the customer could not be saved and the error was hidden (Cancel Add stayed on the screen). \"0\" is the placeholder for a customer without an ID. A blank branch code is refused by the database and leaves the customer out of branch reports. Fixed when adding customers 2026-12-04; the fix sets a blank ID to 0 and a blank branch code to NA.",
                Sql = @"
SELECT LTRIM(RTRIM(CustomerNumber)) AS CustomerNumber, CustomerName,
       CASE WHEN LTRIM(RTRIM(ISNULL(IdCoNo, ''))) = '' THEN 'blank' ELSE '' END AS IdNumber,
       CASE WHEN LTRIM(RTRIM(ISNULL(BranchCode, ''))) = '' THEN 'blank' ELSE '' END AS Branch
FROM dbo.Customer
WHERE LTRIM(RTRIM(ISNULL(IdCoNo, ''))) = '' OR LTRIM(RTRIM(ISNULL(BranchCode, ''))) = ''
ORDER BY CustomerNumber"
            };

            // Refunds on a receipt are weighed against every other payment on that receipt, so lay-by and
            // PeerFin payments and reversals count too.
            yield return new IntegrityCheck
            {
                Code = "DEB13",
                Area = "Debtors",
                Name = "No receipt is refunded more than it received",
                Description = "A payment refund pays back a receipt and is written under that receipt's number. The customer payment screen doesn't check for an earlier refund (only PeerFin and lay-by payments do), so a receipt can be refunded twice. A row here is a receipt whose refunds add up to more than was received on it (lay-by, PeerFin and every other payment on the receipt, less any reversal), so money went out that was never paid in.",
                Sql = @"
SELECT [Receipt Number] AS ReceiptNumber, MAX(PaymentDate) AS LastRefund, MIN(CustomerNumber) AS CustomerNumber,
       COUNT(*) AS Refunds, -SUM(AmountDue) AS Refunded
INTO #F
FROM dbo.Payment
WHERE [Payment Type] IN (" + RefundTypes + @") AND [Receipt Number] LIKE 'R[0-9]%'
GROUP BY [Receipt Number]
HAVING MAX(PaymentDate) >= @From AND MAX(PaymentDate) < @To;
CREATE CLUSTERED INDEX IX_F ON #F (ReceiptNumber);
SELECT pm.[Receipt Number] AS ReceiptNumber, SUM(pm.AmountDue) AS Received INTO #P
FROM dbo.Payment pm JOIN #F f ON f.ReceiptNumber = pm.[Receipt Number]
WHERE pm.[Payment Type] NOT IN (" + RefundTypes + @")
GROUP BY pm.[Receipt Number];

SELECT f.ReceiptNumber, f.LastRefund, f.CustomerNumber, ISNULL(p.Received, 0) AS Received, f.Refunds, f.Refunded
FROM #F f LEFT JOIN #P p ON p.ReceiptNumber = f.ReceiptNumber
WHERE f.Refunded > ISNULL(p.Received, 0) + 0.05
ORDER BY f.LastRefund DESC"
            };

            // Redemption claims carry no VAT, so any VAT on the header or a line of such an invoice marks an error.
            yield return new IntegrityCheck
            {
                Code = "DEB14",
                Area = "Debtors",
                Name = "Loyalty redemption claims carry no VAT",
                Description = "When a customer pays with MyBonus or AgriBonus points, Melvinix invoices the LoyaltyPlus debtor so LoyaltyPlus pays the shop back (item codes MBRED and ABRED). The customer's sale was already taxed in full at the till, where the points were only a way of paying, so the claim is not a sale and carries no VAT. Until now Melvinix split 15% VAT out of these invoices, which taxed the same sale twice and booked the claim as sales. A row here is a claim with VAT on it: ask the accountant to correct the VAT return and the sales for that period.",
                Sql = @"
SELECT h.InvoiceNumber, COALESCE(h.ClosedDate, h.InvoiceDate) AS InvoiceDate, h.CustomerNumber, h.CustomerName,
       h.Inclusive, h.VAT, SUM(ISNULL(l.[Discounted Total], 0)) AS Redeemed
FROM dbo.InvoiceHeader h JOIN dbo.InvoiceLine l ON l.InvoiceNumber = h.InvoiceNumber
WHERE UPPER(LTRIM(RTRIM(l.PartNumber))) IN (" + MelvinixDataLib.LoyaltyRedemption.SqlList + @") AND ISNULL(h.Cancelled, 0) = 0
  AND COALESCE(h.ClosedDate, h.InvoiceDate) >= @From AND COALESCE(h.ClosedDate, h.InvoiceDate) < @To
GROUP BY h.InvoiceNumber, COALESCE(h.ClosedDate, h.InvoiceDate), h.CustomerNumber, h.CustomerName, h.Inclusive, h.VAT
HAVING ABS(ISNULL(h.VAT, 0)) > 0.005 OR MAX(ISNULL(l.TAX, 0)) <> 0
ORDER BY InvoiceDate DESC"
            };
        }
    }
}

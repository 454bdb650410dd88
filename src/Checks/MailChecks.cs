/*
 * Builds the mail checks. Each one's Sql returns one row per finding, and its RequiresSql returns
 * 1 only when both tables it names exist. MAIL01 also carries FixSql, which clears the account
 * link on the mails its Sql lists and returns how many it changed; the other checks only report.
 * MAIL01 and MAIL02 share HasMail as their requirement, while MAIL03 and MAIL04 test their own
 * tables inline.
 */
using System.Collections.Generic;

namespace MiriVex.Checks
{
    /// <summary>Checks for the mail link.</summary>
    public static class MailChecks
    {
        /// <summary>Whether the mail tables are there.</summary>
        private const string HasMail =
            "SELECT CASE WHEN OBJECT_ID('dbo.MailMessage') IS NOT NULL AND OBJECT_ID('dbo.MailAccount') IS NOT NULL THEN 1 ELSE 0 END";

        /// <summary>Mails linked to a customer or supplier that isn't in its Customer/Supplier list - the
        /// table has no foreign key, so deleting an account (and a renumber) leaves its mails behind.</summary>
        private const string MissingAccount = @"
FROM dbo.MailMessage m
WHERE m.LinkType IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM dbo.Customer c WHERE m.LinkType = N'C' AND c.CustomerNumber = m.AccountNumber)
  AND NOT EXISTS (SELECT 1 FROM dbo.Supplier s WHERE m.LinkType = N'S' AND s.SupplierNumber = m.AccountNumber)";

        /// <summary>
        /// Yields the four checks in order from MAIL01 to MAIL04 and builds new instances on every
        /// enumeration.
        /// </summary>
        public static IEnumerable<IntegrityCheck> All()
        {
            // A mail is listed when its LinkType is set and no account matches it. Each NOT EXISTS
            // matches only its own LinkType: for a C mail the supplier test is always true, so the
            // customer lookup alone decides. A LinkType other than C or S passes both tests and is
            // always listed. FixSql repeats the same WHERE, so it touches the mails the query
            // lists at that moment. It sets the four link columns to NULL together, then SELECT
            // @@ROWCOUNT returns the number of mails unlinked, which is 0 when none match.
            yield return new IntegrityCheck
            {
                Code = "MAIL01",
                Area = "Mail",
                Name = "Mails linked to a customer or supplier that does not exist",
                Description =
                    "Every mail received or sent is linked to a customer (C) or supplier (S) account, from the account number at the "
                    + "start of its subject, the mail it answers, a document number or the address. A row here is a mail linked to an "
                    + "account number that is not in the Customer or Supplier list (the account was deleted or renumbered), so it shows "
                    + "on no account. Fix Selected moves these mails to the Unlinked folder of the Mail Inbox, where they can be linked "
                    + "to the right account by hand.",
                Sql = @"
SELECT m.Id, CASE m.Direction WHEN N'In' THEN N'Received' ELSE N'Sent' END AS Direction, m.MailDate, m.UserName,
       m.FromAddress AS [From], m.ToAddress AS [To], m.Subject, m.LinkType, m.AccountNumber, m.MatchMethod" + MissingAccount + @"
ORDER BY m.MailDate DESC;",
                RequiresSql = HasMail,
                FixSql = @"
UPDATE m SET LinkType = NULL, AccountNumber = NULL, MatchMethod = NULL, LinkedBy = NULL" + MissingAccount + @";
SELECT @@ROWCOUNT;",
                FixDescription =
                    "Removes the link of these mails, so they show in the Unlinked folder of the Mail Inbox to be linked again by hand."
            };

            // Only enabled mailboxes are listed. A LastError that is empty or holds only spaces
            // counts as no error, so a blank value removes the row.
            yield return new IntegrityCheck
            {
                Code = "MAIL02",
                Area = "Mail",
                Name = "Mailboxes Melvinix could not read",
                Description =
                    "Melvinix reads each user's own mailbox (Menu > File > Mailer Configuration > My Mailbox) every 10 minutes while they are "
                    + "logged in. A row here is a mailbox whose last read failed, with the error the mail server gave, so replies from "
                    + "customers and suppliers are not arriving in Melvinix. Usually the password was changed, POP or IMAP is switched off at "
                    + "the mail host, Gmail needs an app password, or the Microsoft sign-in of an Outlook 365 mailbox has expired. The "
                    + "user puts it right in My Mailbox and clicks Test.",
                Sql = @"
SELECT a.Id, a.UserName, a.EmailAddress, a.Server, a.Port, a.LastFetch, a.LastError
FROM dbo.MailAccount a
WHERE a.Enabled = 1 AND a.LastError IS NOT NULL AND LTRIM(RTRIM(a.LastError)) <> N''
ORDER BY a.UserName, a.EmailAddress;",
                RequiresSql = HasMail
            };

            yield return new IntegrityCheck
            {
                Code = "MAIL03",
                Area = "Mail",
                Name = "Active users without an e-mail address to send from",
                Description =
                    "When a user sends a mail from Melvinix, the From address is the e-mail on their user account, or else one of their "
                    + "extra addresses (Configuration > User Accounts). A row here is an active user with neither (the field is empty "
                    + "or holds something like \"none\"), so the From box stays empty and they can't send mail until it is filled in. "
                    + "Users who never send mail can be ignored.",
                Sql = @"
SELECT u.UserID, u.Username, u.Firstname, u.Surname, u.EMail
FROM dbo.UsersNew u
WHERE u.Active = 1
  AND NOT (ISNULL(LTRIM(RTRIM(u.EMail)), N'') LIKE N'_%@_%' AND LTRIM(RTRIM(u.EMail)) NOT LIKE N'% %')
  AND NOT EXISTS (SELECT 1 FROM dbo.UserEmails e
                  WHERE e.UserID = u.UserID AND LTRIM(RTRIM(e.UserEmail)) LIKE N'_%@_%' AND LTRIM(RTRIM(e.UserEmail)) NOT LIKE N'% %')
ORDER BY u.Username;",
                RequiresSql = "SELECT CASE WHEN OBJECT_ID('dbo.UsersNew') IS NOT NULL AND OBJECT_ID('dbo.UserEmails') IS NOT NULL THEN 1 ELSE 0 END"
            };

            // Each of the three UNION ALL parts reports one problem, so a group can show several
            // rows. No main account means MainCustomerNumber is not among the group's own members.
            // The e-mail test only asks for a character on each side of an @ somewhere in EmailTo:
            // x@y passes, while @y and an empty value fail. ORDER BY 2, 3 sorts by GroupName, then
            // by the customer number column.
            yield return new IntegrityCheck
            {
                Code = "MAIL04",
                Area = "Mail",
                Name = "Customer groups that can't be e-mailed as they are",
                Description =
                    "A customer group (Reports > Customers > Customer groups) sends the latest invoice and statement of each of its "
                    + "companies in one e-mail. A row here is a group with a company that is no longer in the Customer list, without a "
                    + "main account, or without an e-mail address. Changing a customer's number or merging customers keeps the group "
                    + "right. Open the group, put it right and save it.",
                Sql = @"
SELECT g.Id, g.GroupName, m.CustomerNumber, N'This company is not in the Customer list' AS Problem
FROM dbo.CustomerGroup g JOIN dbo.CustomerGroupMember m ON m.GroupId = g.Id
WHERE NOT EXISTS (SELECT 1 FROM dbo.Customer c WHERE c.CustomerNumber = m.CustomerNumber)
UNION ALL
SELECT g.Id, g.GroupName, g.MainCustomerNumber, N'No main account'
FROM dbo.CustomerGroup g
WHERE NOT EXISTS (SELECT 1 FROM dbo.CustomerGroupMember m WHERE m.GroupId = g.Id AND m.CustomerNumber = g.MainCustomerNumber)
UNION ALL
SELECT g.Id, g.GroupName, g.MainCustomerNumber, N'No e-mail address'
FROM dbo.CustomerGroup g WHERE ISNULL(g.EmailTo, N'') NOT LIKE N'%_@_%'
ORDER BY 2, 3;",
                RequiresSql = "SELECT CASE WHEN OBJECT_ID('dbo.CustomerGroup') IS NOT NULL AND OBJECT_ID('dbo.CustomerGroupMember') IS NOT NULL THEN 1 ELSE 0 END"
            };
        }
    }
}

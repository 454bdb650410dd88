using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MiriVex.Tests
{
    /// <summary>SCH01: the columns of the LINQ to SQL data classes, compared with the database.</summary>
    public class SchemaTests
    {
        private static IntegrityCheck Sch01()
        {
            return CheckCatalog.All().Single(c => c.Code == "SCH01");
        }

        [Fact]
        public void EachMappedColumnIsSentOnceWithTheDefinitionItsTypeGives()
        {
            string sql = Sch01().Sql;
            // Journal is mapped by both contexts: its columns go once, under the first.
            Assert.Single(Regex.Matches(sql, "N'Journal', N'Client'").Cast<Match>());
            // A key column is sent with NULL in place of a definition.
            Assert.Contains("(N'MelvinixDataContext', N'dbo', N'Journal', N'JournalKey', N'Int', NULL)", sql);
            Assert.Contains("(N'MelvinixDataContext', N'dbo', N'Journal', N'Client', N'NVarChar(20)', N'NVarChar(20) NULL')", sql);
            // A NOT NULL column gets a default constraint named DF_<table>_<column>, as SQL Server
            // needs in order to add such a column to a table that already has rows.
            Assert.Contains("(N'MelvinixDataContext', N'dbo', N'Journal', N'Amount', N'Decimal(18,2)', N'Decimal(18,2) NOT NULL CONSTRAINT [DF_Journal_Amount] DEFAULT (0)')", sql);
            Assert.Contains("(N'MelvinixDataContext', N'dbo', N'Journal', N'Posted', N'Bit', N'Bit NOT NULL CONSTRAINT [DF_Journal_Posted] DEFAULT (0)')", sql);
            Assert.Contains("(N'MelvinixDataContext', N'dbo', N'ACCJournals', N'JournalDescription', N'NVarChar(100)', N'NVarChar(100) NOT NULL CONSTRAINT [DF_ACCJournals_JournalDescription] DEFAULT (N'''')')", sql);
            // With no DbType the CLR type decides, and a value type is NOT NULL.
            Assert.Contains("(N'HistoryDCDataContext', N'dbo', N'InventoryTransaction', N'Quantity', N'Float', N'Float NULL')", sql);
            Assert.Contains("(N'HistoryDCDataContext', N'dbo', N'InventoryTransaction', N'DateTime', N'DateTime', N'DateTime NOT NULL CONSTRAINT [DF_InventoryTransaction_DateTime] DEFAULT (''19000101'')')", sql);
            // All mapped columns go in a single multi-row INSERT.
            Assert.Single(Regex.Matches(sql, "INSERT INTO #Mapped VALUES").Cast<Match>());
            Assert.Contains("ELSE 'Fix Selected adds it' END AS Fix", sql);
        }

        [Fact]
        public void TheFixAddsTheMissingColumnsAndReturnsHowMany()
        {
            IntegrityCheck check = Sch01();
            Assert.Contains("EXEC sp_executesql @sql;", check.FixSql);
            // The fix shares the check's SQL up to the point where #Mapped is dropped, so both see
            // the same mapped columns.
            Assert.Equal(check.Sql.Substring(0, check.Sql.IndexOf("DROP TABLE #Mapped;")), check.FixSql.Substring(0, check.FixSql.IndexOf("DROP TABLE #Mapped;")));
            using (var db = new StandIn(0, "== N' ADD ' + QUOTENAME(ColumnName)", "columns: N int", "2"))
            {
                Assert.Equal(2, db.Runner().Fix(check, System.DateTime.Today, System.DateTime.Today));
                Assert.Contains("INSERT INTO #Mapped VALUES (N'MelvinixDataContext'", db.Log);
            }
        }
    }
}

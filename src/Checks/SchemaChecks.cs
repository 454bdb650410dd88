/*
 * Reads the LINQ to SQL attribute mappings of two data contexts into a list of every persistent,
 * non-association column. It then compares that list with INFORMATION_SCHEMA to find columns
 * missing from tables and views that do exist. BuildSql writes the mapping as literal VALUES rows
 * into a temporary table, then appends either a report query or a fix that runs ALTER TABLE ...
 * ADD through dynamic SQL. ColumnDefinition derives each column's type and add clause from the
 * member's DbType, falling back to its CLR type. The same builder produces both Sql and FixSql, so
 * the report and the fix always see the same mapped set.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MiriVex.Checks
{
    /// <summary>
    /// The live mapping between Melvinix and the database: every persistent column the LINQ data classes declare
    /// (Melvinix.dbml's .designer.cs and HistoryDC) is checked against the actual tables and views. A column the
    /// data class expects that the database doesn't have makes every query over that mapping throw "Invalid
    /// column name".
    /// Read-only; the Fix button adds missing columns for the types the data classes declare.
    /// </summary>
    public static class SchemaChecks
    {
        /// <summary>
        /// Yields the single SCH01 check. Both SQL texts are built, by reflecting over the data
        /// contexts, each time the check is enumerated.
        /// </summary>
        public static IEnumerable<IntegrityCheck> All()
        {
            yield return new IntegrityCheck
            {
                Code = "SCH01",
                Area = "Database",
                Name = "Columns Melvinix reads exist in the database",
                Description =
                    "Melvinix reads many tables and views through its LINQ data classes (Melvinix.dbml and HistoryDC.dbml), which name every column they read. A " +
                    "row here is a column a data class expects that the table or view does not have, so every screen that reads it fails with \"Invalid " +
                    "column name\" - for example the login after a right was removed from vUserRights (rebuilt from the user rights list at login) while " +
                    "the Users class still read it. Tables that don't exist at all in this database are not listed (older versions). Correct it in the " +
                    "code (remove the column from the .dbml and .designer.cs) or add the column to the database. The Fix column says what Fix Selected " +
                    "does with each row.",
                Sql = BuildSql(false),
                FixSql = BuildSql(true),
                FixDescription = "Adds each missing column to its table, with the type the data class gives it. A column the class can't read as empty " +
                    "(NULL) gets a default (0, an empty text or 1900-01-01), so existing rows have a value. Columns missing from a view, and identity " +
                    "columns, are left for a person."
            };
        }

        // one VALUES row per persistent mapped column, then the missing ones: the columns whose table or view
        // exists but the column doesn't
        private static string BuildSql(bool fix)
        {
            var values = new List<string>();
            // Keys are schema.table.column compared without regard to case. A column mapped by
            // both contexts, or by two classes on one table, is therefore sent once, under the
            // first context that declares it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var contextType in DataContextTypes())
            {
                // AttributeMappingSource reads the mapping attributes on the context type, so
                // building the model needs no database connection.
                var model = new AttributeMappingSource().GetModel(contextType);
                foreach (var table in model.GetTables())
                {
                    string schema, name;
                    SplitTableName(table.TableName, out schema, out name);
                    // Association members are entity references and sets with no column of their
                    // own, so only persistent non-association members count as real columns.
                    foreach (var member in table.RowType.DataMembers.Where(m => m.IsPersistent && !m.IsAssociation))
                    {
                        // MappedName may carry brackets, which names in INFORMATION_SCHEMA never
                        // do.
                        string column = Unbracket(member.MappedName);
                        string key = schema + "." + name + "." + column;
                        // Add returns false for a key already seen, so the later duplicate is
                        // skipped.
                        if (!seen.Add(key))
                            continue;
                        string type, definition;
                        ColumnDefinition(member, name, column, out type, out definition);
                        // Every value goes through Esc, so a quote in a name cannot end the N''
                        // literal. A null definition is written as SQL NULL, which marks the
                        // column as one the fix leaves alone.
                        values.Add("(N'" + Esc(contextType.Name) + "', N'" + Esc(schema) + "', N'" + Esc(name) + "', N'" + Esc(column) + "', N'" +
                            Esc(type) + "', " + (definition == null ? "NULL" : "N'" + Esc(definition) + "'") + ")");
                    }
                }
            }

            var sql = new StringBuilder();
            sql.AppendLine("CREATE TABLE #Mapped (DataClass nvarchar(128), TableSchema nvarchar(128), TableName nvarchar(256), ColumnName nvarchar(256), ColumnType nvarchar(200), AddDefinition nvarchar(800));");
            // SQL Server accepts at most 1000 rows in one VALUES list, so rows are inserted in
            // batches of 900. For example, 2000 columns give three INSERTs of 900, 900 and 200
            // rows.
            for (int i = 0; i < values.Count; i += 900)
                sql.AppendLine("INSERT INTO #Mapped VALUES " + string.Join(",", values.Skip(i).Take(900)) + ";");
            // The join to INFORMATION_SCHEMA.TABLES keeps only tables and views that exist, so a
            // mapping for an absent table yields nothing. TABLE_TYPE is kept to tell views from
            // base tables.
            sql.AppendLine(
"\r\nSELECT m.DataClass, m.TableSchema, m.TableName, m.ColumnName, m.ColumnType, m.AddDefinition, t.TABLE_TYPE AS TableType\r\n" +
"INTO #Missing\r\nFROM #Mapped m\r\nJOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = m.TableSchema AND t.TABLE_NAME = m.TableName\r\n" +
"WHERE NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS c\r\n" +
"                  WHERE c.TABLE_SCHEMA = m.TableSchema AND c.TABLE_NAME = m.TableName AND c.COLUMN_NAME = m.ColumnName);\r\n" +
"DROP TABLE #Mapped;");

            if (!fix)
            {
                // The Fix label follows the same order as the fix's filter, view first and then
                // identity, so a missing column on a view is labelled as a view whatever its
                // definition.
                sql.AppendLine(
"\r\nSELECT DataClass, TableSchema + '.' + TableName AS TableOrView, ColumnName AS MissingColumn, ColumnType,\r\n" +
"       CASE WHEN TableType <> 'BASE TABLE' THEN 'View: correct the view or the data class'\r\n" +
"            WHEN AddDefinition IS NULL THEN 'Identity column: needs a person'\r\n" +
"            ELSE 'Fix Selected adds it' END AS Fix\r\nFROM #Missing\r\nORDER BY TableName, ColumnName;\r\nDROP TABLE #Missing;");
            }
            else
            {
                // Concatenates one ALTER TABLE per base-table row that has a definition, with
                // every name passed through QUOTENAME, and runs them as one dynamic batch. If no
                // row qualifies, @sql stays empty and nothing is executed. The only result set is
                // @n, the number of columns it set out to add.
                sql.AppendLine(
"\r\nDECLARE @sql nvarchar(max) = N'';\r\nSELECT @sql = @sql + N'ALTER TABLE ' + QUOTENAME(TableSchema) + N'.' + QUOTENAME(TableName) + N' ADD ' + QUOTENAME(ColumnName) +\r\n" +
"              N' ' + AddDefinition + N';' + NCHAR(10)\r\n" +
"FROM #Missing\r\nWHERE TableType = 'BASE TABLE' AND AddDefinition IS NOT NULL;\r\n" +
"DECLARE @n int = (SELECT COUNT(*) FROM #Missing WHERE TableType = 'BASE TABLE' AND AddDefinition IS NOT NULL);\r\n" +
"IF @sql <> N'' EXEC sp_executesql @sql;\r\nDROP TABLE #Missing;\r\nSELECT @n;");
            }
            return sql.ToString();
        }

        // out: the ADO column type (as the query returns it), null for an identity column (left alone), and the
        // text to append to ALTER TABLE ... ADD for a missing one: T-SQL type then NULL / NOT NULL DEFAULT / identity
        internal static void ColumnDefinition(MetaDataMember member, string table, string column, out string type, out string definition)
        {
            // A missing DbType becomes empty, so the CLR type decides instead.
            string raw = (member.DbType ?? "").Trim();
            string upper = raw.ToUpperInvariant();
            // A non-nullable value type such as int cannot receive NULL when read, so it counts as
            // NOT NULL even when DbType omits the words.
            bool notNull = upper.Contains("NOT NULL") || (member.Type.IsValueType && Nullable.GetUnderlyingType(member.Type) == null);
            // Either a DbType mentioning IDENTITY or IsDbGenerated marks identity, and such a
            // column gets no definition.
            bool identity = upper.Contains("IDENTITY") || member.IsDbGenerated;
            // strip the nullability words and the identity seed off, whatever the row says
            type = Regex.Replace(raw, @"\bNOT\s+NULL\b|\bNULL\b|\bIDENTITY\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?", "", RegexOptions.IgnoreCase);
            // Collapses the gaps the removal leaves; "Int NOT NULL IDENTITY" ends as "Int".
            type = Regex.Replace(type, @"\s+", " ").Trim();
            // Runs only when DbType named no type. An unsupported CLR type still leaves it empty.
            if (type.Length == 0) type = SqlTypeOf(member.Type);
            // With no usable type, as with identity, the column is reported but never added.
            if (identity || type.Length == 0)
            {
                definition = null;
                return;
            }
            if (!notNull)
            {
                // Nullable columns need no default, since existing rows simply get NULL.
                definition = type + " NULL";
                return;
            }
            // Table Journal and column Posted give DF_Journal_Posted. SQL Server names hold at
            // most 128 characters, hence the cut.
            string constraint = "DF_" + table + "_" + column;
            if (constraint.Length > 128)
                constraint = constraint.Substring(0, 128);
            // A ] inside the bracketed name is doubled. Because the DEFAULT is given in the same
            // ADD as NOT NULL, existing rows are filled with it; a non-null Decimal(18,2) ends
            // with "DEFAULT (0)".
            definition = type + " NOT NULL CONSTRAINT [" + constraint.Replace("]", "]]") + "] DEFAULT (" + DefaultFor(type) + ")";
        }

        private static string SqlTypeOf(Type t)
        {
            // Nullable<T> maps to the same SQL type as T, because nullability is decided in
            // ColumnDefinition.
            t = Nullable.GetUnderlyingType(t) ?? t;
            // The CLR string type carries no length, so 255 is used.
            if (t == typeof(string)) return "NVarChar(255)";
            if (t == typeof(int)) return "Int";
            if (t == typeof(short)) return "SmallInt";
            if (t == typeof(long)) return "BigInt";
            if (t == typeof(byte)) return "TinyInt";
            if (t == typeof(bool)) return "Bit";
            if (t == typeof(double)) return "Float";
            if (t == typeof(float)) return "Real";
            if (t == typeof(decimal)) return "Decimal(18,4)";
            if (t == typeof(DateTime)) return "DateTime";
            if (t == typeof(Guid)) return "UniqueIdentifier";
            if (t == typeof(char)) return "NChar(1)";
            // Any other CLR type, byte[] for example, gives an empty type, so ColumnDefinition
            // leaves the column without a definition.
            return "";
        }

        // a value for a NOT NULL column a mapping can't read as empty
        private static string DefaultFor(string type)
        {
            // Tests run in order on substrings of the lowercased type. Anything containing char,
            // text or xml gets an empty string, while Int, Bit, Decimal and other numbers fall
            // through to 0.
            string lower = type.ToLowerInvariant();
            if (lower.Contains("char") || lower.Contains("text") || lower.Contains("xml")) return "N''";
            if (lower.Contains("date") || lower.Contains("time")) return "'19000101'";
            // Each existing row gets its own new GUID.
            if (lower.Contains("uniqueidentifier")) return "NEWID()";
            if (lower.Contains("binary") || lower.Contains("image")) return "0x";
            return "0";
        }

        // the data contexts whose columns Melvinix reads: the app's dbml and the history one
        private static IEnumerable<Type> DataContextTypes()
        {
            // Both contexts are read, and their order decides which DataClass a shared column is
            // shown under.
            yield return typeof(MelvinixDataLib.MelvinixDataContext);
            yield return typeof(MelvinixDataLib.HistoryModel.HistoryDCDataContext);
        }

        // "[dbo].[ACCJournals]" / "dbo.Journal" -> schema and name, brackets removed
        private static void SplitTableName(string tableName, out string schema, out string name)
        {
            string t = (tableName ?? "").Trim();
            int dot = t.IndexOf('.');
            // Splits at the first dot, so "dbo.Journal" gives dbo and Journal. A name starting
            // with "[" is handled below instead, because a bracketed name may itself contain a
            // dot.
            if (dot > 0 && !t.StartsWith("["))
            {
                schema = Unbracket(t.Substring(0, dot));
                name = Unbracket(t.Substring(dot + 1));
                return;
            }
            if (t.StartsWith("[") && t.Contains("].["))
            {
                // For "[dbo].[ACCJournals]" split is 4, so the schema part is "[dbo]" and the name
                // part starts at split + 2 as "[ACCJournals]". Each is then unbracketed.
                int split = t.IndexOf("].[", StringComparison.Ordinal);
                schema = Unbracket(t.Substring(0, split + 1));
                name = Unbracket(t.Substring(split + 2));
                return;
            }
            // A bare name, or a bracketed one such as "[a.b]" with no "].[", is taken as being in
            // dbo.
            schema = "dbo";
            name = Unbracket(t);
        }

        private static string Unbracket(string s)
        {
            s = (s ?? "").Trim();
            // Removes one pair of outer brackets, and only when both are present, so "[x" stays as
            // it is.
            if (s.Length >= 2 && s[0] == '[' && s[s.Length - 1] == ']')
                return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Doubles single quotes for use inside an N'...' literal; null becomes an empty string.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("'", "''"); }
    }
}

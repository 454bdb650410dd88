/*
 * Stand-in for Microsoft SQL Server on these machines: the answers file it replies from. It runs
 * no T-SQL; a batch gets the answer of the first entry whose phrase it contains.
 *
 *   # a comment
 *   == OBJECT_ID('dbo.NumberPool')        an entry: the phrase the batch must contain
 *   columns: Ok int                       a result set: name type | name type ...
 *   1                                     its rows: values split by |, NULL for a null
 *   == FROM dbo.InventoryWarehouse
 *   columns: PartNumber nvarchar | Qty float | Counted datetime | Deleted bit | Cost decimal(18,2)
 *   A100 | -2 | 2026-01-31 | 0 | 12.50
 *   == dbo.Broken
 *   error: Invalid object name 'dbo.Broken'.
 *
 * Types: int, bigint, float, decimal(p,s), nvarchar, datetime, bit. An entry may hold several
 * result sets; one with no rows is an empty result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SqlServerStandIn
{
    public class Column
    {
        public string Name;
        public string Type;       // int, bigint, float, decimal, nvarchar, datetime, bit
        public byte Precision = 38, Scale = 4;
    }

    public class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class Answer
    {
        public string Phrase;
        public string Error;
        public List<ResultSet> Results = new List<ResultSet>();
    }

    public static class Answers
    {
        public static List<Answer> Load(string path)
        {
            return Parse(File.ReadAllLines(path));
        }

        public static List<Answer> Parse(IEnumerable<string> lines)
        {
            var answers = new List<Answer>();
            Answer current = null;
            int number = 0;
            foreach (string raw in lines)
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("=="))
                {
                    current = new Answer { Phrase = line.Substring(2).Trim() };
                    answers.Add(current);
                }
                else if (current == null)
                    throw new FormatException("Line " + number + ": an answer starts with == and its phrase.");
                else if (line.StartsWith("error:"))
                    current.Error = line.Substring(6).Trim();
                else if (line.StartsWith("columns:"))
                    current.Results.Add(new ResultSet { Columns = line.Substring(8).Split('|').Select(c => ParseColumn(c, number)).ToList() });
                else if (current.Results.Count == 0)
                    throw new FormatException("Line " + number + ": rows follow a columns: line.");
                else
                {
                    ResultSet set = current.Results[current.Results.Count - 1];
                    string[] fields = line.Split('|');
                    if (fields.Length != set.Columns.Count)
                        throw new FormatException("Line " + number + ": " + set.Columns.Count + " values expected.");
                    set.Rows.Add(fields.Select((f, i) => ParseValue(f.Trim(), set.Columns[i], number)).ToArray());
                }
            }
            return answers;
        }

        /// <summary>The first answer whose phrase the batch contains, case aside, or null.</summary>
        public static Answer Find(List<Answer> answers, string batch)
        {
            return answers.FirstOrDefault(a => batch.IndexOf(a.Phrase, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static Column ParseColumn(string text, int number)
        {
            string[] parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new FormatException("Line " + number + ": each column is a name and a type.");
            string type = parts[parts.Length - 1].ToLowerInvariant();
            var column = new Column { Name = string.Join(" ", parts.Take(parts.Length - 1)), Type = type };
            if (type.StartsWith("decimal"))
            {
                column.Type = "decimal";
                string[] ps = type.Substring(7).Trim('(', ')').Split(',');
                if (ps.Length == 2)
                {
                    column.Precision = byte.Parse(ps[0]);
                    column.Scale = byte.Parse(ps[1]);
                }
            }
            else if (!new[] { "int", "bigint", "float", "nvarchar", "datetime", "bit" }.Contains(type))
                throw new FormatException("Line " + number + ": unknown type " + type + ".");
            return column;
        }

        private static object ParseValue(string text, Column column, int number)
        {
            if (text == "NULL") return null;
            try
            {
                switch (column.Type)
                {
                    case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                    case "bigint": return long.Parse(text, CultureInfo.InvariantCulture);
                    case "float": return double.Parse(text, CultureInfo.InvariantCulture);
                    case "decimal": return decimal.Parse(text, CultureInfo.InvariantCulture);
                    case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture);
                    case "bit": return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                    default: return text;
                }
            }
            catch (FormatException)
            {
                throw new FormatException("Line " + number + ": " + text + " is not a " + column.Type + ".");
            }
        }
    }
}

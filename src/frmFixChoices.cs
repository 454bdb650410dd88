/*
 * Asks, before a fix that needs it (STK06), what each of its records should become: one row per
 * record with a drop-down of the options under the check's heading, blank by default. OK hands
 * the answers back as Choices and as the Summary lines of the confirmation; Cancel drops the fix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;

namespace MiriVex
{
    public partial class frmFixChoices : XtraForm
    {
        /// <summary>The records with one more column, named after the heading, holding each choice.</summary>
        private readonly DataTable table;
        private readonly DataColumn choiceColumn;

        public frmFixChoices(string title, string prompt, string heading, DataTable records, List<string> options)
        {
            InitializeComponent();
            Text = title;
            lblPrompt.Text = prompt;

            table = records.Copy();
            string name = string.IsNullOrWhiteSpace(heading) ? "Choice" : heading;
            while (table.Columns.Contains(name)) name += " ";
            choiceColumn = table.Columns.Add(name, typeof(string));

            gvRecords.BeginInit();
            gcRecords.DataSource = table;
            gvRecords.PopulateColumns();
            foreach (GridColumn column in gvRecords.Columns)
                column.OptionsColumn.AllowEdit = false;
            GridColumn choice = gvRecords.Columns[choiceColumn.ColumnName];
            choice.OptionsColumn.AllowEdit = true;
            var list = new RepositoryItemComboBox();
            // The empty entry lets a choice be taken back to "leave as it is".
            list.Items.Add("");
            list.Items.AddRange(options);
            choice.ColumnEdit = list;
            choice.Width = 150;
            gvRecords.EndInit();
        }

        /// <summary>
        /// One pair per record: its first column (null for a NULL value) and the option chosen, or
        /// an empty string when left blank.
        /// </summary>
        public List<KeyValuePair<string, string>> Choices
        {
            get
            {
                return table.Rows.Cast<DataRow>()
                    .Select(r => new KeyValuePair<string, string>(r.IsNull(0) ? null : Convert.ToString(r[0]), Convert.ToString(r[choiceColumn])))
                    .ToList();
            }
        }

        /// <summary>
        /// The chosen moves, one line each, with the record as its second column shows it
        /// ("OLD -> MAIN"); empty when nothing was chosen.
        /// </summary>
        public string Summary
        {
            get
            {
                int shown = table.Columns.Count > 2 ? 1 : 0;
                return string.Join(Environment.NewLine, table.Rows.Cast<DataRow>()
                    .Where(r => Convert.ToString(r[choiceColumn]).Length > 0)
                    .Select(r => Convert.ToString(r[shown]) + " -> " + r[choiceColumn]));
            }
        }
    }
}

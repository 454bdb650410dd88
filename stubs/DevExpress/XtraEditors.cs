/*
 * Replacement of DevExpress for these machines: the XtraEditors that the System Integrity window
 * uses, built on plain Windows Forms controls, with only the members its code calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form { }

    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }

    public class SimpleButton : Button { }

    public class LabelControl : Label
    {
        public LabelControl() { AutoSize = true; }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        public PanelControl() { BorderStyle = BorderStyle.FixedSingle; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>One side of a SplitContainerControl.</summary>
    public class SplitGroupPanel : Panel, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>
    /// Two panels with a splitter between them: side by side, or one above the other when
    /// Horizontal is false. SplitterPosition is the size of Panel1.
    /// </summary>
    public class SplitContainerControl : SplitContainer, ISupportInitialize
    {
        public SplitContainerControl()
        {
            base.Panel1.Controls.Add(Panel1);
            base.Panel2.Controls.Add(Panel2);
        }

        public new SplitGroupPanel Panel1 { get; } = new SplitGroupPanel { Dock = DockStyle.Fill };
        public new SplitGroupPanel Panel2 { get; } = new SplitGroupPanel { Dock = DockStyle.Fill };

        public bool Horizontal
        {
            get { return Orientation == Orientation.Vertical; }
            set { Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        }

        public int SplitterPosition
        {
            get { return SplitterDistance; }
            set { SplitterDistance = value; }
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    public class MemoEdit : TextBox
    {
        public MemoEdit()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Vertical;
            Properties = new RepositoryItemMemoEdit(this);
        }

        public RepositoryItemMemoEdit Properties { get; }
    }

    /// <summary>
    /// A date picker whose EditValue may be null, which shows as an empty box until a date is
    /// chosen; DateTime is DateTime.MinValue then.
    /// </summary>
    public class DateEdit : DateTimePicker
    {
        private bool empty = true;
        private bool setting;

        public DateEdit()
        {
            Format = DateTimePickerFormat.Custom;
            CustomFormat = " ";
            ValueChanged += (s, e) => { if (!setting) ShowDate(true); };
            CloseUp += (s, e) => ShowDate(true);
        }

        public RepositoryItemDateEdit Properties { get; } = new RepositoryItemDateEdit();

        public object EditValue
        {
            get { return empty ? null : Value; }
            set
            {
                bool hasDate = value != null && value != DBNull.Value;
                if (hasDate)
                {
                    setting = true;
                    try { Value = Convert.ToDateTime(value); }
                    finally { setting = false; }
                }
                ShowDate(hasDate);
            }
        }

        public DateTime DateTime
        {
            get { return empty ? DateTime.MinValue : Value; }
            set { EditValue = value; }
        }

        private void ShowDate(bool hasDate)
        {
            empty = !hasDate;
            CustomFormat = empty ? " " : CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        }
    }

    public class CheckEdit : CheckBox
    {
        public CheckEdit()
        {
            AutoSize = false;
            Properties = new RepositoryItemCheckEdit(this);
        }

        public RepositoryItemCheckEdit Properties { get; }

        public object EditValue
        {
            get { return Checked; }
            set { Checked = value is bool && (bool)value; }
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines { Combo }

    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public ButtonPredefines Kind { get; }
    }

    public class EditorButtonCollection : List<EditorButton> { }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>The settings of an editor; Properties of each editor and ColumnEdit of a grid column.</summary>
    public class RepositoryItem : ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class RepositoryItemMemoEdit : RepositoryItem
    {
        private readonly TextBox owner;
        internal RepositoryItemMemoEdit(TextBox owner) { this.owner = owner; }

        public bool ReadOnly
        {
            get { return owner.ReadOnly; }
            set { owner.ReadOnly = value; }
        }
    }

    public class RepositoryItemTimeEdit : RepositoryItem
    {
        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
    }

    public class RepositoryItemDateEdit : RepositoryItemTimeEdit
    {
        public RepositoryItemTimeEdit CalendarTimeProperties { get; } = new RepositoryItemTimeEdit();
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private readonly CheckBox owner;
        internal RepositoryItemCheckEdit(CheckBox owner) { this.owner = owner; }

        public string Caption
        {
            get { return owner.Text; }
            set { owner.Text = value; }
        }
    }

    /// <summary>A drop-down list of the Items to choose from, for a grid column's ColumnEdit.</summary>
    public class RepositoryItemComboBox : RepositoryItem
    {
        public List<object> Items { get; } = new List<object>();
    }
}

/*
 * Replacement of DevExpress for these machines: GridControl and GridView on a Windows Forms
 * DataGridView, with only the members the System Integrity window calls. A row handle is the
 * row's index in the bound list; the grid does not sort, so the two stay the same.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.Utils
{
    public enum FormatType { None, Numeric, DateTime }

    public class FormatInfo
    {
        public string FormatString { get; set; } = "";
        public FormatType FormatType { get; set; }
    }

    public class AppearanceObject
    {
        public Color BackColor { get; set; }
    }
}

namespace DevExpress.XtraGrid
{
    /// <summary>Shows its MainView's columns and the rows of DataSource.</summary>
    public class GridControl : Panel, ISupportInitialize
    {
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersWidth = 24,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window
        };
        internal readonly Label Caption = new Label { Dock = DockStyle.Top, Visible = false, TextAlign = ContentAlignment.MiddleCenter };
        private object dataSource;
        private GridView mainView;

        public GridControl()
        {
            Controls.Add(Grid);
            Controls.Add(Caption);
        }

        public object DataSource
        {
            get { return dataSource; }
            set
            {
                dataSource = value;
                if (mainView != null) mainView.Bind();
            }
        }

        public GridView MainView
        {
            get { return mainView; }
            set
            {
                mainView = value;
                value.GridControl = this;
                value.Bind();
            }
        }

        public List<BaseView> ViewCollection { get; } = new List<BaseView>();

        public void BeginInit() { }
        public void EndInit() { if (mainView != null) mainView.Bind(); }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
    }

    public class GridColumn
    {
        public string Caption { get; set; }
        public string FieldName { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; } = -1;
        public int Width { get; set; } = 75;
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public RepositoryItem ColumnEdit { get; set; }
    }

    public class GridColumnCollection : Collection<GridColumn>
    {
        private readonly GridView view;
        internal GridColumnCollection(GridView view) { this.view = view; }

        /// <summary>The column showing fieldName, or null.</summary>
        public GridColumn this[string fieldName]
        {
            get { return this.FirstOrDefault(c => string.Equals(c.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)); }
        }

        public void AddRange(GridColumn[] columns)
        {
            foreach (GridColumn column in columns) Items.Add(column);
            view.Bind();
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public class BaseView
    {
        public string Name { get; set; }
        public GridControl GridControl { get; set; }
        public string ViewCaption { get; set; }
    }

    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }
        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public class GridOptionsBehavior
    {
        public bool Editable { get; set; } = true;
    }

    public class GridOptionsSelection
    {
        public bool MultiSelect { get; set; }
    }

    public class GridOptionsView
    {
        public bool ShowGroupPanel { get; set; } = true;
        public bool ColumnAutoWidth { get; set; } = true;
        public bool ShowViewCaption { get; set; }
    }

    public class RowCellStyleEventArgs : EventArgs
    {
        public RowCellStyleEventArgs(int rowHandle, GridColumn column)
        {
            RowHandle = rowHandle;
            Column = column;
        }
        public int RowHandle { get; }
        public GridColumn Column { get; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    public delegate void RowCellStyleEventHandler(object sender, RowCellStyleEventArgs e);

    public class GridView : BaseView, ISupportInitialize
    {
        private GridControl attached;
        private int focused = -1;
        private GridColumn[] shown = new GridColumn[0];

        public GridView() { Columns = new GridColumnCollection(this); }
        public GridView(GridControl grid) : this() { GridControl = grid; }

        public GridColumnCollection Columns { get; }
        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();
        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();
        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public event RowCellStyleEventHandler RowCellStyle;
        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event EventHandler DoubleClick;

        public void BeginInit() { }
        public void EndInit() { Bind(); }

        /// <summary>The rows of the grid's DataSource, in the order shown.</summary>
        internal IList List
        {
            get { return GridControl == null || GridControl.DataSource == null ? null : ListBindingHelper.GetList(GridControl.DataSource) as IList; }
        }

        /// <summary>The visible columns, left to right.</summary>
        internal GridColumn[] VisibleColumns
        {
            get { return Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex < 0 ? int.MaxValue : c.VisibleIndex).ToArray(); }
        }

        /// <summary>Shows the columns and rows on the grid's DataGridView.</summary>
        internal void Bind()
        {
            if (GridControl == null || GridControl.MainView != this) return;
            DataGridView grid = GridControl.Grid;
            if (attached != GridControl)
            {
                attached = GridControl;
                grid.CellFormatting += Grid_CellFormatting;
                grid.CurrentCellChanged += (s, e) => Focus(grid.CurrentCellAddress.Y);
                grid.DataBindingComplete += (s, e) => Focus(grid.CurrentCellAddress.Y);
                grid.DoubleClick += (s, e) => { if (DoubleClick != null) DoubleClick(this, e); };
                grid.DataError += (s, e) => e.ThrowException = false;
                // A choice made in a drop-down is taken at once, as it is chosen.
                grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.CurrentCell is DataGridViewComboBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            }
            grid.ReadOnly = !OptionsBehavior.Editable;
            grid.MultiSelect = OptionsSelection.MultiSelect;
            grid.AutoSizeColumnsMode = OptionsView.ColumnAutoWidth ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
            GridControl.Caption.Text = ViewCaption;
            GridControl.Caption.Visible = OptionsView.ShowViewCaption;

            shown = VisibleColumns;
            grid.Columns.Clear();
            foreach (GridColumn column in shown)
            {
                var combo = column.ColumnEdit as RepositoryItemComboBox;
                DataGridViewColumn c = combo != null ? new DataGridViewComboBoxColumn() : new DataGridViewTextBoxColumn();
                if (combo != null) ((DataGridViewComboBoxColumn)c).Items.AddRange(combo.Items.ToArray());
                c.DataPropertyName = column.FieldName;
                c.HeaderText = column.Caption ?? column.FieldName;
                c.Name = column.FieldName;
                c.Width = column.Width;
                c.MinimumWidth = 20;
                c.FillWeight = Math.Max(column.Width, 1);
                c.ReadOnly = !column.OptionsColumn.AllowEdit;
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
                c.DefaultCellStyle.Format = column.DisplayFormat.FormatString;
                grid.Columns.Add(c);
            }
            if (!ReferenceEquals(grid.DataSource, GridControl.DataSource))
                grid.DataSource = GridControl.DataSource;
        }

        private void Focus(int handle)
        {
            if (handle == focused) return;
            int previous = focused;
            focused = handle;
            if (FocusedRowChanged != null) FocusedRowChanged(this, new FocusedRowChangedEventArgs(previous, handle));
        }

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= shown.Length || RowCellStyle == null) return;
            var args = new RowCellStyleEventArgs(e.RowIndex, shown[e.ColumnIndex]);
            RowCellStyle(this, args);
            if (!args.Appearance.BackColor.IsEmpty) e.CellStyle.BackColor = args.Appearance.BackColor;
        }

        /// <summary>The row object behind the handle (a DataRowView for a table), or null.</summary>
        public object GetRow(int rowHandle)
        {
            IList list = List;
            return list != null && rowHandle >= 0 && rowHandle < list.Count ? list[rowHandle] : null;
        }

        public object GetFocusedRow()
        {
            return GridControl == null ? null : GetRow(GridControl.Grid.CurrentCellAddress.Y);
        }

        public object GetRowCellValue(int rowHandle, string fieldName)
        {
            object row = GetRow(rowHandle);
            PropertyDescriptor property = row == null ? null : TypeDescriptor.GetProperties(row).Find(fieldName, true);
            return property == null ? null : property.GetValue(row);
        }

        /// <summary>The handles of the selected rows, in ascending order.</summary>
        public int[] GetSelectedRows()
        {
            if (GridControl == null) return new int[0];
            return GridControl.Grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(h => h).ToArray();
        }

        /// <summary>Shows the current values of the row objects.</summary>
        public void RefreshData()
        {
            if (GridControl != null) GridControl.Grid.Invalidate();
        }

        /// <summary>Replaces the columns with one for each field of the DataSource.</summary>
        public void PopulateColumns()
        {
            Columns.Clear();
            if (GridControl != null && GridControl.DataSource != null)
            {
                int index = 0;
                foreach (PropertyDescriptor property in ListBindingHelper.GetListItemProperties(GridControl.DataSource))
                    Columns.Add(new GridColumn { FieldName = property.Name, Caption = property.DisplayName, Visible = true, VisibleIndex = index++ });
            }
            Bind();
        }

        public void BestFitColumns()
        {
            if (GridControl != null) GridControl.Grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        public ViewInfo.GridHitInfo CalcHitInfo(Point pt)
        {
            var info = new ViewInfo.GridHitInfo();
            if (GridControl == null) return info;
            DataGridView grid = GridControl.Grid;
            Point p = grid.PointToClient(GridControl.PointToScreen(pt));
            DataGridView.HitTestInfo hit = grid.HitTest(p.X, p.Y);
            info.InRowCell = hit.Type == DataGridViewHitTestType.Cell && hit.RowIndex >= 0;
            info.RowHandle = hit.RowIndex >= 0 ? hit.RowIndex : ViewInfo.GridHitInfo.InvalidRowHandle;
            info.Column = hit.ColumnIndex >= 0 && hit.ColumnIndex < shown.Length ? shown[hit.ColumnIndex] : null;
            return info;
        }
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    /// <summary>What lies under a point of the grid.</summary>
    public class GridHitInfo
    {
        public const int InvalidRowHandle = int.MinValue;
        public bool InRowCell { get; internal set; }
        public int RowHandle { get; internal set; } = InvalidRowHandle;
        public GridColumn Column { get; internal set; }
    }
}

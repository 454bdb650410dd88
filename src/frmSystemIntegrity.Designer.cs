namespace MiriVex
{
    partial class frmSystemIntegrity
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.PanelControl pnlTop;
        private DevExpress.XtraEditors.SimpleButton btnRunAll;
        private DevExpress.XtraEditors.SimpleButton btnFix;
        private DevExpress.XtraEditors.SimpleButton btnRunSelected;
        private DevExpress.XtraEditors.SimpleButton btnExport;
        private DevExpress.XtraEditors.SimpleButton btnClose;
        private DevExpress.XtraEditors.LabelControl lblDatabase;
        private DevExpress.XtraEditors.LabelControl lblStatus;
        private DevExpress.XtraEditors.SplitContainerControl splitMain;
        private DevExpress.XtraGrid.GridControl gcChecks;
        private System.Windows.Forms.BindingSource bsChecks;
        private DevExpress.XtraGrid.Views.Grid.GridView gvChecks;
        private DevExpress.XtraGrid.Columns.GridColumn colCode;
        private DevExpress.XtraGrid.Columns.GridColumn colArea;
        private DevExpress.XtraGrid.Columns.GridColumn colName;
        private DevExpress.XtraGrid.Columns.GridColumn colStatus;
        private DevExpress.XtraGrid.Columns.GridColumn colProblems;
        private DevExpress.XtraGrid.Columns.GridColumn colSeconds;
        private DevExpress.XtraGrid.Columns.GridColumn colMessage;
        private DevExpress.XtraGrid.GridControl gcRows;
        private DevExpress.XtraGrid.Views.Grid.GridView gvRows;
        private DevExpress.XtraEditors.MemoEdit memoDescription;
        private System.ComponentModel.BackgroundWorker bgwRun;
        private DevExpress.XtraEditors.LabelControl lblPeriod;
        private DevExpress.XtraEditors.DateEdit dteFrom;
        private DevExpress.XtraEditors.LabelControl lblTo;
        private DevExpress.XtraEditors.DateEdit dteTo;
        private DevExpress.XtraEditors.CheckEdit chkSinceClean;
        private DevExpress.XtraGrid.Columns.GridColumn colPeriod;
        private DevExpress.XtraGrid.Columns.GridColumn colCleanTo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pnlTop = new DevExpress.XtraEditors.PanelControl();
            this.lblStatus = new DevExpress.XtraEditors.LabelControl();
            this.lblDatabase = new DevExpress.XtraEditors.LabelControl();
            this.btnClose = new DevExpress.XtraEditors.SimpleButton();
            this.btnExport = new DevExpress.XtraEditors.SimpleButton();
            this.btnRunSelected = new DevExpress.XtraEditors.SimpleButton();
            this.btnRunAll = new DevExpress.XtraEditors.SimpleButton();
            this.btnFix = new DevExpress.XtraEditors.SimpleButton();
            this.lblPeriod = new DevExpress.XtraEditors.LabelControl();
            this.dteFrom = new DevExpress.XtraEditors.DateEdit();
            this.lblTo = new DevExpress.XtraEditors.LabelControl();
            this.dteTo = new DevExpress.XtraEditors.DateEdit();
            this.chkSinceClean = new DevExpress.XtraEditors.CheckEdit();
            this.splitMain = new DevExpress.XtraEditors.SplitContainerControl();
            this.gcChecks = new DevExpress.XtraGrid.GridControl();
            this.bsChecks = new System.Windows.Forms.BindingSource(this.components);
            this.gvChecks = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colCode = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colArea = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colStatus = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colProblems = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colSeconds = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colMessage = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colPeriod = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colCleanTo = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gcRows = new DevExpress.XtraGrid.GridControl();
            this.gvRows = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.memoDescription = new DevExpress.XtraEditors.MemoEdit();
            this.bgwRun = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).BeginInit();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dteFrom.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteFrom.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteTo.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteTo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSinceClean.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).BeginInit();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gcChecks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsChecks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvChecks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcRows)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRows)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoDescription.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.Add(this.chkSinceClean);
            this.pnlTop.Controls.Add(this.dteTo);
            this.pnlTop.Controls.Add(this.lblTo);
            this.pnlTop.Controls.Add(this.dteFrom);
            this.pnlTop.Controls.Add(this.lblPeriod);
            this.pnlTop.Controls.Add(this.lblStatus);
            this.pnlTop.Controls.Add(this.lblDatabase);
            this.pnlTop.Controls.Add(this.btnClose);
            this.pnlTop.Controls.Add(this.btnExport);
            this.pnlTop.Controls.Add(this.btnRunSelected);
            this.pnlTop.Controls.Add(this.btnRunAll);
            this.pnlTop.Controls.Add(this.btnFix);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(1100, 92);
            this.pnlTop.TabIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 72);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(203, 13);
            this.lblStatus.TabIndex = 5;
            this.lblStatus.Text = "Choose Run All Checks to check this database.";
            // 
            // lblDatabase
            // 
            this.lblDatabase.Location = new System.Drawing.Point(560, 14);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(49, 13);
            this.lblDatabase.TabIndex = 4;
            this.lblDatabase.Text = "Database:";
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(1003, 8);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(85, 26);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnExport
            // 
            this.btnExport.Location = new System.Drawing.Point(274, 8);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(150, 26);
            this.btnExport.TabIndex = 2;
            this.btnExport.Text = "Export Results to Excel";
            this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
            // 
            // btnRunSelected
            // 
            this.btnRunSelected.Location = new System.Drawing.Point(143, 8);
            this.btnRunSelected.Name = "btnRunSelected";
            this.btnRunSelected.Size = new System.Drawing.Size(125, 26);
            this.btnRunSelected.TabIndex = 1;
            this.btnRunSelected.Text = "Run Selected Check";
            this.btnRunSelected.Click += new System.EventHandler(this.btnRunSelected_Click);
            // 
            // btnFix
            // 
            this.btnFix.Location = new System.Drawing.Point(430, 8);
            this.btnFix.Name = "btnFix";
            this.btnFix.Size = new System.Drawing.Size(110, 26);
            this.btnFix.TabIndex = 11;
            this.btnFix.Text = "Fix Selected";
            this.btnFix.Click += new System.EventHandler(this.btnFix_Click);
            // 
            // btnRunAll
            // 
            this.btnRunAll.Location = new System.Drawing.Point(12, 8);
            this.btnRunAll.Name = "btnRunAll";
            this.btnRunAll.Size = new System.Drawing.Size(125, 26);
            this.btnRunAll.TabIndex = 0;
            this.btnRunAll.Text = "Run All Checks";
            this.btnRunAll.Click += new System.EventHandler(this.btnRunAll_Click);
            // 
            // lblPeriod
            // 
            this.lblPeriod.Location = new System.Drawing.Point(12, 45);
            this.lblPeriod.Name = "lblPeriod";
            this.lblPeriod.Size = new System.Drawing.Size(80, 13);
            this.lblPeriod.TabIndex = 6;
            this.lblPeriod.Text = "Documents from";
            // 
            // dteFrom
            // 
            this.dteFrom.EditValue = null;
            this.dteFrom.Location = new System.Drawing.Point(100, 42);
            this.dteFrom.Name = "dteFrom";
            this.dteFrom.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dteFrom.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dteFrom.Size = new System.Drawing.Size(100, 20);
            this.dteFrom.TabIndex = 7;
            // 
            // lblTo
            // 
            this.lblTo.Location = new System.Drawing.Point(208, 45);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new System.Drawing.Size(10, 13);
            this.lblTo.TabIndex = 8;
            this.lblTo.Text = "to";
            // 
            // dteTo
            // 
            this.dteTo.EditValue = null;
            this.dteTo.Location = new System.Drawing.Point(226, 42);
            this.dteTo.Name = "dteTo";
            this.dteTo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dteTo.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dteTo.Size = new System.Drawing.Size(100, 20);
            this.dteTo.TabIndex = 9;
            // 
            // chkSinceClean
            // 
            this.chkSinceClean.EditValue = true;
            this.chkSinceClean.Location = new System.Drawing.Point(340, 42);
            this.chkSinceClean.Name = "chkSinceClean";
            this.chkSinceClean.Properties.Caption = "Start each check after the last period it was found clean";
            this.chkSinceClean.Size = new System.Drawing.Size(320, 20);
            this.chkSinceClean.TabIndex = 10;
            // 
            // splitMain
            // 
            this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMain.Horizontal = false;
            this.splitMain.Location = new System.Drawing.Point(0, 92);
            this.splitMain.Name = "splitMain";
            this.splitMain.Panel1.Controls.Add(this.gcChecks);
            this.splitMain.Panel1.Text = "Checks";
            this.splitMain.Panel2.Controls.Add(this.gcRows);
            this.splitMain.Panel2.Controls.Add(this.memoDescription);
            this.splitMain.Panel2.Text = "Problems";
            this.splitMain.Size = new System.Drawing.Size(1100, 608);
            this.splitMain.SplitterPosition = 280;
            this.splitMain.TabIndex = 1;
            // 
            // gcChecks
            // 
            this.gcChecks.DataSource = this.bsChecks;
            this.gcChecks.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcChecks.Location = new System.Drawing.Point(0, 0);
            this.gcChecks.MainView = this.gvChecks;
            this.gcChecks.Name = "gcChecks";
            this.gcChecks.Size = new System.Drawing.Size(1100, 280);
            this.gcChecks.TabIndex = 0;
            this.gcChecks.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvChecks});
            // 
            // bsChecks
            // 
            this.bsChecks.DataSource = typeof(MiriVex.frmSystemIntegrity.CheckRow);
            // 
            // gvChecks
            // 
            this.gvChecks.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colCode,
            this.colArea,
            this.colName,
            this.colStatus,
            this.colProblems,
            this.colPeriod,
            this.colCleanTo,
            this.colSeconds,
            this.colMessage});
            this.gvChecks.GridControl = this.gcChecks;
            this.gvChecks.Name = "gvChecks";
            this.gvChecks.OptionsBehavior.Editable = false;
            this.gvChecks.OptionsSelection.MultiSelect = true;
            this.gvChecks.OptionsView.ShowGroupPanel = false;
            this.gvChecks.RowCellStyle += new DevExpress.XtraGrid.Views.Grid.RowCellStyleEventHandler(this.gvChecks_RowCellStyle);
            this.gvChecks.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gvChecks_FocusedRowChanged);
            // 
            // colCode
            // 
            this.colCode.Caption = "Code";
            this.colCode.FieldName = "Code";
            this.colCode.Name = "colCode";
            this.colCode.Visible = true;
            this.colCode.VisibleIndex = 0;
            this.colCode.Width = 60;
            // 
            // colArea
            // 
            this.colArea.Caption = "Area";
            this.colArea.FieldName = "Area";
            this.colArea.Name = "colArea";
            this.colArea.Visible = true;
            this.colArea.VisibleIndex = 1;
            this.colArea.Width = 80;
            // 
            // colName
            // 
            this.colName.Caption = "Check";
            this.colName.FieldName = "Name";
            this.colName.Name = "colName";
            this.colName.Visible = true;
            this.colName.VisibleIndex = 2;
            this.colName.Width = 330;
            // 
            // colStatus
            // 
            this.colStatus.Caption = "Result";
            this.colStatus.FieldName = "Status";
            this.colStatus.Name = "colStatus";
            this.colStatus.Visible = true;
            this.colStatus.VisibleIndex = 3;
            this.colStatus.Width = 80;
            // 
            // colProblems
            // 
            this.colProblems.Caption = "Problems";
            this.colProblems.FieldName = "Problems";
            this.colProblems.Name = "colProblems";
            this.colProblems.Visible = true;
            this.colProblems.VisibleIndex = 4;
            this.colProblems.Width = 70;
            // 
            // colSeconds
            // 
            this.colSeconds.Caption = "Seconds";
            this.colSeconds.DisplayFormat.FormatString = "N1";
            this.colSeconds.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colSeconds.FieldName = "Seconds";
            this.colSeconds.Name = "colSeconds";
            this.colSeconds.Visible = true;
            this.colSeconds.VisibleIndex = 7;
            this.colSeconds.Width = 60;
            // 
            // colMessage
            // 
            this.colMessage.Caption = "Message";
            this.colMessage.FieldName = "Message";
            this.colMessage.Name = "colMessage";
            this.colMessage.Visible = true;
            this.colMessage.VisibleIndex = 8;
            this.colMessage.Width = 300;
            // 
            // colPeriod
            // 
            this.colPeriod.Caption = "Period";
            this.colPeriod.FieldName = "Period";
            this.colPeriod.Name = "colPeriod";
            this.colPeriod.Visible = true;
            this.colPeriod.VisibleIndex = 5;
            this.colPeriod.Width = 150;
            // 
            // colCleanTo
            // 
            this.colCleanTo.Caption = "Clean up to";
            this.colCleanTo.DisplayFormat.FormatString = "d";
            this.colCleanTo.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.colCleanTo.FieldName = "CleanTo";
            this.colCleanTo.Name = "colCleanTo";
            this.colCleanTo.Visible = true;
            this.colCleanTo.VisibleIndex = 6;
            this.colCleanTo.Width = 80;
            // 
            // gcRows
            // 
            this.gcRows.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gcRows.Location = new System.Drawing.Point(0, 70);
            this.gcRows.MainView = this.gvRows;
            this.gcRows.Name = "gcRows";
            this.gcRows.Size = new System.Drawing.Size(1100, 282);
            this.gcRows.TabIndex = 1;
            this.gcRows.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gvRows});
            // 
            // gvRows
            // 
            this.gvRows.GridControl = this.gcRows;
            this.gvRows.Name = "gvRows";
            this.gvRows.OptionsBehavior.Editable = false;
            this.gvRows.OptionsSelection.MultiSelect = true;
            this.gvRows.DoubleClick += new System.EventHandler(this.gvRows_DoubleClick);
            this.gvRows.OptionsView.ColumnAutoWidth = false;
            this.gvRows.OptionsView.ShowGroupPanel = false;
            // 
            // memoDescription
            // 
            this.memoDescription.Dock = System.Windows.Forms.DockStyle.Top;
            this.memoDescription.Location = new System.Drawing.Point(0, 0);
            this.memoDescription.Name = "memoDescription";
            this.memoDescription.Properties.ReadOnly = true;
            this.memoDescription.Size = new System.Drawing.Size(1100, 70);
            this.memoDescription.TabIndex = 0;
            // 
            // bgwRun
            // 
            this.bgwRun.WorkerReportsProgress = true;
            this.bgwRun.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgwRun_DoWork);
            this.bgwRun.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgwRun_ProgressChanged);
            this.bgwRun.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgwRun_RunWorkerCompleted);
            // 
            // frmSystemIntegrity
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 700);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.pnlTop);
            this.Name = "frmSystemIntegrity";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "System Integrity";
            this.Load += new System.EventHandler(this.frmSystemIntegrity_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pnlTop)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteFrom.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteFrom.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteTo.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dteTo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSinceClean.Properties)).EndInit();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel1)).EndInit();
            this.splitMain.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain.Panel2)).EndInit();
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gcChecks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsChecks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvChecks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gcRows)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gvRows)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoDescription.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}

using System.ComponentModel;

namespace CashMigrator.WinForms;

partial class LogForm
{
    private IContainer components = null;

    private Panel pnlHeader = null!;
    private Label lblTitle = null!;
    private Label lblHint = null!;
    private FlowLayoutPanel pnlToolbar = null!;
    private Label lblView = null!;
    private ComboBox cboView = null!;
    private Button btnRefresh = null!;
    private Button btnOpenFolder = null!;
    private Button btnOpenLogsFolder = null!;
    private Label lblDetailKind = null!;
    private ComboBox cboDetailKind = null!;
    private Label lblLogFile = null!;
    private ComboBox cboLogFile = null!;
    private Label lblPath = null!;
    private SplitContainer splitMain = null!;
    private DataGridView dgvRuns = null!;
    private Panel pnlDetailHost = null!;
    private Panel pnlJournalDetail = null!;
    private Label lblDetailTitle = null!;
    private DataGridView dgvDetail = null!;
    private Panel pnlFileLog = null!;
    private TextBox txtFileLog = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components is not null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        pnlHeader = new Panel();
        lblTitle = new Label();
        lblHint = new Label();
        pnlToolbar = new FlowLayoutPanel();
        lblView = new Label();
        cboView = new ComboBox();
        btnRefresh = new Button();
        btnOpenFolder = new Button();
        btnOpenLogsFolder = new Button();
        lblLogFile = new Label();
        cboLogFile = new ComboBox();
        lblDetailKind = new Label();
        cboDetailKind = new ComboBox();
        lblPath = new Label();
        splitMain = new SplitContainer();
        dgvRuns = new DataGridView();
        pnlDetailHost = new Panel();
        pnlJournalDetail = new Panel();
        lblDetailTitle = new Label();
        dgvDetail = new DataGridView();
        pnlFileLog = new Panel();
        txtFileLog = new TextBox();
        pnlHeader.SuspendLayout();
        pnlToolbar.SuspendLayout();
        ((ISupportInitialize)splitMain).BeginInit();
        splitMain.Panel1.SuspendLayout();
        splitMain.Panel2.SuspendLayout();
        splitMain.SuspendLayout();
        ((ISupportInitialize)dgvRuns).BeginInit();
        pnlDetailHost.SuspendLayout();
        pnlJournalDetail.SuspendLayout();
        ((ISupportInitialize)dgvDetail).BeginInit();
        pnlFileLog.SuspendLayout();
        SuspendLayout();
        //
        // pnlHeader
        //
        pnlHeader.Controls.Add(lblHint);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(8, 8);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Size = new Size(972, 58);
        pnlHeader.TabIndex = 0;
        //
        // lblTitle
        //
        lblTitle.AutoSize = true;
        lblTitle.Location = new Point(0, 2);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(33, 15);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Log";
        //
        // lblHint
        //
        lblHint.AutoSize = true;
        lblHint.Location = new Point(0, 36);
        lblHint.Name = "lblHint";
        lblHint.Size = new Size(520, 15);
        lblHint.TabIndex = 1;
        lblHint.Text = "Consulta el diario de ejecuciones (SQLite) y los ficheros de log del migrador.";
        //
        // pnlToolbar
        //
        pnlToolbar.AutoSize = true;
        pnlToolbar.Controls.Add(lblView);
        pnlToolbar.Controls.Add(cboView);
        pnlToolbar.Controls.Add(btnRefresh);
        pnlToolbar.Controls.Add(btnOpenFolder);
        pnlToolbar.Controls.Add(btnOpenLogsFolder);
        pnlToolbar.Controls.Add(lblDetailKind);
        pnlToolbar.Controls.Add(cboDetailKind);
        pnlToolbar.Controls.Add(lblLogFile);
        pnlToolbar.Controls.Add(cboLogFile);
        pnlToolbar.Dock = DockStyle.Top;
        pnlToolbar.Location = new Point(8, 66);
        pnlToolbar.Name = "pnlToolbar";
        pnlToolbar.Padding = new Padding(0, 0, 0, 6);
        pnlToolbar.Size = new Size(972, 40);
        pnlToolbar.TabIndex = 1;
        //
        // lblView
        //
        lblView.Anchor = AnchorStyles.Left;
        lblView.AutoSize = true;
        lblView.Location = new Point(3, 11);
        lblView.Margin = new Padding(3, 8, 3, 0);
        lblView.Name = "lblView";
        lblView.Size = new Size(36, 15);
        lblView.TabIndex = 0;
        lblView.Text = "Vista";
        //
        // cboView
        //
        cboView.DropDownStyle = ComboBoxStyle.DropDownList;
        cboView.Items.AddRange(new object[] { "Diario de ejecuciones", "Archivos de log" });
        cboView.Location = new Point(45, 5);
        cboView.Margin = new Padding(3, 5, 12, 3);
        cboView.Name = "cboView";
        cboView.Size = new Size(180, 23);
        cboView.TabIndex = 1;
        cboView.SelectedIndex = 0;
        //
        // btnRefresh
        //
        btnRefresh.Location = new Point(240, 3);
        btnRefresh.Name = "btnRefresh";
        btnRefresh.Size = new Size(100, 28);
        btnRefresh.TabIndex = 2;
        btnRefresh.Text = "Actualizar";
        btnRefresh.Click += btnRefresh_Click;
        //
        // btnOpenFolder
        //
        btnOpenFolder.Location = new Point(346, 3);
        btnOpenFolder.Name = "btnOpenFolder";
        btnOpenFolder.Size = new Size(120, 28);
        btnOpenFolder.TabIndex = 3;
        btnOpenFolder.Text = "Abrir diario";
        btnOpenFolder.Click += btnOpenFolder_Click;
        //
        // btnOpenLogsFolder
        //
        btnOpenLogsFolder.Location = new Point(472, 3);
        btnOpenLogsFolder.Name = "btnOpenLogsFolder";
        btnOpenLogsFolder.Size = new Size(120, 28);
        btnOpenLogsFolder.TabIndex = 4;
        btnOpenLogsFolder.Text = "Abrir logs";
        btnOpenLogsFolder.Click += btnOpenLogsFolder_Click;
        //
        // lblDetailKind
        //
        lblDetailKind.Anchor = AnchorStyles.Left;
        lblDetailKind.AutoSize = true;
        lblDetailKind.Location = new Point(598, 11);
        lblDetailKind.Margin = new Padding(3, 8, 3, 0);
        lblDetailKind.Name = "lblDetailKind";
        lblDetailKind.Size = new Size(45, 15);
        lblDetailKind.TabIndex = 5;
        lblDetailKind.Text = "Detalle";
        //
        // cboDetailKind
        //
        cboDetailKind.DropDownStyle = ComboBoxStyle.DropDownList;
        cboDetailKind.Items.AddRange(new object[] { "Mapeos", "Incidencias", "Capacidades API" });
        cboDetailKind.Location = new Point(649, 5);
        cboDetailKind.Margin = new Padding(3, 5, 12, 3);
        cboDetailKind.Name = "cboDetailKind";
        cboDetailKind.Size = new Size(140, 23);
        cboDetailKind.TabIndex = 6;
        cboDetailKind.SelectedIndex = 0;
        //
        // lblLogFile
        //
        lblLogFile.Anchor = AnchorStyles.Left;
        lblLogFile.AutoSize = true;
        lblLogFile.Location = new Point(804, 11);
        lblLogFile.Margin = new Padding(3, 8, 3, 0);
        lblLogFile.Name = "lblLogFile";
        lblLogFile.Size = new Size(40, 15);
        lblLogFile.TabIndex = 7;
        lblLogFile.Text = "Fichero";
        lblLogFile.Visible = false;
        //
        // cboLogFile
        //
        cboLogFile.DropDownStyle = ComboBoxStyle.DropDownList;
        cboLogFile.Location = new Point(850, 5);
        cboLogFile.Margin = new Padding(3, 5, 3, 3);
        cboLogFile.Name = "cboLogFile";
        cboLogFile.Size = new Size(200, 23);
        cboLogFile.TabIndex = 8;
        cboLogFile.Visible = false;
        //
        // lblPath
        //
        lblPath.Dock = DockStyle.Bottom;
        lblPath.Location = new Point(8, 520);
        lblPath.Name = "lblPath";
        lblPath.Padding = new Padding(0, 4, 0, 0);
        lblPath.Size = new Size(972, 36);
        lblPath.TabIndex = 3;
        lblPath.Text = "Rutas";
        //
        // splitMain
        //
        splitMain.Dock = DockStyle.Fill;
        splitMain.Location = new Point(8, 96);
        splitMain.Name = "splitMain";
        splitMain.Orientation = Orientation.Horizontal;
        splitMain.Panel1.Controls.Add(dgvRuns);
        splitMain.Panel2.Controls.Add(pnlDetailHost);
        splitMain.Size = new Size(972, 424);
        splitMain.SplitterDistance = 180;
        splitMain.TabIndex = 2;
        //
        // dgvRuns
        //
        dgvRuns.AllowUserToAddRows = false;
        dgvRuns.AllowUserToDeleteRows = false;
        dgvRuns.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvRuns.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dgvRuns.Dock = DockStyle.Fill;
        dgvRuns.MultiSelect = false;
        dgvRuns.Name = "dgvRuns";
        dgvRuns.ReadOnly = true;
        dgvRuns.RowHeadersVisible = false;
        dgvRuns.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvRuns.TabIndex = 0;
        //
        // pnlDetailHost
        //
        pnlDetailHost.Controls.Add(pnlJournalDetail);
        pnlDetailHost.Controls.Add(pnlFileLog);
        pnlDetailHost.Dock = DockStyle.Fill;
        pnlDetailHost.Name = "pnlDetailHost";
        pnlDetailHost.TabIndex = 0;
        //
        // pnlJournalDetail
        //
        pnlJournalDetail.Controls.Add(dgvDetail);
        pnlJournalDetail.Controls.Add(lblDetailTitle);
        pnlJournalDetail.Dock = DockStyle.Fill;
        pnlJournalDetail.Name = "pnlJournalDetail";
        pnlJournalDetail.Padding = new Padding(0, 4, 0, 0);
        pnlJournalDetail.TabIndex = 0;
        //
        // lblDetailTitle
        //
        lblDetailTitle.Dock = DockStyle.Top;
        lblDetailTitle.Location = new Point(0, 4);
        lblDetailTitle.Name = "lblDetailTitle";
        lblDetailTitle.Size = new Size(972, 22);
        lblDetailTitle.TabIndex = 0;
        lblDetailTitle.Text = "Detalle";
        //
        // dgvDetail
        //
        dgvDetail.AllowUserToAddRows = false;
        dgvDetail.AllowUserToDeleteRows = false;
        dgvDetail.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvDetail.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dgvDetail.Dock = DockStyle.Fill;
        dgvDetail.MultiSelect = false;
        dgvDetail.Name = "dgvDetail";
        dgvDetail.ReadOnly = true;
        dgvDetail.RowHeadersVisible = false;
        dgvDetail.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvDetail.TabIndex = 1;
        //
        // pnlFileLog
        //
        pnlFileLog.Controls.Add(txtFileLog);
        pnlFileLog.Dock = DockStyle.Fill;
        pnlFileLog.Name = "pnlFileLog";
        pnlFileLog.Padding = new Padding(0, 4, 0, 0);
        pnlFileLog.TabIndex = 1;
        pnlFileLog.Visible = false;
        //
        // txtFileLog
        //
        txtFileLog.Dock = DockStyle.Fill;
        txtFileLog.Multiline = true;
        txtFileLog.Name = "txtFileLog";
        txtFileLog.ReadOnly = true;
        txtFileLog.ScrollBars = ScrollBars.Both;
        txtFileLog.TabIndex = 0;
        txtFileLog.WordWrap = false;
        //
        // LogForm
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(244, 244, 244);
        Controls.Add(splitMain);
        Controls.Add(lblPath);
        Controls.Add(pnlToolbar);
        Controls.Add(pnlHeader);
        Font = new Font("Segoe UI", 9F);
        Name = "LogForm";
        Padding = new Padding(8);
        Size = new Size(988, 564);
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        pnlToolbar.ResumeLayout(false);
        pnlToolbar.PerformLayout();
        splitMain.Panel1.ResumeLayout(false);
        splitMain.Panel2.ResumeLayout(false);
        ((ISupportInitialize)splitMain).EndInit();
        splitMain.ResumeLayout(false);
        ((ISupportInitialize)dgvRuns).EndInit();
        pnlDetailHost.ResumeLayout(false);
        pnlJournalDetail.ResumeLayout(false);
        ((ISupportInitialize)dgvDetail).EndInit();
        pnlFileLog.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}

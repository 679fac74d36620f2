/*
 * A user control that lets the operator run an SQL source inventory and an API capability probe,
 * view the results in read-only grids and export them as files. Each run first pushes the
 * connection settings through the bound main form. It then calls the injected service, binds the
 * result to a grid, and records a run in the migration journal with its issues or capability
 * entries. InitializeRuntime and BindMainForm must both be called before the buttons do anything;
 * until then the run methods return without a message. The last successful reports stay in fields
 * so the export button can write them later.
 */
using CashMigrator.Application.Inventory;
using CashMigrator.Application.Probe;
using CashMigrator.Application.Reports;
using CashMigrator.Domain;

namespace CashMigrator.WinForms;

/// <summary>
/// Pantalla de preanálisis SQL + sondeo API.
/// </summary>
public class AnalysisForm : UserControl
{
    /// <summary>
    /// Set by InitializeRuntime; each run method checks the services it needs for null and silently
    /// does nothing if any is missing.
    /// </summary>
    private Application.Inventory.SourceInventoryService? _inventoryService;
    private ApiCapabilityProbe? _apiProbe;
    private Application.Abstractions.IMigrationJournal? _journal;
    private MainForm? _mainForm;
    /// <summary>
    /// Latest reports, replaced on each run; they are assigned before the journal calls, so a
    /// report whose journal save failed can still be exported.
    /// </summary>
    private SourceInventoryReport? _inventoryReport;
    private ApiCapabilityReport? _capabilityReport;

    private System.ComponentModel.IContainer? components = null;
    private FlowLayoutPanel pnlButtons;
    private Button btnAnalyze;
    private Button btnProbeRead;
    private Button btnProbeWrite;
    private Button btnExport;
    private TabControl tabAnalysis;
    private TabPage tabInventory;
    private DataGridView dgvInventory;
    private TabPage tabCapabilities;
    private DataGridView dgvCapabilities;
    private TabPage tabIssues;
    private DataGridView dgvIssues;
    private TabPage tabGaps;
    private TextBox txtGaps;
    private TextBox txtLog;

    public AnalysisForm()
    {
        InitializeComponent();
        UiTheme.Apply(this);
        UiTheme.StylePrimary(btnAnalyze);
        UiTheme.StyleSecondary(btnProbeRead);
        UiTheme.StyleSecondary(btnProbeWrite);
        UiTheme.StyleSecondary(btnExport);
        // The gaps tab is filled once, at construction, from a markdown file on disk; it is not
        // reloaded later.
        LoadGapsText();
    }

    public void InitializeRuntime(
        Application.Inventory.SourceInventoryService inventoryService,
        ApiCapabilityProbe apiProbe,
        Application.Abstractions.IMigrationJournal journal)
    {
        _inventoryService = inventoryService;
        _apiProbe = apiProbe;
        _journal = journal;
    }

    public void BindMainForm(MainForm mainForm)
    {
        _mainForm = mainForm;
    }

    private void LoadGapsText()
    {
        var path = FindDocPath("docs", "api-gaps", "ApiGaps.md");
        txtGaps.Text = File.Exists(path)
            ? File.ReadAllText(path)
            : "No se encontró docs/api-gaps/ApiGaps.md";
    }

    /// <summary>
    /// Event handlers must be async void; the awaited methods catch their own exceptions and write
    /// them to txtLog, so none escape to the message loop.
    /// </summary>
    private async void btnAnalyze_Click(object? sender, EventArgs e)
    {
        await RunInventoryAsync();
    }

    private async void btnProbeRead_Click(object? sender, EventArgs e)
    {
        await RunApiProbeAsync(includeWriteProbe: false);
    }

    private async void btnProbeWrite_Click(object? sender, EventArgs e)
    {
        await RunApiProbeAsync(includeWriteProbe: true);
    }

    private async void btnExport_Click(object? sender, EventArgs e)
    {
        await ExportReportsAsync();
    }

    private async Task RunInventoryAsync()
    {
        if (_mainForm == null || _inventoryService == null || _journal == null)
        {
            return;
        }

        try
        {
            SetBusy(true, "Generando preanálisis SQL...");
            // Yielding lets the message loop repaint the wait cursor and the disabled state before
            // the long work continues on the UI context.
            await Task.Yield();
            _mainForm.ApplyConnectionSettings();
            await _mainForm.SaveConnectionSettingsAsync();
            var profile = _mainForm.CurrentProfile;
            _inventoryReport = await _inventoryService.GenerateAsync(profile);

            // Projecting to anonymous types picks which columns are shown; the grid generates one
            // column per property, named after it.
            dgvInventory.DataSource = _inventoryReport.Modules
                .Select(m => new { m.Module, m.Table, m.RowCount })
                .ToList();
            dgvIssues.DataSource = _inventoryReport.Issues
                .Select(i => new { i.Module, i.Severity, i.Code, i.Message })
                .ToList();

            // The journal run is created only after the inventory has succeeded, so a failed
            // analysis leaves no run behind; a failure while saving issues closes the run as
            // Failed.
            var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, "PreAnalysis");
            try
            {
                await _journal.SaveValidationIssuesAsync(run.Id, _inventoryReport.Issues);
            }
            catch
            {
                await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed);
                throw;
            }

            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Completed);

            // Example: 12 modules and 3 issues give "Inventario generado: 12 tablas, 3
            // incidencias."
            txtLog.Text = $"Inventario generado: {_inventoryReport.Modules.Count} tablas, {_inventoryReport.Issues.Count} incidencias.";
            _mainForm.SetStatus("Preanálisis SQL completado.");
        }
        catch (Exception ex)
        {
            txtLog.Text = $"Error en preanálisis: {ex.Message}";
            _mainForm?.SetStatus("Error en preanálisis.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RunApiProbeAsync(bool includeWriteProbe)
    {
        if (_mainForm == null || _apiProbe == null || _journal == null)
        {
            return;
        }

        try
        {
            // As in the inventory, these steps run inside the try block, so an exception while
            // saving settings is shown in txtLog.
            _mainForm.ApplyConnectionSettings();
            await _mainForm.SaveConnectionSettingsAsync();
            var profile = _mainForm.CurrentProfile;
            // The confirmation comes after the settings are saved, so cancelling still leaves them
            // saved; on cancel the finally block still runs SetBusy(false).
            if (includeWriteProbe
                && MessageBox.Show(
                    "El sondeo de escritura solo debe ejecutarse en entorno Gartatro de pruebas. ¿Continuar?",
                    "Confirmar sondeo",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            SetBusy(true, includeWriteProbe
                ? "Sondeando API (lectura y escritura)..."
                : "Sondeando API (GET)...");
            await Task.Yield();
            // The read-only button passes false here and never shows the confirmation dialog.
            _capabilityReport = await _apiProbe.ProbeAsync(profile, includeWriteProbe);

            dgvCapabilities.DataSource = _capabilityReport.Entries
                .Select(e => new
                {
                    e.ResourcePath,
                    e.HttpMethod,
                    e.Status,
                    e.HttpStatus,
                    e.Notes,
                })
                .ToList();

            // The run kind string separates read-only probes from write probes in the journal.
            var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal,
                includeWriteProbe ? "ApiProbeWrite" : "ApiProbeRead");
            try
            {
                await _journal.SaveApiCapabilitiesAsync(run.Id, _capabilityReport.Entries);
            }
            catch
            {
                await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed);
                throw;
            }

            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Completed);

            // The report file is written after the run is marked Completed, so an export failure
            // reaches the catch block while the journal already shows success.
            var exportPath = await ApiCapabilityProbe.ExportReportAsync(_capabilityReport);
            txtLog.Text = $"Sondeo API completado. Informe: {exportPath}";
            _mainForm.SetStatus("Sondeo API completado.");
        }
        catch (Exception ex)
        {
            txtLog.Text = $"Error en sondeo API: {ex.Message}";
            _mainForm.SetStatus("Error en sondeo API.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exports whichever reports the last runs left in the fields, each independently of the other;
    /// it needs no runtime services and does not touch the journal.
    /// </summary>
    private async Task ExportReportsAsync()
    {
        try
        {
            var exported = new List<string>();
            if (_inventoryReport != null)
            {
                exported.Add(await ReportExporter.ExportInventoryAsync(_inventoryReport));
            }

            if (_capabilityReport != null)
            {
                exported.Add(await ApiCapabilityProbe.ExportReportAsync(_capabilityReport));
            }

            // With neither report present, only a hint is logged and no dialog is shown; otherwise
            // each path gets its own "Exportado:" line.
            txtLog.Text = exported.Count == 0
                ? "No hay informes para exportar. Ejecute preanálisis o sondeo API primero."
                : string.Join(Environment.NewLine, exported.Select(p => $"Exportado: {p}"));

            if (exported.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, exported), "Informes exportados",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            txtLog.Text = $"Error al exportar informes: {ex.Message}";
            _mainForm?.SetStatus("Error al exportar informes.");
        }
    }

    private void SetBusy(bool busy, string? statusMessage = null)
    {
        UseWaitCursor = busy;
        // Disabling the control disables all of its children, so no button can start an
        // overlapping run while one is in progress.
        Enabled = !busy;
        // On completion statusMessage is null, which leaves the main form to decide what its
        // status bar shows after the busy state ends.
        _mainForm?.SetBusy(busy, statusMessage);
    }

    /// <summary>
    /// Tries three locations in order: next to the executable, four levels above it, and under the
    /// current working directory.
    /// </summary>
    private static string FindDocPath(params string[] parts)
    {
        string[] candidates =
        [
            Path.Combine([AppContext.BaseDirectory, .. parts]),
            Path.GetFullPath(Path.Combine([AppContext.BaseDirectory, "..", "..", "..", "..", .. parts])),
            Path.GetFullPath(Path.Combine([Directory.GetCurrentDirectory(), .. parts])),
        ];
        // Returns the first candidate that exists; if none does, the first is returned anyway, and
        // the File.Exists check in LoadGapsText then shows the not-found message. Example: with a
        // base directory of P\bin\Debug\tfm\, the second candidate resolves to the parent of P.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Docked controls are laid out in reverse of the order they were added. pnlButtons (Top) and
    /// txtLog (Bottom) therefore claim their space first, and tabAnalysis (Fill) takes the rest.
    /// Changing the Controls.Add order changes the layout.
    /// </summary>
    private void InitializeComponent()
    {
        pnlButtons = new FlowLayoutPanel();
        btnAnalyze = new Button();
        btnProbeRead = new Button();
        btnProbeWrite = new Button();
        btnExport = new Button();
        tabAnalysis = new TabControl();
        tabInventory = new TabPage();
        dgvInventory = new DataGridView();
        tabCapabilities = new TabPage();
        dgvCapabilities = new DataGridView();
        tabIssues = new TabPage();
        dgvIssues = new DataGridView();
        tabGaps = new TabPage();
        txtGaps = new TextBox();
        txtLog = new TextBox();
        pnlButtons.SuspendLayout();
        tabAnalysis.SuspendLayout();
        tabInventory.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvInventory).BeginInit();
        tabCapabilities.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvCapabilities).BeginInit();
        tabIssues.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvIssues).BeginInit();
        tabGaps.SuspendLayout();
        SuspendLayout();
        // 
        // pnlButtons
        // 
        pnlButtons.AutoSize = true;
        pnlButtons.Controls.Add(btnAnalyze);
        pnlButtons.Controls.Add(btnProbeRead);
        pnlButtons.Controls.Add(btnProbeWrite);
        pnlButtons.Controls.Add(btnExport);
        pnlButtons.Dock = DockStyle.Top;
        pnlButtons.Location = new Point(8, 8);
        pnlButtons.Name = "pnlButtons";
        pnlButtons.Padding = new Padding(0, 0, 0, 6);
        pnlButtons.Size = new Size(972, 42);
        pnlButtons.TabIndex = 0;
        // 
        // btnAnalyze
        // 
        btnAnalyze.Location = new Point(3, 3);
        btnAnalyze.Name = "btnAnalyze";
        btnAnalyze.Size = new Size(148, 30);
        btnAnalyze.TabIndex = 0;
        btnAnalyze.Text = "Generar preanálisis";
        btnAnalyze.UseVisualStyleBackColor = true;
        btnAnalyze.Click += btnAnalyze_Click;
        // 
        // btnProbeRead
        // 
        btnProbeRead.Location = new Point(157, 3);
        btnProbeRead.Name = "btnProbeRead";
        btnProbeRead.Size = new Size(136, 30);
        btnProbeRead.TabIndex = 1;
        btnProbeRead.Text = "Sondeo API (GET)";
        btnProbeRead.UseVisualStyleBackColor = true;
        btnProbeRead.Click += btnProbeRead_Click;
        // 
        // btnProbeWrite
        // 
        btnProbeWrite.Location = new Point(299, 3);
        btnProbeWrite.Name = "btnProbeWrite";
        btnProbeWrite.Size = new Size(188, 30);
        btnProbeWrite.TabIndex = 2;
        btnProbeWrite.Text = "Sondeo API completo (Test)";
        btnProbeWrite.UseVisualStyleBackColor = true;
        btnProbeWrite.Click += btnProbeWrite_Click;
        // 
        // btnExport
        // 
        btnExport.Location = new Point(493, 3);
        btnExport.Name = "btnExport";
        btnExport.Size = new Size(160, 30);
        btnExport.TabIndex = 3;
        btnExport.Text = "Exportar informes JSON";
        btnExport.UseVisualStyleBackColor = true;
        btnExport.Click += btnExport_Click;
        // 
        // tabAnalysis
        // 
        tabAnalysis.Controls.Add(tabInventory);
        tabAnalysis.Controls.Add(tabCapabilities);
        tabAnalysis.Controls.Add(tabIssues);
        tabAnalysis.Controls.Add(tabGaps);
        tabAnalysis.Dock = DockStyle.Fill;
        tabAnalysis.ItemSize = new Size(130, 26);
        tabAnalysis.Location = new Point(8, 50);
        tabAnalysis.Name = "tabAnalysis";
        tabAnalysis.SelectedIndex = 0;
        tabAnalysis.Size = new Size(972, 426);
        tabAnalysis.TabIndex = 2;
        // 
        // tabInventory
        // 
        tabInventory.BackColor = Color.White;
        tabInventory.Controls.Add(dgvInventory);
        tabInventory.Location = new Point(4, 30);
        tabInventory.Name = "tabInventory";
        tabInventory.Padding = new Padding(4);
        tabInventory.Size = new Size(964, 430);
        tabInventory.TabIndex = 0;
        tabInventory.Text = "Inventario SQL";
        // 
        // dgvInventory
        // 
        dgvInventory.AllowUserToAddRows = false;
        dgvInventory.AllowUserToDeleteRows = false;
        dgvInventory.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvInventory.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvInventory.Dock = DockStyle.Fill;
        dgvInventory.Location = new Point(4, 4);
        dgvInventory.Name = "dgvInventory";
        dgvInventory.ReadOnly = true;
        dgvInventory.RowHeadersVisible = false;
        dgvInventory.Size = new Size(956, 422);
        dgvInventory.TabIndex = 0;
        // 
        // tabCapabilities
        // 
        tabCapabilities.BackColor = Color.White;
        tabCapabilities.Controls.Add(dgvCapabilities);
        tabCapabilities.Location = new Point(4, 30);
        tabCapabilities.Name = "tabCapabilities";
        tabCapabilities.Padding = new Padding(4);
        tabCapabilities.Size = new Size(964, 430);
        tabCapabilities.TabIndex = 1;
        tabCapabilities.Text = "Capacidades API";
        // 
        // dgvCapabilities
        // 
        dgvCapabilities.AllowUserToAddRows = false;
        dgvCapabilities.AllowUserToDeleteRows = false;
        dgvCapabilities.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvCapabilities.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvCapabilities.Dock = DockStyle.Fill;
        dgvCapabilities.Location = new Point(4, 4);
        dgvCapabilities.Name = "dgvCapabilities";
        dgvCapabilities.ReadOnly = true;
        dgvCapabilities.RowHeadersVisible = false;
        dgvCapabilities.Size = new Size(956, 422);
        dgvCapabilities.TabIndex = 0;
        // 
        // tabIssues
        // 
        tabIssues.BackColor = Color.White;
        tabIssues.Controls.Add(dgvIssues);
        tabIssues.Location = new Point(4, 30);
        tabIssues.Name = "tabIssues";
        tabIssues.Padding = new Padding(4);
        tabIssues.Size = new Size(964, 430);
        tabIssues.TabIndex = 2;
        tabIssues.Text = "Incidencias";
        // 
        // dgvIssues
        // 
        dgvIssues.AllowUserToAddRows = false;
        dgvIssues.AllowUserToDeleteRows = false;
        dgvIssues.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvIssues.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvIssues.Dock = DockStyle.Fill;
        dgvIssues.Location = new Point(4, 4);
        dgvIssues.Name = "dgvIssues";
        dgvIssues.ReadOnly = true;
        dgvIssues.RowHeadersVisible = false;
        dgvIssues.Size = new Size(956, 422);
        dgvIssues.TabIndex = 0;
        // 
        // tabGaps
        // 
        tabGaps.BackColor = Color.White;
        tabGaps.Controls.Add(txtGaps);
        tabGaps.Location = new Point(4, 30);
        tabGaps.Name = "tabGaps";
        tabGaps.Padding = new Padding(4);
        tabGaps.Size = new Size(964, 430);
        tabGaps.TabIndex = 3;
        tabGaps.Text = "Brechas";
        // 
        // txtGaps
        // 
        txtGaps.BorderStyle = BorderStyle.None;
        txtGaps.Dock = DockStyle.Fill;
        txtGaps.Font = new Font("Consolas", 9F);
        txtGaps.Location = new Point(4, 4);
        txtGaps.Multiline = true;
        txtGaps.Name = "txtGaps";
        txtGaps.ReadOnly = true;
        txtGaps.ScrollBars = ScrollBars.Vertical;
        txtGaps.Size = new Size(956, 422);
        txtGaps.TabIndex = 0;
        // 
        // txtLog
        // 
        txtLog.BackColor = Color.White;
        txtLog.Dock = DockStyle.Bottom;
        txtLog.Location = new Point(8, 514);
        txtLog.Multiline = true;
        txtLog.Name = "txtLog";
        txtLog.ReadOnly = true;
        txtLog.ScrollBars = ScrollBars.Vertical;
        txtLog.Size = new Size(972, 56);
        txtLog.TabIndex = 2;
        // 
        // AnalysisForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(244, 244, 244);
        Controls.Add(tabAnalysis);
        Controls.Add(txtLog);
        Controls.Add(pnlButtons);
        Font = new Font("Segoe UI", 9F);
        Name = "AnalysisForm";
        Padding = new Padding(8);
        Size = new Size(988, 578);
        pnlButtons.ResumeLayout(false);
        tabAnalysis.ResumeLayout(false);
        tabInventory.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvInventory).EndInit();
        tabCapabilities.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvCapabilities).EndInit();
        tabIssues.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvIssues).EndInit();
        tabGaps.ResumeLayout(false);
        tabGaps.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

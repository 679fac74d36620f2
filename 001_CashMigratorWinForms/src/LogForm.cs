/*
 * Shows one of two views: runs read from an IMigrationJournal, with a detail grid for the selected
 * run, or the text of the cashmigrator-*.log files in the logs directory. Nothing loads until
 * InitializeRuntime supplies the journal and RefreshAsync is called; RefreshAsync then loads runs
 * or log files depending on cboView. In the journal view, selecting a row sets _selectedRunId and
 * loads the detail kind chosen in cboDetailKind. In the file view, selecting a file in cboLogFile
 * reads it into the text box. BindMainForm is optional and only routes status messages.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Domain;

namespace CashMigrator.WinForms;

public partial class LogForm : UserControl
{
    /// <summary>
    /// Null until InitializeRuntime runs; RefreshAsync and LoadSelectedRunDetailAsync return early
    /// while it is null.
    /// </summary>
    private IMigrationJournal? _journal;
    private MainForm? _mainForm;
    /// <summary>
    /// Set only from the runs grid's selection; each detail query compares against it after
    /// awaiting so late results for an older run are dropped.
    /// </summary>
    private Guid? _selectedRunId;
    /// <summary>
    /// True for the duration of RefreshAsync, so a second refresh started meanwhile, from the
    /// button or a view change, returns at once.
    /// </summary>
    private bool _loading;

    public LogForm()
    {
        InitializeComponent();
        UiTheme.Apply(this);

        UiTheme.StyleSecondary(btnRefresh);
        UiTheme.StyleSecondary(btnOpenFolder);
        UiTheme.StyleSecondary(btnOpenLogsFolder);
        EnsureReportsButton();

        UiTheme.StyleGrid(dgvRuns);
        UiTheme.StyleGrid(dgvDetail);

        lblTitle.Font = UiTheme.TitleFont;
        lblTitle.ForeColor = UiTheme.Navy;
        lblHint.Font = UiTheme.SubtitleFont;
        lblHint.ForeColor = UiTheme.Text;
        lblDetailTitle.ForeColor = UiTheme.Navy;
        lblPath.ForeColor = UiTheme.Text;
        txtFileLog.Font = new Font("Consolas", 9.0f);

        // Handlers are attached after InitializeComponent, so the designer's SelectedIndex = 0
        // assignments raise no events and nothing loads at construction.
        cboView.SelectedIndexChanged += cboView_SelectedIndexChanged;
        cboLogFile.SelectedIndexChanged += cboLogFile_SelectedIndexChanged;
        // Reloads the detail of the current run for the new kind; returns early in the file view
        // or before any run is selected.
        cboDetailKind.SelectedIndexChanged += async (_, _) => await LoadSelectedRunDetailAsync();
        dgvRuns.SelectionChanged += dgvRuns_SelectionChanged;
    }

    /// <summary>
    /// Adds the reports button at runtime; the name check makes a repeated call a no-op, so only
    /// one such button exists. It is added after the designer's controls, so it comes last in the
    /// toolbar's flow.
    /// </summary>
    private void EnsureReportsButton()
    {
        if (pnlToolbar.Controls.OfType<Button>().Any(b => b.Name == "btnOpenReportsFolder"))
        {
            return;
        }

        var btn = new Button
        {
            Name = "btnOpenReportsFolder",
            Text = "Abrir reports",
            Size = new Size(120, 28),
            Location = new Point(598, 3),
            TabIndex = 5
        };
        UiTheme.StyleSecondary(btn);
        btn.Click += (_, _) =>
        {
            CashMigratorPaths.EnsureDirectories();
            OpenDirectory(CashMigratorPaths.ReportsDirectory);
        };
        pnlToolbar.Controls.Add(btn);
    }

    public void InitializeRuntime(IMigrationJournal journal)
    {
        _journal = journal;
    }

    public void BindMainForm(MainForm mainForm)
    {
        _mainForm = mainForm;
    }

    /// <summary>
    /// The catch reports any load failure in the status bar and a message box; the finally clears
    /// _loading so a failure does not block later refreshes.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_journal is null || _loading)
        {
            return;
        }

        _loading = true;
        try
        {
            CashMigratorPaths.EnsureDirectories();
            // Two-line label: the journal's database path, then the logs directory.
            lblPath.Text = $"Diario: {_journal.DatabasePath}{Environment.NewLine}Logs: {CashMigratorPaths.LogsDirectory}";

            if (IsFileView)
            {
                LoadLogFiles();
            }
            else
            {
                await LoadRunsAsync();
            }
        }
        catch (Exception ex)
        {
            _mainForm?.SetStatus("Error al cargar el log.");
            MessageBox.Show(ex.Message, "Log", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Index 0 is the run journal and index 1 the log files, so any index above 0 means the file
    /// view.
    /// </summary>
    private bool IsFileView => cboView.SelectedIndex > 0;

    private async Task LoadRunsAsync()
    {
        // Asks the journal for at most 200 runs.
        var runs = await _journal!.GetRunsAsync(take: 200);
        // Rows are projected into an anonymous type so the grid generates its columns from these
        // property names; Id is kept for dgvRuns_SelectionChanged to read, and a run with no
        // finish time shows a dash.
        dgvRuns.DataSource = runs.Select(r => new
        {
            r.Id,
            Fecha = r.StartedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            Fin = r.FinishedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "—",
            r.Mode,
            Estado = r.Status.ToString(),
            r.CodigoLocal,
            r.ProfileName
        }).ToList();

        // Hides the Id column; the value stays on the bound item.
        if (dgvRuns.Columns["Id"] is not null)
        {
            dgvRuns.Columns["Id"]!.Visible = false;
        }

        lblDetailTitle.Text = runs.Count == 0
            ? "Sin ejecuciones en el diario"
            : $"Ejecuciones: {runs.Count}";
        _mainForm?.SetStatus($"Diario: {runs.Count} ejecución(es).");

        // Selecting the first row changes the grid selection, whose handler loads that run's
        // detail; with no runs the detail grid is emptied instead.
        if (runs.Count > 0 && dgvRuns.Rows.Count > 0)
        {
            dgvRuns.ClearSelection();
            dgvRuns.Rows[0].Selected = true;
        }
        else
        {
            dgvDetail.DataSource = null;
        }
    }

    private void LoadLogFiles()
    {
        CashMigratorPaths.EnsureDirectories();
        // Names are sorted descending with a case-insensitive ordinal compare, e.g.
        // cashmigrator-b.log before cashmigrator-a.log; a missing directory yields an empty list.
        var files = System.IO.Directory.Exists(CashMigratorPaths.LogsDirectory)
            ? System.IO.Directory.GetFiles(CashMigratorPaths.LogsDirectory, "cashmigrator-*.log")
                .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<string>();

        // The previously selected name is kept so a refresh stays on the same file; if it no
        // longer exists IndexOf gives -1 and the first file is chosen, as on a first load where
        // previous is null.
        var previous = cboLogFile.SelectedItem as string;
        cboLogFile.Items.Clear();
        foreach (var file in files)
        {
            cboLogFile.Items.Add(Path.GetFileName(file));
        }

        if (cboLogFile.Items.Count == 0)
        {
            txtFileLog.Text = "Aún no hay ficheros de log. Se crearán al ejecutar operaciones del migrador.";
            lblDetailTitle.Text = "Archivos de log: 0";
            _mainForm?.SetStatus("Logs: 0 fichero(s).");
            return;
        }

        var index = previous is not null ? cboLogFile.Items.IndexOf(previous) : 0;
        // After Items.Clear the index is -1, so this assignment raises SelectedIndexChanged, which
        // reads the file into the text box.
        cboLogFile.SelectedIndex = index >= 0 ? index : 0;
        _mainForm?.SetStatus($"Logs: {files.Length} fichero(s).");
    }

    private void ReadSelectedLogFile()
    {
        if (cboLogFile.SelectedItem is not string name)
        {
            return;
        }

        // The combo holds bare file names, so the full path is rebuilt from the logs directory.
        var path = Path.Combine(CashMigratorPaths.LogsDirectory, name);
        if (!File.Exists(path))
        {
            txtFileLog.Text = "No se encuentra " + path;
            return;
        }

        try
        {
            // FileShare.ReadWrite allows opening a file that another writer still holds open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            txtFileLog.Text = reader.ReadToEnd();
            // Moves the caret to the end and scrolls there so the last lines of the file are in
            // view.
            txtFileLog.SelectionStart = txtFileLog.TextLength;
            txtFileLog.ScrollToCaret();
            lblDetailTitle.Text = name;
        }
        catch (Exception ex)
        {
            // Read errors go into the text box rather than a message box.
            txtFileLog.Text = ex.Message;
        }
    }

    private async Task LoadSelectedRunDetailAsync()
    {
        if (_journal is null || _selectedRunId is null || IsFileView)
        {
            return;
        }

        var runId = _selectedRunId.Value;

        // A query that ends after another run was selected is dropped, so only the selected run's
        // detail is shown. A failed query is reported as RefreshAsync reports one.
        try
        {
            // Index 1 loads validation issues, 2 loads API capabilities, and any other index,
            // including 0, loads key mappings.
            switch (cboDetailKind.SelectedIndex)
            {
                case 1:
                {
                    var issues = await _journal.GetValidationIssuesAsync(runId);
                    if (_selectedRunId != runId)
                    {
                        return;
                    }

                    dgvDetail.DataSource = issues.Select(i => new
                    {
                        i.Module,
                        Severidad = i.Severity.ToString(),
                        i.Code,
                        i.Message,
                        i.SourceKey
                    }).ToList();
                    lblDetailTitle.Text = $"Incidencias: {issues.Count}";
                    break;
                }
                case 2:
                {
                    var caps = await _journal.GetApiCapabilitiesAsync(runId);
                    if (_selectedRunId != runId)
                    {
                        return;
                    }

                    dgvDetail.DataSource = caps.Select(c => new
                    {
                        c.ResourcePath,
                        c.HttpMethod,
                        Estado = c.Status.ToString(),
                        c.HttpStatus,
                        c.Notes
                    }).ToList();
                    lblDetailTitle.Text = $"Capacidades API: {caps.Count}";
                    break;
                }
                default:
                {
                    var mappings = await _journal.GetKeyMappingsAsync(runId);
                    if (_selectedRunId != runId)
                    {
                        return;
                    }

                    dgvDetail.DataSource = mappings.Select(m => new
                    {
                        m.EntityType,
                        m.SourceKey,
                        m.DestinationKey,
                        Estado = m.Status.ToString(),
                        m.Notes
                    }).ToList();
                    lblDetailTitle.Text = $"Mapeos: {mappings.Count}";
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _mainForm?.SetStatus("Error al cargar el detalle del diario.");
            MessageBox.Show(ex.Message, "Log", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Collapses the runs grid in the file view and swaps which detail panel and toolbar selector
    /// is visible; the buttons stay visible in both views.
    /// </summary>
    private void ApplyViewMode()
    {
        var fileView = IsFileView;
        splitMain.Panel1Collapsed = fileView;
        pnlJournalDetail.Visible = !fileView;
        pnlFileLog.Visible = fileView;
        cboLogFile.Visible = fileView;
        lblLogFile.Visible = fileView;
        cboDetailKind.Visible = !fileView;
        lblDetailKind.Visible = !fileView;
    }

    /// <summary>
    /// The view is switched before the refresh so the loaded content lands in the panel that is now
    /// visible.
    /// </summary>
    private async void cboView_SelectedIndexChanged(object? sender, EventArgs e)
    {
        ApplyViewMode();
        await RefreshAsync();
    }

    private void cboLogFile_SelectedIndexChanged(object? sender, EventArgs e)
    {
        ReadSelectedLogFile();
    }

    private async void dgvRuns_SelectionChanged(object? sender, EventArgs e)
    {
        // Returns when there is no current row or it is not bound to an item, e.g. while the data
        // source is being replaced.
        if (dgvRuns.CurrentRow?.DataBoundItem is null)
        {
            return;
        }

        // Rows are bound to an anonymous type, so Id is read by reflection; a missing property or
        // a non-Guid value leaves the selection unchanged.
        var prop = dgvRuns.CurrentRow.DataBoundItem.GetType().GetProperty("Id");
        if (prop?.GetValue(dgvRuns.CurrentRow.DataBoundItem) is Guid id)
        {
            _selectedRunId = id;
            await LoadSelectedRunDetailAsync();
        }
    }

    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private void btnOpenFolder_Click(object? sender, EventArgs e)
    {
        CashMigratorPaths.EnsureDirectories();
        OpenDirectory(CashMigratorPaths.JournalDirectory);
    }

    private void btnOpenLogsFolder_Click(object? sender, EventArgs e)
    {
        CashMigratorPaths.EnsureDirectories();
        OpenDirectory(CashMigratorPaths.LogsDirectory);
    }

    private static void OpenDirectory(string path)
    {
        // CreateDirectory does nothing if the folder exists, so the shell always gets a folder to
        // open.
        System.IO.Directory.CreateDirectory(path);
        System.Diagnostics.Process.Start(ShellOpen(path));
    }

    /// <summary>
    /// Opens a folder or a document as the desktop does: through the shell on .NET, through
    /// xdg-open under Mono, whose shell execute opens neither.
    /// </summary>
    internal static System.Diagnostics.ProcessStartInfo ShellOpen(string path) =>
        Type.GetType("Mono.Runtime") is null
            ? new() { FileName = path, UseShellExecute = true }
            : new("xdg-open", $"\"{path}\"") { UseShellExecute = false };
}

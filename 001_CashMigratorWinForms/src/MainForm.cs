using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Inventory;
using CashMigrator.Application.Migration;
using CashMigrator.Application.Preflight;
using CashMigrator.Application.Probe;
using CashMigrator.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.WinForms;

/// <summary>
/// Ventana principal: las cuatro pantallas en pestañas (Conexión → Preanálisis → Migración → Log),
/// la barra de estado y el estado de sesión que comparten (perfil, catálogo, conexión verificada).
/// </summary>
public class MainForm : Form
{
    private bool _sqlReady;
    private bool _apiReady;
    private bool _sessionOpen;

    private TabControl tabMain = null!;
    private TabPage tabConnection = null!;
    private TabPage tabAnalysis = null!;
    private TabPage tabMigration = null!;
    private TabPage tabLog = null!;
    private ConnectionForm connectionForm = null!;
    private AnalysisForm analysisForm = null!;
    private MigrationForm migrationForm = null!;
    private LogForm logForm = null!;
    private StatusStrip statusStrip = null!;
    private ToolStripStatusLabel lblStatus = null!;
    private ToolStripProgressBar prgProgress = null!;

    public MainForm(IServiceProvider sp)
    {
        InitializeComponent();

        connectionForm.InitializeRuntime(
            sp.GetRequiredService<PreflightService>(),
            sp.GetRequiredService<LastSessionStore>());
        analysisForm.InitializeRuntime(
            sp.GetRequiredService<SourceInventoryService>(),
            sp.GetRequiredService<ApiCapabilityProbe>(),
            sp.GetRequiredService<IMigrationJournal>());
        migrationForm.InitializeRuntime(
            sp.GetRequiredService<CatalogHierarchyMigrationService>(),
            sp.GetRequiredService<TipoPlatoMigrationService>(),
            sp.GetRequiredService<TipoEmpleadoMigrationService>(),
            sp.GetRequiredService<TipoIvaTipoClienteMigrationService>(),
            sp.GetRequiredService<EmpleadoMigrationService>(),
            sp.GetRequiredService<GrupoTarifasMigrationService>(),
            sp.GetRequiredService<ArticuloMigrationService>(),
            sp.GetRequiredService<CodigoEanMigrationService>(),
            sp.GetRequiredService<GrupoArticuloMigrationService>(),
            sp.GetRequiredService<MacrogrupoGeneralMigrationService>(),
            sp.GetRequiredService<GrupoArticuloDesgloseMigrationService>(),
            sp.GetRequiredService<GrupoModificadorMigrationService>(),
            sp.GetRequiredService<GrupoModificadorDesgloseMigrationService>(),
            sp.GetRequiredService<ModificadorGrupoDesgloseMigrationService>(),
            sp.GetRequiredService<SalaMigrationService>(),
            sp.GetRequiredService<MesaMigrationService>(),
            sp.GetRequiredService<ClienteMigrationService>(),
            sp.GetRequiredService<ArticuloFormatoMigrationService>(),
            sp.GetRequiredService<ConceptoEntradaSalidaMigrationService>(),
            sp.GetRequiredService<ConfigCabeceraPieTicketMigrationService>(),
            sp.GetRequiredService<ImpresoraFisicaMigrationService>(),
            sp.GetRequiredService<PostMigrationChecklistService>());
        logForm.InitializeRuntime(sp.GetRequiredService<IMigrationJournal>());

        connectionForm.BindMainForm(this);
        analysisForm.BindMainForm(this);
        migrationForm.BindMainForm(this);
        logForm.BindMainForm(this);
    }

    /// <summary>Perfil de la sesión: una sola instancia que las pantallas editan en sitio.</summary>
    public MigrationProfile CurrentProfile { get; } = new();

    /// <summary>Locales, empresas y restaurantes del último test, para los combos de selección.</summary>
    public SessionCatalog Catalog { get; } = new();

    /// <summary>SQL (Datos y Config) y API testeados con éxito desde el último cambio de conexión.</summary>
    public bool IsConnectionReady => _sqlReady && _apiReady;

    public void MarkSqlConnectionReady(bool ok) => _sqlReady = ok;

    public void MarkApiConnectionReady(bool ok) => _apiReady = ok;

    public void InvalidateConnectionReady()
    {
        _sqlReady = false;
        _apiReady = false;
    }

    public void UpdateCatalogFromSql(PreflightResult result)
    {
        Catalog.ReplaceLocales(result.CodigosLocal);
        Catalog.CodigoCliente = result.CodigoCliente;
        Catalog.NombreCliente = result.NombreCliente;
        connectionForm.RefreshCatalog(Catalog);
    }

    public void UpdateCatalogFromApi(PreflightResult result)
    {
        Catalog.ReplaceEmpresas(result.Empresas);
        Catalog.ReplaceRestaurantes(result.Restaurantes);
        Catalog.GartatroVersion = result.GartatroVersion;
        connectionForm.RefreshCatalog(Catalog);
    }

    /// <summary>Copia los campos de la pestaña Conexión en <see cref="CurrentProfile"/>.</summary>
    public void ApplyConnectionSettings() => connectionForm.ApplyToSession();

    /// <summary>
    /// Does nothing before the last session has loaded or once the window is closing: the formats
    /// grid saves whenever its rows change, also while the window is shown and disposed, and such a
    /// save would write the still-empty fields or be cut off when the process ends.
    /// </summary>
    public Task SaveConnectionSettingsAsync() =>
        _sessionOpen ? connectionForm.SaveLastSessionAsync() : Task.CompletedTask;

    public void SetStatus(string text) => lblStatus.Text = text;

    /// <summary>
    /// Busy shows the wait cursor and a running bar until the first progress report; a null status
    /// leaves the current text.
    /// </summary>
    public void SetBusy(bool busy, string? status = null)
    {
        UseWaitCursor = busy;
        prgProgress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        if (!busy)
        {
            prgProgress.Value = 0;
        }

        if (status is not null)
        {
            SetStatus(status);
        }
    }

    /// <summary>MigrationForm sends Total ≥ 1 and Current within [0, Total].</summary>
    public void ReportMigrationProgress(MigrationProgress progress, string message)
    {
        prgProgress.Style = ProgressBarStyle.Blocks;
        prgProgress.Maximum = progress.Total;
        prgProgress.Value = progress.Current;
        SetStatus(message);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await connectionForm.LoadLastSessionAsync();
        _sessionOpen = true;
        // Mono's DataGridView shows wrong rows for items added to its bound list once the window
        // is up, so the formats grid is filled before the Migración screen is docked in its tab.
        migrationForm.ReloadFormatosFromProfile();
        migrationForm.RefreshModeLabel();
        tabMigration.Controls.Add(migrationForm);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closed first: a cell still in edit mode commits here, and the grid's own save would hold
        // the session file while the closing save below waits for it on this thread.
        _sessionOpen = false;
        migrationForm.PersistFormatosToSession();
        connectionForm.SaveLastSession();
        base.OnFormClosing(e);
    }

    private async void tabMain_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (tabMain.SelectedTab == tabLog)
        {
            await logForm.RefreshAsync();
        }
        else if (tabMain.SelectedTab == tabMigration)
        {
            migrationForm.RefreshModeLabel();
        }
    }

    private void InitializeComponent()
    {
        tabMain = new TabControl();
        tabConnection = new TabPage();
        tabAnalysis = new TabPage();
        tabMigration = new TabPage();
        tabLog = new TabPage();
        connectionForm = new ConnectionForm();
        analysisForm = new AnalysisForm();
        migrationForm = new MigrationForm();
        logForm = new LogForm();
        statusStrip = new StatusStrip();
        lblStatus = new ToolStripStatusLabel();
        prgProgress = new ToolStripProgressBar();
        tabMain.SuspendLayout();
        statusStrip.SuspendLayout();
        SuspendLayout();
        // 
        // tabMain
        // 
        tabMain.Controls.Add(tabConnection);
        tabMain.Controls.Add(tabAnalysis);
        tabMain.Controls.Add(tabMigration);
        tabMain.Controls.Add(tabLog);
        tabMain.Dock = DockStyle.Fill;
        tabMain.ItemSize = new Size(130, 28);
        tabMain.Name = "tabMain";
        tabMain.SelectedIndex = 0;
        tabMain.TabIndex = 0;
        tabMain.SelectedIndexChanged += tabMain_SelectedIndexChanged;
        tabConnection.Name = "tabConnection";
        tabConnection.Text = "Conexión";
        tabAnalysis.Name = "tabAnalysis";
        tabAnalysis.Text = "Preanálisis";
        tabMigration.Name = "tabMigration";
        tabMigration.Text = "Migración";
        tabLog.Name = "tabLog";
        tabLog.Text = "Log";
        // 
        // statusStrip
        // 
        statusStrip.BackColor = UiTheme.NavyDark;
        statusStrip.Items.AddRange(new ToolStripItem[] { lblStatus, prgProgress });
        statusStrip.Name = "statusStrip";
        statusStrip.SizingGrip = false;
        statusStrip.TabIndex = 1;
        lblStatus.ForeColor = Color.White;
        lblStatus.Name = "lblStatus";
        lblStatus.Spring = true;
        lblStatus.Text = "Listo.";
        lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        prgProgress.Name = "prgProgress";
        prgProgress.Size = new Size(220, 16);
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1000, 660);
        Controls.Add(tabMain);
        Controls.Add(statusStrip);
        MinimumSize = new Size(800, 560);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "CashMigrator " + AppVersion.Display;
        // The theme is applied before the screens are docked in, so it restyles only the window,
        // the tab control and its pages; each screen has already styled itself.
        UiTheme.Apply(this);
        migrationForm.Dock = DockStyle.Fill;
        foreach (var (page, screen) in new (TabPage, Control)[]
                 {
                     (tabConnection, connectionForm), (tabAnalysis, analysisForm),
                     (tabLog, logForm),
                 })
        {
            screen.Dock = DockStyle.Fill;
            page.Controls.Add(screen);
        }

        tabMain.ResumeLayout(false);
        statusStrip.ResumeLayout(false);
        statusStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

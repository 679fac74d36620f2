/*
 * Edits the SQL Server and Gartatro connection settings held in MainForm.CurrentProfile, runs the
 * preflight tests against them and shows the outcome. InitializeRuntime and BindMainForm must be
 * called first; until then the profile methods return without effect and the test buttons only
 * show a warning. Each test copies the controls into the profile with ApplyToSession and saves the
 * profile through the last-session store. It then runs the PreflightService and hands the result
 * to MainForm, which updates its catalog and ready flags. Finally it writes the checks to the rich
 * text box and fills the client and destination panels. RefreshCatalog binds the local, empresa
 * and restaurant combos, and two flags stop control events from rewriting the profile or clearing
 * the ready state while the code itself is changing controls.
 */
using System.Linq;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Preflight;
using CashMigrator.Domain;

namespace CashMigrator.WinForms;

public partial class ConnectionForm : UserControl
{
    /// <summary>
    /// Result-log colours. OkColor also colours the selection hint once the connection is ready,
    /// and AppendText restores LabelColor after every fragment.
    /// </summary>
    private static readonly Color OkColor = Color.FromArgb(0, 140, 0);
    private static readonly Color ErrorColor = Color.FromArgb(200, 0, 0);
    private static readonly Color LabelColor = Color.FromArgb(30, 30, 30);
    private static readonly Color DetailColor = Color.FromArgb(90, 90, 90);

    /// <summary>
    /// Set by InitializeRuntime. EnsureReady refuses to start any test while this or _mainForm is
    /// null.
    /// </summary>
    private PreflightService? _preflightService;
    private LastSessionStore? _lastSessionStore;
    /// <summary>
    /// Set by BindMainForm; it provides CurrentProfile, Catalog and the ready flags. Every method
    /// that touches the profile returns early while this is null.
    /// </summary>
    private MainForm? _mainForm;
    /// <summary>
    /// True while combos are rebound by code, so the SelectedIndexChanged events raised by binding
    /// do not write partial selections into the profile.
    /// </summary>
    private bool _suppressSelectionEvents;
    /// <summary>
    /// True while LoadIntoForm restores saved values, so ConnectionInput_Changed does not treat
    /// them as user edits and clear the ready state.
    /// </summary>
    private bool _suppressInvalidate;
    /// <summary>
    /// Fonts for the result log, keyed by style and filled on demand by AppendText.
    /// </summary>
    private readonly Dictionary<FontStyle, Font> _resultFonts = new();

    public ConnectionForm()
    {
        InitializeComponent();
        UiTheme.Apply(this);

        UiTheme.StyleSecondary(btnTestSql);
        UiTheme.StyleSecondary(btnTestApi);
        UiTheme.StylePrimary(btnTestAll);

        // The default Production entry is selected before WireConnectionChangeInvalidation
        // attaches the change handlers, so this selection raises no invalidation.
        cboEnvironment.SelectedIndex = 0;
        cboEmpresa.SelectedIndexChanged += cboEmpresa_SelectedIndexChanged;
        // Local and restaurant changes only write the selection into the profile. An empresa
        // change must also rebind the restaurant list, so it has its own handler.
        cboCodigoLocal.SelectedIndexChanged += (_, _) => ApplySelectionToProfile();
        cboRestaurante.SelectedIndexChanged += (_, _) => ApplySelectionToProfile();
        WireConnectionChangeInvalidation();
        UpdateSeleccionHint();
        // Label widths are derived from each scroll panel's client width, so both panels are
        // refitted on every resize and once on load.
        Resize += (_, _) =>
        {
            AdjustLocalesScroll();
            AdjustGartatroDestinoScroll();
        };
        Load += (_, _) =>
        {
            AdjustLocalesScroll();
            AdjustGartatroDestinoScroll();
        };
    }

    /// <summary>
    /// Both services must be set before any test runs; EnsureReady checks the preflight service
    /// together with the main form.
    /// </summary>
    public void InitializeRuntime(PreflightService preflightService, LastSessionStore lastSessionStore)
    {
        _preflightService = preflightService;
        _lastSessionStore = lastSessionStore;
    }

    public void BindMainForm(MainForm mainForm)
    {
        _mainForm = mainForm;
    }

    /// <summary>
    /// Restores the profile saved by an earlier session, if there is one. It does nothing unless
    /// both the store and the main form are set.
    /// </summary>
    public async Task LoadLastSessionAsync()
    {
        if (_lastSessionStore is null || _mainForm is null)
        {
            return;
        }

        var profile = await _lastSessionStore.LoadAsync();
        if (profile is not null)
        {
            LoadIntoForm(profile);
            // This copies the restored control values back into the current profile. The combos
            // are still empty at this point, so ApplySelectionToProfile keeps the selection that
            // LoadIntoForm just stored.
            ApplyToSession();
            // Each format is rebuilt as a new row object, so the current profile does not share
            // rows with the loaded profile.
            _mainForm.CurrentProfile.FormatosDefinidos = profile.FormatosDefinidos
                .Select(f => new FormatoDefinicionProfileRow
                {
                    Nombre = f.Nombre,
                    PrefijoDescripcion = f.PrefijoDescripcion
                })
                .ToList();
            _mainForm.SetStatus($"Últimos parámetros cargados desde {_lastSessionStore.FilePath}. Testee la conexión antes de migrar.");
        }
        else
        {
            _mainForm.SetStatus($"Sin sesión previa en {CashMigratorPaths.LastSessionFilePath}. Configure y testee la conexión.");
        }
    }

    /// <summary>
    /// Copies every connection control into CurrentProfile. Text fields are trimmed, while the
    /// password and API key are taken exactly as typed.
    /// </summary>
    public void ApplyToSession()
    {
        if (_mainForm is null)
        {
            return;
        }

        var profile = _mainForm.CurrentProfile;
        profile.SqlServer = txtSqlServer.Text.Trim();
        profile.SqlPort = (int)numSqlPort.Value;
        profile.SqlUser = txtSqlUser.Text.Trim();
        profile.SqlPassword = txtSqlPassword.Text;
        // A blank name falls back to the default: "  " becomes "Datos", and " Ventas " becomes
        // "Ventas".
        profile.DatosDatabase = string.IsNullOrWhiteSpace(txtDatosDb.Text) ? "Datos" : txtDatosDb.Text.Trim();
        profile.ConfigDatabase = string.IsNullOrWhiteSpace(txtConfigDb.Text) ? "Config" : txtConfigDb.Text.Trim();
        profile.SqlTimeoutSeconds = (int)numSqlTimeout.Value;
        profile.EncryptConnection = chkEncrypt.Checked;
        profile.TrustServerCertificate = chkTrustCert.Checked;
        profile.GartatroBaseUrl = txtGartatroUrl.Text.Trim();
        profile.JalvoTixKey = txtApiKey.Text;
        profile.SimulationMode = chkSimulationMode.Checked;
        profile.AllowWriteProbe = chkAllowWriteProbe.Checked;
        // Index 1 maps to Test and any other index to Production, matching the combo's item order
        // of Production, Test.
        profile.Environment = cboEnvironment.SelectedIndex == 1
            ? MigrationEnvironment.Test
            : MigrationEnvironment.Production;

        // The selection is written last and only when ApplySelectionToProfile is not suppressed.
        ApplySelectionToProfile();
    }

    /// <summary>Aplica CodigoLocal, Empresa y Restaurante en el perfil (desde combos o sesión).</summary>
    public void ApplySelectionToProfile()
    {
        // Ignored while combos are rebound by code. RefreshCatalog and the empresa handler call
        // this method again themselves once binding is done.
        if (_suppressSelectionEvents || _mainForm is null)
        {
            return;
        }

        var profile = _mainForm.CurrentProfile;
        // A null from an empty combo keeps the stored code and name, so a saved selection survives
        // until a catalog with items is bound.
        profile.CodigoLocal = GetSelectedCode(cboCodigoLocal) ?? profile.CodigoLocal;
        profile.GartatroEmpresa = GetSelectedCode(cboEmpresa) ?? profile.GartatroEmpresa;
        profile.GartatroRestaurante = GetSelectedCode(cboRestaurante) ?? profile.GartatroRestaurante;
        // With an item selected, its name replaces the stored one, and a blank name becomes null
        // through GetSelectedName. With nothing selected, the stored name stays.
        profile.GartatroEmpresaNombre = cboEmpresa.SelectedItem is null ? profile.GartatroEmpresaNombre : GetSelectedName(cboEmpresa);
        profile.GartatroRestauranteNombre = cboRestaurante.SelectedItem is null ? profile.GartatroRestauranteNombre : GetSelectedName(cboRestaurante);
    }

    /// <summary>
    /// Rebinds the three selection combos from a new catalog. Each combo preselects the profile's
    /// stored code, or its first item when that code is absent.
    /// </summary>
    public void RefreshCatalog(SessionCatalog catalog)
    {
        if (_mainForm is null)
        {
            return;
        }

        // Restaurants are bound after the empresa combo, so RefreshRestaurantes filters by the
        // empresa just selected. The finally block clears the flag even if a bind throws, and one
        // apply afterwards writes the final state of all three combos.
        _suppressSelectionEvents = true;
        try
        {
            BindCombo(cboCodigoLocal, catalog.CodigosLocal, _mainForm.CurrentProfile.CodigoLocal);
            BindCombo(cboEmpresa, catalog.Empresas, _mainForm.CurrentProfile.GartatroEmpresa);
            RefreshRestaurantes(catalog);
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        ApplySelectionToProfile();
        UpdateSeleccionHint();
    }

    /// <summary>
    /// The controls are applied to the profile before saving, so the file holds what is on screen
    /// rather than the last applied values.
    /// </summary>
    public void SaveLastSession()
    {
        ApplyToSession();
        if (_mainForm is not null && _lastSessionStore is not null)
        {
            _lastSessionStore.Save(_mainForm.CurrentProfile);
        }
    }

    /// <summary>
    /// Async form of SaveLastSession, awaited by each test before it contacts any server.
    /// </summary>
    public async Task SaveLastSessionAsync()
    {
        ApplyToSession();
        if (_mainForm is not null && _lastSessionStore is not null)
        {
            await _lastSessionStore.SaveAsync(_mainForm.CurrentProfile);
        }
    }

    /// <summary>
    /// Fills the connection controls from a saved profile and copies its selection and formats into
    /// the current profile.
    /// </summary>
    private void LoadIntoForm(MigrationProfile profile)
    {
        _suppressInvalidate = true;
        try
        {
            txtSqlServer.Text = profile.SqlServer;
            // Setting NumericUpDown.Value outside Minimum and Maximum throws, so stored values are
            // clamped first: port 0 becomes 1, and a 600-second timeout becomes 300.
            numSqlPort.Value = Math.Clamp(profile.SqlPort, (int)numSqlPort.Minimum, (int)numSqlPort.Maximum);
            txtSqlUser.Text = profile.SqlUser;
            txtSqlPassword.Text = profile.SqlPassword;
            txtDatosDb.Text = profile.DatosDatabase;
            txtConfigDb.Text = profile.ConfigDatabase;
            numSqlTimeout.Value = Math.Clamp(profile.SqlTimeoutSeconds, (int)numSqlTimeout.Minimum, (int)numSqlTimeout.Maximum);
            chkEncrypt.Checked = profile.EncryptConnection;
            chkTrustCert.Checked = profile.TrustServerCertificate;
            txtGartatroUrl.Text = profile.GartatroBaseUrl;
            txtApiKey.Text = profile.JalvoTixKey;
            chkSimulationMode.Checked = profile.SimulationMode;
            chkAllowWriteProbe.Checked = profile.AllowWriteProbe;
            // Test selects index 1; every other environment selects index 0, Production.
            cboEnvironment.SelectedIndex = profile.Environment == MigrationEnvironment.Test ? 1 : 0;
        }
        finally
        {
            _suppressInvalidate = false;
        }

        // The selection goes straight into the profile instead of the combos, which get items only
        // from RefreshCatalog. That method then prefers these stored codes.
        if (_mainForm is not null)
        {
            _mainForm.CurrentProfile.CodigoLocal = profile.CodigoLocal;
            _mainForm.CurrentProfile.GartatroEmpresa = profile.GartatroEmpresa;
            _mainForm.CurrentProfile.GartatroRestaurante = profile.GartatroRestaurante;
            _mainForm.CurrentProfile.GartatroEmpresaNombre = profile.GartatroEmpresaNombre;
            _mainForm.CurrentProfile.GartatroRestauranteNombre = profile.GartatroRestauranteNombre;
            _mainForm.CurrentProfile.FormatosDefinidos = profile.FormatosDefinidos
                .Select(f => new FormatoDefinicionProfileRow
                {
                    Nombre = f.Nombre,
                    PrefijoDescripcion = f.PrefijoDescripcion
                })
                .ToList();
        }
    }

    /// <summary>
    /// Any edit to an input that shapes a connection clears MainForm's ready state. The three
    /// selection combos and the simulation and write-probe checkboxes are not wired here.
    /// </summary>
    private void WireConnectionChangeInvalidation()
    {
        txtSqlServer.TextChanged += ConnectionInput_Changed;
        numSqlPort.ValueChanged += ConnectionInput_Changed;
        txtSqlUser.TextChanged += ConnectionInput_Changed;
        txtSqlPassword.TextChanged += ConnectionInput_Changed;
        txtDatosDb.TextChanged += ConnectionInput_Changed;
        txtConfigDb.TextChanged += ConnectionInput_Changed;
        numSqlTimeout.ValueChanged += ConnectionInput_Changed;
        chkEncrypt.CheckedChanged += ConnectionInput_Changed;
        chkTrustCert.CheckedChanged += ConnectionInput_Changed;
        txtGartatroUrl.TextChanged += ConnectionInput_Changed;
        txtApiKey.TextChanged += ConnectionInput_Changed;
        cboEnvironment.SelectedIndexChanged += ConnectionInput_Changed;
    }

    /// <summary>
    /// Skipped during LoadIntoForm. Otherwise the hint is refreshed after invalidation so it
    /// matches the cleared state.
    /// </summary>
    private void ConnectionInput_Changed(object? sender, EventArgs e)
    {
        if (_suppressInvalidate)
        {
            return;
        }

        _mainForm?.InvalidateConnectionReady();
        UpdateSeleccionHint();
    }

    /// <summary>
    /// A null main form counts as not ready, so the hint then shows the muted "test first" text.
    /// </summary>
    private void UpdateSeleccionHint()
    {
        if (_mainForm?.IsConnectionReady == true)
        {
            lblSeleccionHint.Text =
                "Conexión verificada. Seleccione CodigoLocal, Empresa y Restaurante para trabajar.";
            lblSeleccionHint.ForeColor = OkColor;
        }
        else
        {
            lblSeleccionHint.Text =
                "Testee SQL y API hasta que ambos estén OK; después seleccione con qué configuración trabajar.";
            lblSeleccionHint.ForeColor = UiTheme.Muted;
        }
    }

    /// <summary>
    /// The test action runs inside RunTestSafelyAsync, whose catch handles exceptions thrown by the
    /// test, so they are reported instead of escaping the async void handler.
    /// </summary>
    private async void btnTestSql_Click(object? sender, EventArgs e) =>
        await RunTestSafelyAsync("Testeando SQL...", TestSqlAsync);

    private async void btnTestApi_Click(object? sender, EventArgs e) =>
        await RunTestSafelyAsync("Testeando API...", TestApiAsync);

    private async void btnTestAll_Click(object? sender, EventArgs e) =>
        await RunTestSafelyAsync("Testeando Todo...", TestAllAsync);

    /// <summary>
    /// Checks readiness, sets busy, yields, then runs the test. SetBusy(true) sits inside the try,
    /// so the finally always re-enables the buttons once the busy state has been entered. The
    /// disabled buttons keep a second test from starting while one is running.
    /// </summary>
    private async Task RunTestSafelyAsync(string statusMessage, Func<Task> testAction)
    {
        if (!EnsureReady())
        {
            return;
        }

        try
        {
            SetBusy(true, statusMessage);

            // Permite pintar el estado antes de cualquier E/S bloqueante.
            await Task.Yield();

            await testAction();
        }
        catch (Exception ex)
        {
            ClearResults();
            AppendDetailLine($"Error: {ex.Message}");
            // A failed test leaves no verified connection, so the ready state is cleared and the
            // hint is reset to match.
            _mainForm?.InvalidateConnectionReady();
            UpdateSeleccionHint();
            _mainForm?.SetStatus("Error en el test.");
            MessageBox.Show(ex.Message, "Error en el test", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Guards the null-forgiving uses of _mainForm and _preflightService in the test methods.
    /// </summary>
    private bool EnsureReady()
    {
        if (_mainForm is null || _preflightService is null)
        {
            MessageBox.Show(
                "Los servicios de la aplicación no están inicializados. Cierre y vuelva a abrir CashMigrator.",
                "CashMigrator",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only a busy call that carries a message clears the log, writes the waiting line and sets
    /// MainForm busy. Every other call, including a busy call with no message, calls
    /// MainForm.SetBusy(false).
    /// </summary>
    private void SetBusy(bool busy, string? statusMessage = null)
    {
        UseWaitCursor = busy;
        btnTestSql.Enabled = !busy;
        btnTestApi.Enabled = !busy;
        btnTestAll.Enabled = !busy;
        if (busy && statusMessage is not null)
        {
            ClearResults();
            AppendDetailLine($"{statusMessage} Puede tardar hasta el timeout configurado.");
            _mainForm?.SetBusy(true, statusMessage);
        }
        else
        {
            _mainForm?.SetBusy(false);
        }
    }

    /// <summary>
    /// The profile is saved before the test runs, so the settings persist even when the test fails
    /// or throws.
    /// </summary>
    private async Task TestSqlAsync()
    {
        ApplyToSession();
        await SaveLastSessionAsync();
        var profile = _mainForm!.CurrentProfile;
        var result = await _preflightService!.RunSqlAsync(profile);
        // The catalog is updated before the ready flag and the hint, so the combos already hold
        // the new items when the hint says to choose.
        _mainForm.UpdateCatalogFromSql(result);
        // SQL counts as ready only when both the Datos and the Config checks succeed.
        _mainForm.MarkSqlConnectionReady(result.SqlDatos.Success && result.SqlConfig.Success);
        ShowSqlResults(result);
        UpdateSeleccionHint();
        _mainForm.SetStatus(result.SqlDatos.Success && result.SqlConfig.Success
            ? "SQL OK"
            : "SQL con errores");
    }

    private async Task TestApiAsync()
    {
        ApplyToSession();
        await SaveLastSessionAsync();
        var profile = _mainForm!.CurrentProfile;
        var result = await _preflightService!.RunApiAsync(profile);
        _mainForm.UpdateCatalogFromApi(result);
        // API readiness depends on the JalvoTix check alone.
        _mainForm.MarkApiConnectionReady(result.JalvoTix.Success);
        ShowApiResults(result);
        UpdateSeleccionHint();
        _mainForm.SetStatus(result.JalvoTix.Success ? "API OK" : "API con errores");
    }

    /// <summary>
    /// Runs one combined preflight, then applies both catalog updates and both ready flags from the
    /// same result.
    /// </summary>
    private async Task TestAllAsync()
    {
        ApplyToSession();
        await SaveLastSessionAsync();
        var profile = _mainForm!.CurrentProfile;
        var result = await _preflightService!.RunAsync(profile);
        _mainForm.UpdateCatalogFromSql(result);
        _mainForm.UpdateCatalogFromApi(result);
        _mainForm.MarkSqlConnectionReady(result.SqlDatos.Success && result.SqlConfig.Success);
        _mainForm.MarkApiConnectionReady(result.JalvoTix.Success);
        ShowFullResults(result);
        UpdateSeleccionHint();
        _mainForm.SetStatus(result.IsFullySuccessful ? "Testear Todo OK" : "Testear Todo con errores");
    }

    /// <summary>
    /// Logs both SQL checks, then the Config details, the local codes joined by commas (codes 1, 2
    /// and 5 give "Códigos de local: 1, 2, 5") and any selection notes, before refreshing the
    /// client panel.
    /// </summary>
    private void ShowSqlResults(PreflightResult result)
    {
        ClearResults();
        AppendCheckLine("SQL Datos", result.SqlDatos.Success, result.SqlDatos.Message);
        AppendCheckLine("SQL Config", result.SqlConfig.Success, result.SqlConfig.Message);
        if (!string.IsNullOrWhiteSpace(result.SqlConfig.Details))
        {
            AppendDetailLine(result.SqlConfig.Details);
        }

        if (result.CodigosLocal.Count > 0)
        {
            AppendDetailLine(
                $"Códigos de local: {string.Join(", ", result.CodigosLocal.Select(l => l.Code))}");
        }

        if (!string.IsNullOrWhiteSpace(result.SelectionNotes))
        {
            AppendDetailLine(result.SelectionNotes!);
        }

        UpdateClienteInfo(result);
    }

    private void ShowApiResults(PreflightResult result)
    {
        ClearResults();
        AppendCheckLine("JalvoTix", result.JalvoTix.Success, result.JalvoTix.Message);
        if (!string.IsNullOrWhiteSpace(result.JalvoTix.Details))
        {
            AppendDetailLine(result.JalvoTix.Details);
        }

        UpdateGartatroDestinoInfo(result);
    }

    /// <summary>
    /// Logs the three checks and an overall summary, but the per-check details only for selection
    /// notes. It then refreshes both panels and scrolls the log back to its first line.
    /// </summary>
    private void ShowFullResults(PreflightResult result)
    {
        ClearResults();
        AppendCheckLine("SQL Datos", result.SqlDatos.Success, result.SqlDatos.Message);
        AppendCheckLine("SQL Config", result.SqlConfig.Success, result.SqlConfig.Message);
        AppendCheckLine("JalvoTix", result.JalvoTix.Success, result.JalvoTix.Message);
        AppendSummaryLine("Testear Todo", result.IsFullySuccessful);
        if (!string.IsNullOrWhiteSpace(result.SelectionNotes))
        {
            AppendDetailLine(result.SelectionNotes!);
        }

        UpdateClienteInfo(result);
        UpdateGartatroDestinoInfo(result);
        ScrollResultsToTop();
    }

    /// <summary>
    /// Three cases. If either the code or the name is present, both show in navy with "—" for the
    /// missing one. If there is no data but Config succeeded, the panel says CfConfig is empty.
    /// Otherwise it prompts to run the SQL test.
    /// </summary>
    private void UpdateClienteInfo(PreflightResult result)
    {
        if (result.CodigoCliente.HasValue || !string.IsNullOrWhiteSpace(result.NombreCliente))
        {
            lblCodigoCliente.Text = result.CodigoCliente?.ToString() ?? "—";
            lblNombreCliente.Text = string.IsNullOrWhiteSpace(result.NombreCliente)
                ? "—"
                : result.NombreCliente;
            lblCodigoCliente.ForeColor = UiTheme.Navy;
            lblNombreCliente.ForeColor = UiTheme.Navy;
        }
        else if (result.SqlConfig.Success)
        {
            lblCodigoCliente.Text = "—";
            lblNombreCliente.Text = "Sin datos en CfConfig";
            lblCodigoCliente.ForeColor = UiTheme.Muted;
            lblNombreCliente.ForeColor = UiTheme.Muted;
        }
        else
        {
            lblCodigoCliente.Text = "—";
            lblNombreCliente.Text = "Pulse «Testear SQL» para cargar";
            lblCodigoCliente.ForeColor = UiTheme.Muted;
            lblNombreCliente.ForeColor = UiTheme.Muted;
        }

        // The local list is rebuilt on every call, whatever the client data showed.
        PopulateLocales(result.CodigosLocal, result.SqlDatos.Success);
    }

    /// <summary>
    /// Rebuilds the local-code list from the result, showing one bold label per code.
    /// </summary>
    private void PopulateLocales(IReadOnlyList<NamedCode> locales, bool sqlSuccess)
    {
        flpLocales.SuspendLayout();
        // The rows built on an earlier refresh are disposed with their fonts; the placeholder is
        // reused.
        foreach (var old in flpLocales.Controls.OfType<Label>().Where(l => l != lblLocalesPlaceholder).ToList())
        {
            var font = old.Font;
            old.Dispose();
            font.Dispose();
        }

        // Clear also detaches the placeholder without disposing it, so it can be added back below.
        flpLocales.Controls.Clear();

        if (locales.Count == 0)
        {
            // An empty list after a successful Datos check means there are no codes; after a
            // failed check it means nothing has been loaded yet.
            lblLocalesPlaceholder.Text = sqlSuccess
                ? "Sin códigos de local en Cab_Empresa"
                : "Pulse «Testear SQL» para cargar";
            lblLocalesPlaceholder.ForeColor = UiTheme.Muted;
            flpLocales.Controls.Add(lblLocalesPlaceholder);
            flpLocales.ResumeLayout();
            // Run after ResumeLayout so the new labels receive the width limits of the current
            // panel size.
            AdjustLocalesScroll();
            return;
        }

        foreach (var local in locales)
        {
            var row = new Label
            {
                AutoSize = true,
                Margin = new Padding(3, 2, 3, 2),
                Text = local.Display,
                ForeColor = UiTheme.Navy,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            flpLocales.Controls.Add(row);
        }

        flpLocales.ResumeLayout();
        AdjustLocalesScroll();
    }

    /// <summary>
    /// Shows the Gartatro version, the empresas, and the restaurants grouped under each empresa.
    /// </summary>
    private void UpdateGartatroDestinoInfo(PreflightResult result)
    {
        lblGartatroVersion.Text = string.IsNullOrWhiteSpace(result.GartatroVersion) ? "—" : result.GartatroVersion;
        lblGartatroVersion.ForeColor = string.IsNullOrWhiteSpace(result.GartatroVersion)
            ? UiTheme.Muted
            : UiTheme.Navy;

        flpGartatroDestino.SuspendLayout();

        // Quitar filas dinámicas de empresas y restaurantes (mantener cabeceras).
        var keep = new Control[] { lblGartatroVersionCaption, lblGartatroVersion, lblGartatroEmpresasCaption, lblGartatroEmpresas, lblGartatroRestaurantesCaption };
        foreach (var ctrl in flpGartatroDestino.Controls.Cast<Control>().Where(c => !keep.Contains(c)).ToList())
        {
            flpGartatroDestino.Controls.Remove(ctrl);
            // The placeholder is reused across refreshes and must not be disposed. Every other
            // removed row was created here, is owned by this method and is disposed with its font.
            if (ctrl != lblGartatroRestaurantesPlaceholder)
            {
                var font = ctrl.Font;
                ctrl.Dispose();
                font.Dispose();
            }
        }

        // Empresas are listed one per line. With none, the label says "Sin empresas" after a
        // successful check, or prompts to run the API test otherwise.
        if (result.Empresas.Count > 0)
        {
            lblGartatroEmpresas.Text = string.Join(Environment.NewLine, result.Empresas.Select(e => e.Display));
            lblGartatroEmpresas.ForeColor = UiTheme.Navy;
        }
        else if (result.JalvoTix.Success)
        {
            lblGartatroEmpresas.Text = "Sin empresas";
            lblGartatroEmpresas.ForeColor = UiTheme.Muted;
        }
        else
        {
            lblGartatroEmpresas.Text = "Pulse «Testear API» para cargar";
            lblGartatroEmpresas.ForeColor = UiTheme.Muted;
        }

        var restaurantes = result.Restaurantes;
        if (restaurantes.Count == 0)
        {
            // The placeholder is added back only when there are no restaurants, since the grouped
            // rows take its place otherwise.
            lblGartatroRestaurantesPlaceholder.Text = result.JalvoTix.Success ? "Sin restaurantes" : "—";
            lblGartatroRestaurantesPlaceholder.ForeColor = UiTheme.Muted;
            flpGartatroDestino.Controls.Add(lblGartatroRestaurantesPlaceholder);
        }
        else
        {
            foreach (var empresa in result.Empresas)
            {
                // A restaurant with no ParentCode goes under every empresa. Example: empresas 1
                // and 2 with restaurant A (parent 1) and B (no parent) list A and B under 1, and
                // only B under 2.
                var grupo = restaurantes
                    .Where(r => !r.ParentCode.HasValue || r.ParentCode == empresa.Code)
                    .ToList();

                var header = new Label
                {
                    AutoSize = true,
                    Margin = new Padding(3, 6, 3, 2),
                    Text = $"Empresa {empresa.Display}",
                    ForeColor = UiTheme.Muted,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    MaximumSize = new Size(390, 0)
                };
                flpGartatroDestino.Controls.Add(header);

                // An empresa with no matching restaurant still gets its header, followed by an
                // indented "(sin restaurantes)" line.
                if (grupo.Count == 0)
                {
                    flpGartatroDestino.Controls.Add(new Label
                    {
                        AutoSize = true,
                        Margin = new Padding(12, 0, 3, 2),
                        Text = "(sin restaurantes)",
                        ForeColor = UiTheme.Muted,
                        Font = new Font("Segoe UI", 10)
                    });
                    continue;
                }

                foreach (var rest in grupo)
                {
                    flpGartatroDestino.Controls.Add(new Label
                    {
                        AutoSize = true,
                        Margin = new Padding(12, 0, 3, 4),
                        Text = rest.Display,
                        ForeColor = UiTheme.Navy,
                        Font = new Font("Segoe UI", 10, FontStyle.Bold),
                        MaximumSize = new Size(390, 0)
                    });
                }
            }
        }

        flpGartatroDestino.ResumeLayout();
        // Refits the newly created labels to the panel width and scrolls back to the top.
        AdjustGartatroDestinoScroll();
    }

    /// <summary>
    /// The empresa code comes from the combo, then from the profile, then defaults to 0. A code
    /// above 0 filters the restaurants by empresa, and 0 lists them all.
    /// </summary>
    private void RefreshRestaurantes(SessionCatalog catalog)
    {
        var empresa = GetSelectedCode(cboEmpresa) ?? _mainForm?.CurrentProfile.GartatroEmpresa ?? 0;
        var items = empresa > 0
            ? catalog.RestaurantesDeEmpresa(empresa).ToList()
            : catalog.Restaurantes.ToList();

        // If the filter leaves nothing while the catalog has restaurants, all of them are offered.
        // For example, empresa 3 with no restaurants among 4 in the catalog shows all 4.
        if (items.Count == 0 && catalog.Restaurantes.Count > 0)
        {
            items = catalog.Restaurantes.ToList();
        }

        BindCombo(cboRestaurante, items, _mainForm?.CurrentProfile.GartatroRestaurante ?? 0);
    }

    /// <summary>
    /// Binds a list copy of the items. An empty list leaves nothing selected, so GetSelectedCode
    /// returns null. Otherwise the preferred code is selected, or the first item when no code
    /// matches: preferred 0 with codes 5 and 7 selects 5.
    /// </summary>
    private static void BindCombo(ComboBox combo, IReadOnlyList<NamedCode> items, int preferredCode)
    {
        // Setting DataSource to null first forces a full rebind even when the new list equals the
        // old one. It also clears DisplayMember, so DisplayMember and ValueMember are set after it
        // and before binding, so the items show Display.
        combo.DataSource = null;
        combo.DisplayMember = nameof(NamedCode.Display);
        combo.ValueMember = nameof(NamedCode.Code);
        combo.DataSource = items.ToList();

        if (items.Count == 0)
        {
            combo.SelectedIndex = -1;
            return;
        }

        var match = items.FirstOrDefault(i => i.Code == preferredCode);
        combo.SelectedItem = match ?? items[0];
    }

    /// <summary>
    /// Null means nothing is selected, which ApplySelectionToProfile reads as "keep the stored
    /// code".
    /// </summary>
    private static int? GetSelectedCode(ComboBox combo) =>
        combo.SelectedItem is NamedCode item ? item.Code : null;

    /// <summary>
    /// A blank name returns null; otherwise the name is returned trimmed.
    /// </summary>
    private static string? GetSelectedName(ComboBox combo)
    {
        var raw = (combo.SelectedItem as NamedCode)?.Name;
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Runs only for empresa changes made outside a code-driven rebind.
    /// </summary>
    private void cboEmpresa_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionEvents || _mainForm is null)
        {
            return;
        }

        // The empresa is stored first so that RefreshRestaurantes reads the new code from the
        // combo. The events are then suppressed while the restaurant combo is rebound. The second
        // apply, once they are no longer suppressed, picks up the restaurant chosen by BindCombo,
        // because the suppressed combo event does not write it.
        ApplySelectionToProfile();
        _suppressSelectionEvents = true;
        try
        {
            RefreshRestaurantes(_mainForm.Catalog);
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        ApplySelectionToProfile();
    }

    /// <summary>
    /// Caps the panel at its client width minus 8 (never below 80) and each label 12 pixels
    /// narrower so long text wraps. A client width of 432 gives a panel of 424 and labels of 412.
    /// </summary>
    private void AdjustLocalesScroll()
    {
        // Returns when the panel is already disposed, so a late Resize or Load event does nothing.
        if (pnlLocalesScroll.IsDisposed)
        {
            return;
        }

        var width = Math.Max(80, pnlLocalesScroll.ClientSize.Width - 8);
        foreach (Control ctrl in flpLocales.Controls)
        {
            if (ctrl is Label lbl)
            {
                lbl.MaximumSize = new Size(width - 12, 0);
            }
        }

        flpLocales.MaximumSize = new Size(width, 0);
        flpLocales.Width = width;
        flpLocales.PerformLayout();
        // Resets the scroll so a rebuilt list is shown from its first row.
        pnlLocalesScroll.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// Same fitting as the local list, with a minimum of 120 and a 16-pixel label margin: a client
    /// width of 434 gives a panel of 426 and labels of 410.
    /// </summary>
    private void AdjustGartatroDestinoScroll()
    {
        var width = Math.Max(120, pnlGartatroDestinoScroll.ClientSize.Width - 8);
        foreach (Control ctrl in flpGartatroDestino.Controls)
        {
            if (ctrl is Label lbl)
            {
                lbl.MaximumSize = new Size(width - 16, 0);
            }
        }

        flpGartatroDestino.MaximumSize = new Size(width, 0);
        flpGartatroDestino.Width = width;
        flpGartatroDestino.PerformLayout();
        pnlGartatroDestinoScroll.AutoScrollPosition = Point.Empty;
    }

    private void ClearResults() => rtbResults.Clear();

    /// <summary>
    /// Writes "label: OK — message" with the status word in bold, coloured green on success and red
    /// on error, ending with a newline.
    /// </summary>
    private void AppendCheckLine(string label, bool success, string message)
    {
        AppendText(label + ": ", LabelColor);
        AppendText(success ? "OK" : "ERROR", success ? OkColor : ErrorColor, FontStyle.Bold);
        AppendText($" — {message}", success ? OkColor : ErrorColor);
        AppendText(Environment.NewLine, LabelColor);
    }

    /// <summary>
    /// A blank line first separates the summary from the check lines above it.
    /// </summary>
    private void AppendSummaryLine(string label, bool success)
    {
        AppendText(Environment.NewLine, LabelColor);
        AppendText(label + ": ", LabelColor, FontStyle.Bold);
        AppendText(success ? "OK" : "CON ERRORES", success ? OkColor : ErrorColor, FontStyle.Bold);
        AppendText(Environment.NewLine, LabelColor);
    }

    /// <summary>
    /// Writes one grey line, so multi-line details keep their own line breaks.
    /// </summary>
    private void AppendDetailLine(string details) =>
        AppendText(details + Environment.NewLine, DetailColor);

    /// <summary>
    /// Moves a zero-length selection to the end so colour and font apply only to the inserted text.
    /// The default font and LabelColor are restored afterwards so later typing or fragments do not
    /// inherit this style.
    /// </summary>
    private void AppendText(string text, Color color, FontStyle style = FontStyle.Regular)
    {
        rtbResults.SelectionStart = rtbResults.TextLength;
        rtbResults.SelectionLength = 0;
        rtbResults.SelectionColor = color;
        // One Font per style, derived from the box's font, is built once and serves every later
        // fragment of that style.
        if (!_resultFonts.TryGetValue(style, out var font))
        {
            _resultFonts[style] = font = new Font(rtbResults.Font, style);
        }

        rtbResults.SelectionFont = font;
        rtbResults.AppendText(text);
        rtbResults.SelectionFont = rtbResults.Font;
        rtbResults.SelectionColor = LabelColor;
    }

    /// <summary>
    /// Moves the caret to the start and scrolls there, so the first check lines are visible after a
    /// long log.
    /// </summary>
    private void ScrollResultsToTop()
    {
        rtbResults.SelectionStart = 0;
        rtbResults.SelectionLength = 0;
        rtbResults.ScrollToCaret();
    }
}

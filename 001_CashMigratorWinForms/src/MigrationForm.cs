/*
 * Runs the migration screen. It shows a column of numbered step cards, each with a preview and an
 * execute button, plus a results grid, a log box and an editable grid of format definitions. Every
 * button goes through RunSafelyAsync, which checks that the main form and services are set and
 * that the connection was tested, copies the formats grid into the profile, disables the UI and
 * awaits the step. Preview methods fetch a report and bind it. Execute methods confirm real writes
 * and hand the service call to CompleteExecuteAsync, which times it, binds the grid and writes a
 * summary. MigrateAllAsync runs steps 1 to 21 with confirmations suppressed through
 * _batchMigration, collects one BatchStepResult per step, and ShowBatchSummary writes an HTML
 * report and opens it.
 */
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Migration;
using CashMigrator.Domain;
using System.ComponentModel;
using System.Text;

namespace CashMigrator.WinForms;

/// <summary>
/// User control that needs BindMainForm and InitializeRuntime before its buttons do anything. Until
/// then RunSafelyAsync finds null fields and returns without acting.
/// </summary>
public class MigrationForm : UserControl
{
    /// <summary>
    /// Migration services, one per step plus the checklist. They stay null until InitializeRuntime
    /// assigns them. The step methods dereference them with ! because RunSafelyAsync returns early
    /// while the main form or any service it checks is still null.
    /// </summary>
    private CatalogHierarchyMigrationService? _catalogService;
    private TipoPlatoMigrationService? _tipoPlatoService;
    private TipoEmpleadoMigrationService? _tipoEmpleadoService;
    private TipoIvaTipoClienteMigrationService? _tipoIvaTipoClienteService;
    private EmpleadoMigrationService? _empleadoService;
    private GrupoTarifasMigrationService? _grupoTarifasService;
    private ArticuloMigrationService? _articuloService;
    private CodigoEanMigrationService? _codigoEanService;
    private GrupoArticuloMigrationService? _grupoArticuloService;
    private MacrogrupoGeneralMigrationService? _macrogrupoGeneralService;
    private GrupoArticuloDesgloseMigrationService? _grupoArticuloDesgloseService;
    private GrupoModificadorMigrationService? _grupoModificadorService;
    private GrupoModificadorDesgloseMigrationService? _grupoModificadorDesgloseService;
    private ModificadorGrupoDesgloseMigrationService? _modificadorGrupoDesgloseService;
    private SalaMigrationService? _salaService;
    private MesaMigrationService? _mesaService;
    private ClienteMigrationService? _clienteService;
    private ArticuloFormatoMigrationService? _articuloFormatoService;
    private ConceptoEntradaSalidaMigrationService? _conceptoEntradaSalidaService;
    private ConfigCabeceraPieTicketMigrationService? _configCabeceraPieTicketService;
    private ImpresoraFisicaMigrationService? _impresoraFisicaService;
    private PostMigrationChecklistService? _postMigrationChecklistService;
    /// <summary>
    /// Supplies the current profile, connection settings, the catalog of names, and the status and
    /// progress display. It is set once through BindMainForm, and several methods return early
    /// while it is null.
    /// </summary>
    private MainForm? _mainForm;
    /// <summary>
    /// Report of the most recent preview or executed step. MigrateAllAsync reads it right after
    /// each step to build that step's BatchStepResult, and WriteSummary reads it for the
    /// single-step summary.
    /// </summary>
    private CatalogMigrationReport? _lastReport;
    /// <summary>
    /// Together with _activeStepNumber, _lastStepStartedAt and _lastStepElapsed, this describes the
    /// step running inside CompleteExecuteAsync. PublishLiveStepProgress and WriteSummary read them
    /// for labels and durations.
    /// </summary>
    private string _activeStepTitle = "";
    /// <summary>
    /// Kept apart from _lastReport because the checklist produces a different report type, made of
    /// sections of tasks rather than migrated items. Checklist runs therefore never change what a
    /// batch summary reads.
    /// </summary>
    private PostMigrationManualReport? _lastChecklistReport;
    private DateTime _lastStepStartedAt;
    /// <summary>
    /// Zero until a step finishes. CompleteExecuteAsync writes it in a finally block, so it holds
    /// the duration even when the service throws; MigrateAllAsync relies on that in its catch.
    /// </summary>
    private TimeSpan _lastStepElapsed;
    private int _activeStepNumber;
    /// <summary>
    /// Card panels created by AddStep and AddChecklistStep. They are kept so ResizeStepCards can
    /// set their width whenever pnlSteps resizes.
    /// </summary>
    private readonly List<Control> _stepCards = [];
    /// <summary>
    /// Rows behind the formats grid. RenumberFormatRows keeps Codigo equal to position + 1. When
    /// the grid has no new-row line, the last entry is an empty placeholder row.
    /// </summary>
    private readonly BindingList<FormatoGridRow> _formatoRows = [];
    /// <summary>
    /// Set while code itself changes the formats rows (reload, renumber, persist). The grid events
    /// raised by those changes then return at once in OnFormatosGridChanged instead of re-entering
    /// it.
    /// </summary>
    private bool _suppressFormatosEvents;
    /// <summary>
    /// False until ReloadFormatosFromProfile has filled the grid once. PersistFormatosInProfile
    /// does nothing before then, so a grid that was never loaded cannot overwrite the profile's
    /// definitions.
    /// </summary>
    private bool _formatosGridHydrated;
    private DataGridView? _dgvFormatos;
    private Label? _lblFormatos;
    /// <summary>
    /// These buttons have no initializer. AddStep and AddChecklistStep create them and BuildStepsUi
    /// assigns them through the returned tuples; btnMigrateAll comes from InitializeComponent.
    /// </summary>
    private Button btnPreviewFormatos;
    private Button btnExecuteFormatos;
    private Button btnPreviewConceptosEntradaSalida;
    private Button btnExecuteConceptosEntradaSalida;
    private Button btnPreviewCabeceraPieTicket;
    private Button btnExecuteCabeceraPieTicket;
    private Button btnPreviewImpresorasFisicas;
    private Button btnExecuteImpresorasFisicas;
    private Button btnGenerateChecklist;
    private Button btnPreviewChecklist;
    private Button btnMigrateAll;
    /// <summary>
    /// True only while MigrateAllAsync runs. It skips each step's confirmation dialog, stops
    /// PublishLiveStepProgress from writing to txtLog, and makes WriteSummary set only a status
    /// line without writing a per-step HTML file.
    /// </summary>
    private bool _batchMigration;
    /// <summary>
    /// Scroll offset of the step list, captured when SetBusy starts a run and reapplied on every
    /// SetBusy call. This keeps the list from jumping when buttons are toggled and focus moves.
    /// </summary>
    private Point _stepsScrollPosition;
    private IContainer? components = null;
    private Panel pnlHeader;
    private Label lblTitle;
    private Label lblMode;
    private Label lblHint;
    private FlowLayoutPanel pnlSteps;
    private Panel pnlMain;
    private Label lblGridTitle;
    private DataGridView dgvItems;
    private Panel pnlLog;
    private Label lblLog;
    private TextBox txtLog;
    private Button btnPreviewTipoIvaTipoCliente;
    private Button btnExecuteTipoIvaTipoCliente;
    private Button btnPreview;
    private Button btnExecute;
    private Button btnPreviewTipoPlato;
    private Button btnExecuteTipoPlato;
    private Button btnPreviewTipoEmpleado;
    private Button btnExecuteTipoEmpleado;
    private Button btnPreviewEmpleados;
    private Button btnExecuteEmpleados;
    private Button btnPreviewGrupoTarifas;
    private Button btnExecuteGrupoTarifas;
    private Button btnPreviewArticulos;
    private Button btnExecuteArticulos;
    private Button btnPreviewCodigosBarras;
    private Button btnExecuteCodigosBarras;
    private Button btnPreviewGruposArticulo;
    private Button btnExecuteGruposArticulo;
    private Button btnPreviewMacrogrupoGeneral;
    private Button btnExecuteMacrogrupoGeneral;
    private Button btnPreviewGruposArticuloDetalle;
    private Button btnExecuteGruposArticuloDetalle;
    private Button btnPreviewGruposModificador;
    private Button btnExecuteGruposModificador;
    private Button btnPreviewGruposModificadorDetalle;
    private Button btnExecuteGruposModificadorDetalle;
    private Button btnPreviewModificadorGrupoDesglose;
    private Button btnExecuteModificadorGrupoDesglose;
    private Button btnPreviewSalas;
    private Button btnExecuteSalas;
    private Button btnPreviewMesas;
    private Button btnExecuteMesas;
    private Button btnPreviewClientes;
    private Button btnExecuteClientes;

    /// <summary>
    /// Order matters here. InitializeComponent creates pnlSteps, pnlMain and the header labels.
    /// BuildStepsUi then creates the step buttons, which must exist before the styling calls below
    /// touch them. The formats panel is built only after UiTheme.Apply, so its grid gets its own
    /// StyleGrid call inside BuildFormatosUi.
    /// </summary>
    public MigrationForm()
    {
        InitializeComponent();
        BuildStepsUi();
        // Cards get a fixed width when created, so they are re-widened here each time the step
        // list resizes.
        pnlSteps.Resize += (_, _) => ResizeStepCards();
        UiTheme.Apply(this);

        UiTheme.StyleSecondary(btnPreview);
        UiTheme.StylePrimary(btnExecute);
        UiTheme.StyleSecondary(btnPreviewTipoPlato);
        UiTheme.StylePrimary(btnExecuteTipoPlato);
        UiTheme.StyleSecondary(btnPreviewTipoIvaTipoCliente);
        UiTheme.StylePrimary(btnExecuteTipoIvaTipoCliente);
        UiTheme.StyleSecondary(btnPreviewTipoEmpleado);
        UiTheme.StylePrimary(btnExecuteTipoEmpleado);
        UiTheme.StyleSecondary(btnPreviewEmpleados);
        UiTheme.StylePrimary(btnExecuteEmpleados);
        UiTheme.StyleSecondary(btnPreviewGrupoTarifas);
        UiTheme.StylePrimary(btnExecuteGrupoTarifas);
        UiTheme.StyleSecondary(btnPreviewArticulos);
        UiTheme.StylePrimary(btnExecuteArticulos);
        UiTheme.StyleSecondary(btnPreviewCodigosBarras);
        UiTheme.StylePrimary(btnExecuteCodigosBarras);
        UiTheme.StyleSecondary(btnPreviewGruposArticulo);
        UiTheme.StylePrimary(btnExecuteGruposArticulo);
        UiTheme.StyleSecondary(btnPreviewMacrogrupoGeneral);
        UiTheme.StylePrimary(btnExecuteMacrogrupoGeneral);
        UiTheme.StyleSecondary(btnPreviewGruposArticuloDetalle);
        UiTheme.StylePrimary(btnExecuteGruposArticuloDetalle);
        UiTheme.StyleSecondary(btnPreviewGruposModificador);
        UiTheme.StylePrimary(btnExecuteGruposModificador);
        UiTheme.StyleSecondary(btnPreviewGruposModificadorDetalle);
        UiTheme.StylePrimary(btnExecuteGruposModificadorDetalle);
        UiTheme.StyleSecondary(btnPreviewModificadorGrupoDesglose);
        UiTheme.StylePrimary(btnExecuteModificadorGrupoDesglose);
        UiTheme.StyleSecondary(btnPreviewSalas);
        UiTheme.StylePrimary(btnExecuteSalas);
        UiTheme.StyleSecondary(btnPreviewMesas);
        UiTheme.StylePrimary(btnExecuteMesas);
        UiTheme.StyleSecondary(btnPreviewClientes);
        UiTheme.StylePrimary(btnExecuteClientes);
        UiTheme.StyleSecondary(btnPreviewFormatos);
        UiTheme.StylePrimary(btnExecuteFormatos);
        UiTheme.StyleSecondary(btnPreviewConceptosEntradaSalida);
        UiTheme.StylePrimary(btnExecuteConceptosEntradaSalida);
        UiTheme.StyleSecondary(btnPreviewCabeceraPieTicket);
        UiTheme.StylePrimary(btnExecuteCabeceraPieTicket);
        UiTheme.StyleSecondary(btnPreviewImpresorasFisicas);
        UiTheme.StylePrimary(btnExecuteImpresorasFisicas);
        UiTheme.StylePrimary(btnMigrateAll);
        UiTheme.StyleSecondary(btnPreviewChecklist);
        UiTheme.StylePrimary(btnGenerateChecklist);
        UiTheme.StyleGrid(dgvItems);
        BuildFormatosUi();
        StyleHeader();
    }

    /// <summary>
    /// Applies theme colours and the title font to the header, the grid caption and the log
    /// caption. It runs last in the constructor, after UiTheme.Apply(this) and the button styling.
    /// </summary>
    private void StyleHeader()
    {
        pnlHeader.BackColor = UiTheme.Card;
        lblTitle.ForeColor = UiTheme.Navy;
        lblTitle.Font = UiTheme.TitleFont;
        lblHint.ForeColor = UiTheme.Muted;
        lblGridTitle.ForeColor = UiTheme.Navy;
        lblLog.ForeColor = UiTheme.Navy;
    }

    /// <summary>
    /// Builds the editable formats grid above the results grid. It has a read-only Código column
    /// numbered from row position and two editable text columns bound to _formatoRows. Any add,
    /// edit or removal goes through OnFormatosGridChanged, which renumbers, writes the rows into
    /// the profile and saves the session.
    /// </summary>
    private void BuildFormatosUi()
    {
        // A 170 px panel docked at the top. Inside it the label takes 34 px and the grid fills the
        // rest.
        var formatosPanel = new Panel { Dock = DockStyle.Top, Height = 170, Padding = new Padding(4, 0, 0, 6) };
        _lblFormatos = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = UiTheme.Navy,
            Text = "Definir los formatos para migrar los Combos a Formatos"
        };
        _dgvFormatos = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            // Mono's grid loses a row typed into its new-row line, or ends the program, when it
            // commits it. There the list keeps an empty last row instead (EnsureEmptyLastFormatoRow).
            AllowUserToAddRows = Type.GetType("Mono.Runtime") is null,
            AllowUserToDeleteRows = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        UiTheme.StyleGrid(_dgvFormatos);
        _dgvFormatos.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FormatoGridRow.Codigo),
            HeaderText = "Código",
            ReadOnly = true,
            MinimumWidth = 70
        });
        _dgvFormatos.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FormatoGridRow.Nombre),
            HeaderText = "Nombre formato",
            MinimumWidth = 110
        });
        _dgvFormatos.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FormatoGridRow.PrefijoDescripcion),
            HeaderText = "Texto inicial (prefijo exacto)",
            MinimumWidth = 220
        });
        // Columns size to their header text instead of filling the width.
        // ResizeFormatosGridColumns later reapplies this and raises any narrow column to its
        // MinimumWidth.
        _dgvFormatos.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _dgvFormatos.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        foreach (DataGridViewColumn col in _dgvFormatos.Columns)
        {
            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
        }
        // Binding to the BindingList makes rows the user adds or deletes in the grid appear
        // directly in _formatoRows, which is what PersistFormatosInProfile reads.
        _dgvFormatos.DataSource = _formatoRows;
        // One edit can raise several of these events. The _suppressFormatosEvents guard in
        // OnFormatosGridChanged stops the changes that method makes itself from triggering it
        // again.
        _dgvFormatos.CellValueChanged += (_, _) => OnFormatosGridChanged();
        _dgvFormatos.RowsAdded += (_, _) => OnFormatosGridChanged();
        _dgvFormatos.RowsRemoved += (_, _) => OnFormatosGridChanged();
        _dgvFormatos.UserDeletedRow += (_, _) => OnFormatosGridChanged();
        // The empty last row that stands in for the new-row line (Mono) shows no Código.
        _dgvFormatos.CellFormatting += (_, e) =>
        {
            // Column 0 is Código. RenumberFormatRows numbers the placeholder row too: with three
            // real formats the placeholder gets 4. Its value is blanked here, but only while the
            // grid has no new-row line.
            if (e.ColumnIndex == 0 && !_dgvFormatos.AllowUserToAddRows && e.RowIndex == _formatoRows.Count - 1)
            {
                e.Value = string.Empty;
                e.FormattingApplied = true;
            }
        };

        // The grid is added before the label. The label, last in the collection, docks first and
        // sits on top, and the grid fills what is left.
        formatosPanel.Controls.Add(_dgvFormatos);
        formatosPanel.Controls.Add(_lblFormatos);
        pnlMain.Controls.Add(formatosPanel);
        // SendToBack moves the panel to the end of pnlMain's controls, so it docks before
        // lblGridTitle, dgvItems and pnlLog and ends up at the very top of the main area.
        formatosPanel.SendToBack();
        // Forces layout now, so the columns are measured against the docked size before
        // ResizeFormatosGridColumns runs.
        pnlMain.PerformLayout();
        ResizeFormatosGridColumns();
    }

    /// <summary>
    /// Creates one card per step in display order and stores the returned buttons in the fields
    /// that SetBusy and the constructor's styling use. The number passed to each card sets its
    /// badge, its background through StepGroupBackColor and its TabIndex values. Cards 1 to 21
    /// follow the batch order of MigrateAllAsync; card 22, the checklist, is not part of the batch.
    /// </summary>
    private void BuildStepsUi()
    {
        // Layout is suspended while the 22 cards are added and resumed once at the end. Clear lets
        // the method rebuild the list from scratch.
        pnlSteps.SuspendLayout();
        pnlSteps.Controls.Clear();
        _stepCards.Clear();

        (btnPreviewTipoIvaTipoCliente, btnExecuteTipoIvaTipoCliente) = AddStep(
            1,
            "Tipos IVA y cliente",
            "IVA 4%/10%/21% + TipoCliente + CfConfig.NombreCliente → Centro de negocio 1",
            "Primero (maestros fijos)",
            btnPreviewTipoIvaTipoCliente_Click,
            btnExecuteTipoIvaTipoCliente_Click);
        (btnPreviewTipoEmpleado, btnExecuteTipoEmpleado) = AddStep(
            2,
            "Tipos de empleado",
            "Empleado_Permi → TipoEmpleado",
            "Tras IVA / tipos de cliente",
            btnPreviewTipoEmpleado_Click,
            btnExecuteTipoEmpleado_Click);
        (btnPreviewEmpleados, btnExecuteEmpleados) = AddStep(
            3,
            "Empleados",
            "Empleado → Empleado (Empresa / Restaurante de Conexión)",
            "Tras tipos de empleado",
            btnPreviewEmpleados_Click,
            btnExecuteEmpleados_Click);
        (btnPreview, btnExecute) = AddStep(
            4,
            "Catálogo",
            "FamMayor / Familia → Sección, Familias y Subfamilias",
            "Antes de artículos",
            btnPreview_Click,
            btnExecute_Click);
        (btnPreviewTipoPlato, btnExecuteTipoPlato) = AddStep(
            5,
            "Tipos de plato",
            "Impresora → TipoPlato (impresora 0 no se migra)",
            "Tras el catálogo",
            btnPreviewTipoPlato_Click,
            btnExecuteTipoPlato_Click);
        (btnPreviewGrupoTarifas, btnExecuteGrupoTarifas) = AddStep(
            6,
            "Grupos de tarifas",
            "Valores (Tipo=Tarifa) → GrupoTarifas",
            "Antes de artículos",
            btnPreviewGrupoTarifas_Click,
            btnExecuteGrupoTarifas_Click);
        (btnPreviewArticulos, btnExecuteArticulos) = AddStep(
            7,
            "Artículos",
            "Articulo + Tarifa_Cu → Articulo; Menu=3 → tipo_combinado M; sin uso → situacion B (Menu=2 activo se mantiene)",
            "Antes de códigos de barras",
            btnPreviewArticulos_Click,
            btnExecuteArticulos_Click);
        (btnPreviewCodigosBarras, btnExecuteCodigosBarras) = AddStep(
            8,
            "Códigos de barras",
            "Articulo_CBarras → Articulo/CodigoEAN",
            "Tras artículos",
            btnPreviewCodigosBarras_Click,
            btnExecuteCodigosBarras_Click);
        (btnPreviewGruposArticulo, btnExecuteGruposArticulo) = AddStep(
            9,
            "Grupos de artículos",
            "Grup_Ca → FrontOffice/Grupo",
            "Usa Empresa/Restaurante de Conexión",
            btnPreviewGruposArticulo_Click,
            btnExecuteGruposArticulo_Click);
        (btnPreviewMacrogrupoGeneral, btnExecuteMacrogrupoGeneral) = AddStep(
            10,
            "Macrogrupo General",
            "Macrogrupo 1 «General» + Grup_Ca → Macrogrupo/Grupo",
            "Tras grupos de artículos",
            btnPreviewMacrogrupoGeneral_Click,
            btnExecuteMacrogrupoGeneral_Click);
        (btnPreviewGruposArticuloDetalle, btnExecuteGruposArticuloDetalle) = AddStep(
            11,
            "Artículos en grupo",
            "Grup_Cu → FrontOffice/Desglose",
            "Tras grupos y artículos",
            btnPreviewGruposArticuloDetalle_Click,
            btnExecuteGruposArticuloDetalle_Click);
        (btnPreviewGruposModificador, btnExecuteGruposModificador) = AddStep(
            12,
            "Grupos de modificadores + combinados",
            "Extra_Ca → Modificador/Grupo + Articulo/GrupoCombinado",
            "Tras artículos",
            btnPreviewGruposModificador_Click,
            btnExecuteGruposModificador_Click);
        (btnPreviewGruposModificadorDetalle, btnExecuteGruposModificadorDetalle) = AddStep(
            13,
            "Artículos modificadores + combinados",
            "Extra_Cu → Modificador; ArticuloID≠0 → GrupoCombinado/Articulo",
            "Tras artículos y grupos modificadores/combinados",
            btnPreviewGruposModificadorDetalle_Click,
            btnExecuteGruposModificadorDetalle_Click);
        (btnPreviewModificadorGrupoDesglose, btnExecuteModificadorGrupoDesglose) = AddStep(
            14,
            "Modificadores en grupo",
            "Extra_Cu → Grupo/Desglose; Extras de artículos → Subfamilia/Modificador",
            "Tras grupos y artículos modificadores",
            btnPreviewModificadorGrupoDesglose_Click,
            btnExecuteModificadorGrupoDesglose_Click);
        (btnPreviewFormatos, btnExecuteFormatos) = AddStep(
            15,
            "Formatos + combinados + menús",
            "Articulo_Combo → Formato/combinados; Menu=2 activo en Grup_Cu → grupos menú (desde código 100+)",
            "Tras artículos, tarifas y grupos Extra (paso 12)",
            btnPreviewFormatos_Click,
            btnExecuteFormatos_Click);
        (btnPreviewSalas, btnExecuteSalas) = AddStep(
            16,
            "Planos de mesas",
            "CfPlano_Ca → Sala; mesas+CfImpreFacturas → PuntoVenta (Sala*100+CI); pedir_pax = Mesas.PedirPersonas",
            "Antes de mesas",
            btnPreviewSalas_Click,
            btnExecuteSalas_Click);
        (btnPreviewMesas, btnExecuteMesas) = AddStep(
            17,
            "Mesas",
            "CfPlano_Cu + Mesas → Mesa/PosicionMesa; idPV=Sala*100+CodigoImpresion (Terminal=1)",
            "Tras planos / salas",
            btnPreviewMesas_Click,
            btnExecuteMesas_Click);
        (btnPreviewClientes, btnExecuteClientes) = AddStep(
            18,
            "Clientes",
            "ClienteTicket + ClienteEnCuenta + Delivery_Cliente → ElementoGestion/Cliente",
            "En cuenta +10000 / Delivery +20000 (o max ticket +1000 si hay solape)",
            btnPreviewClientes_Click,
            btnExecuteClientes_Click);
        (btnPreviewConceptosEntradaSalida, btnExecuteConceptosEntradaSalida) = AddStep(
            19,
            "Conceptos entrada/salida",
            "MvtDesc → ElementoGestion/ConceptoEntradaSalida",
            "Antes de migrar movimientos MvtCaja",
            btnPreviewConceptosEntradaSalida_Click,
            btnExecuteConceptosEntradaSalida_Click);
        (btnPreviewCabeceraPieTicket, btnExecuteCabeceraPieTicket) = AddStep(
            20,
            "Cabecera y pie de ticket",
            "CfCabPieFactura (Codigo=1) → FrontOffice/ConfiguracionCabeceraPieTicket",
            "Empresa/Restaurante de Conexión; 6+5 líneas (vacías incluidas); idioma 0",
            btnPreviewCabeceraPieTicket_Click,
            btnExecuteCabeceraPieTicket_Click);
        (btnPreviewImpresorasFisicas, btnExecuteImpresorasFisicas) = AddStep(
            21,
            "Impresoras físicas + TipoPlato",
            "CfImpreFisicas → Gestion/Impresora; CfImprePedidos → TipoPlato/Impresora",
            "Fisica≠0 y CantCopias≠0; FisicaCopia+CantCopiasCopia≠0 → 2ª relación",
            btnPreviewImpresorasFisicas_Click,
            btnExecuteImpresorasFisicas_Click);
        (btnPreviewChecklist, btnGenerateChecklist) = AddChecklistStep(
            22,
            "Checklist post-migración",
            "TPV, CM, KDS (toda la instalación), Atención, impresoras… → informe JSON/MD",
            "Al cerrar la migración automática; histórico en reports/ y journal",
            btnPreviewChecklist_Click,
            btnGenerateChecklist_Click);

        pnlSteps.ResumeLayout(true);
    }

    /// <summary>
    /// Same layout as AddStep, except the number badge is red and the second button reads «Generar
    /// doc.». It returns the preview and generate buttons for BuildStepsUi to store.
    /// </summary>
    private (Button Preview, Button Migrate) AddChecklistStep(
        int number,
        string title,
        string mapping,
        string dependency,
        EventHandler onPreview,
        EventHandler onGenerate)
    {
        // Width is the current panel client width minus 24 px, never below 280. With a 340 px
        // client width the card is 316 px wide. Height is fixed at 118 px.
        var card = new Panel
        {
            BackColor = StepGroupBackColor(number),
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(10, 8, 10, 8),
            Size = new Size(Math.Max(280, pnlSteps.ClientSize.Width - 24), 118)
        };

        var numberLabel = new Label
        {
            AutoSize = false,
            BackColor = UiTheme.Red,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Location = new Point(10, 10),
            Size = new Size(28, 28),
            Text = number.ToString(),
            TextAlign = ContentAlignment.MiddleCenter
        };
        var titleLabel = new Label
        {
            AutoSize = false,
            Font = UiTheme.SectionFont,
            ForeColor = UiTheme.Navy,
            Location = new Point(46, 8),
            Size = new Size(250, 18),
            Text = title
        };
        var mappingLabel = new Label
        {
            AutoSize = false,
            ForeColor = UiTheme.Text,
            Location = new Point(46, 28),
            Size = new Size(250, 32),
            Text = mapping
        };
        var depLabel = new Label
        {
            AutoSize = false,
            ForeColor = UiTheme.Muted,
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            Location = new Point(46, 58),
            Size = new Size(250, 16),
            Text = dependency
        };
        // TabIndex is number*2 and number*2+1. For step 22 that gives 44 for preview and 45 for
        // generate, so preview comes first in tab order within the card.
        var btnPreview = new Button
        {
            Location = new Point(46, 78),
            Size = new Size(110, 28),
            Text = "Vista previa",
            TabIndex = number * 2
        };
        btnPreview.Click += onPreview;
        var btnMigrate = new Button
        {
            Location = new Point(164, 78),
            Size = new Size(120, 28),
            Text = "Generar doc.",
            TabIndex = number * 2 + 1
        };
        btnMigrate.Click += onGenerate;

        card.Controls.Add(numberLabel);
        card.Controls.Add(titleLabel);
        card.Controls.Add(mappingLabel);
        card.Controls.Add(depLabel);
        card.Controls.Add(btnPreview);
        card.Controls.Add(btnMigrate);
        // Transparent label backgrounds let the card's group colour show through behind the text.
        titleLabel.BackColor = Color.Transparent;
        mappingLabel.BackColor = Color.Transparent;
        depLabel.BackColor = Color.Transparent;

        // Registered in _stepCards so ResizeStepCards can widen it later.
        _stepCards.Add(card);
        pnlSteps.Controls.Add(card);
        return (btnPreview, btnMigrate);
    }

    /// <summary>
    /// Builds a step card with a navy number badge, a title, the source-to-target mapping text, an
    /// italic dependency hint, and «Vista previa» and «Migrar» buttons wired to the given handlers.
    /// The card is appended to pnlSteps, so call order sets display order.
    /// </summary>
    private (Button Preview, Button Migrate) AddStep(
        int number,
        string title,
        string mapping,
        string dependency,
        EventHandler onPreview,
        EventHandler onMigrate)
    {
        var card = new Panel
        {
            BackColor = StepGroupBackColor(number),
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(10, 8, 10, 8),
            Size = new Size(Math.Max(280, pnlSteps.ClientSize.Width - 24), 118)
        };

        var numberLabel = new Label
        {
            AutoSize = false,
            BackColor = UiTheme.Navy,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Location = new Point(10, 10),
            Size = new Size(28, 28),
            Text = number.ToString(),
            TextAlign = ContentAlignment.MiddleCenter
        };
        var titleLabel = new Label
        {
            AutoSize = false,
            Font = UiTheme.SectionFont,
            ForeColor = UiTheme.Navy,
            Location = new Point(46, 8),
            Size = new Size(250, 18),
            Text = title
        };
        var mappingLabel = new Label
        {
            AutoSize = false,
            ForeColor = UiTheme.Text,
            Location = new Point(46, 28),
            Size = new Size(250, 32),
            Text = mapping
        };
        var depLabel = new Label
        {
            AutoSize = false,
            ForeColor = UiTheme.Muted,
            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
            Location = new Point(46, 58),
            Size = new Size(250, 16),
            Text = dependency
        };
        // For step 4, the catalog, the preview button gets TabIndex 8 and the migrate button gets
        // 9.
        var btnPreview = new Button
        {
            Location = new Point(46, 78),
            Size = new Size(110, 28),
            Text = "Vista previa",
            TabIndex = number * 2
        };
        btnPreview.Click += onPreview;
        var btnMigrate = new Button
        {
            Location = new Point(164, 78),
            Size = new Size(120, 28),
            Text = "Migrar",
            TabIndex = number * 2 + 1
        };
        btnMigrate.Click += onMigrate;

        card.Controls.Add(numberLabel);
        card.Controls.Add(titleLabel);
        card.Controls.Add(mappingLabel);
        card.Controls.Add(depLabel);
        card.Controls.Add(btnPreview);
        card.Controls.Add(btnMigrate);
        titleLabel.BackColor = Color.Transparent;
        mappingLabel.BackColor = Color.Transparent;
        depLabel.BackColor = Color.Transparent;

        _stepCards.Add(card);
        pnlSteps.Controls.Add(card);
        return (btnPreview, btnMigrate);
    }

    /// <summary>
    /// Alternates card backgrounds by groups of steps. The switch arms are tested top to bottom, so
    /// 3 falls into «&lt;= 4» and gets CardAlt, 9 falls into «&lt;= 11» and gets CardAlt, 13 falls
    /// into «&lt;= 15» and gets Card, and 22 gets CardManual. Any other value, such as one above
    /// 22, gets Card.
    /// </summary>
    private static Color StepGroupBackColor(int number) =>
        number switch
        {
            <= 2 => UiTheme.Card,
            <= 4 => UiTheme.CardAlt,
            <= 8 => UiTheme.Card,
            <= 11 => UiTheme.CardAlt,
            <= 15 => UiTheme.Card,
            16 or 17 => UiTheme.CardAlt,
            18 => UiTheme.Card,
            19 => UiTheme.CardAlt,
            20 => UiTheme.Card,
            21 => UiTheme.CardAlt,
            22 => UiTheme.CardManual,
            _ => UiTheme.Card
        };

    /// <summary>
    /// Applies the same width rule as card creation to each stored card. A 500 px client width
    /// gives 476 px cards, and anything under 304 px leaves them at 280 px.
    /// </summary>
    private void ResizeStepCards()
    {
        var width = Math.Max(280, pnlSteps.ClientSize.Width - 24);
        foreach (var card in _stepCards)
        {
            card.Width = width;
        }
    }

    /// <summary>
    /// Stores the services the step methods call. Until this and BindMainForm have both run, a
    /// button press ends in RunSafelyAsync's early return.
    /// </summary>
    public void InitializeRuntime(
        CatalogHierarchyMigrationService catalogService,
        TipoPlatoMigrationService tipoPlatoService,
        TipoEmpleadoMigrationService tipoEmpleadoService,
        TipoIvaTipoClienteMigrationService tipoIvaTipoClienteService,
        EmpleadoMigrationService empleadoService,
        GrupoTarifasMigrationService grupoTarifasService,
        ArticuloMigrationService articuloService,
        CodigoEanMigrationService codigoEanService,
        GrupoArticuloMigrationService grupoArticuloService,
        MacrogrupoGeneralMigrationService macrogrupoGeneralService,
        GrupoArticuloDesgloseMigrationService grupoArticuloDesgloseService,
        GrupoModificadorMigrationService grupoModificadorService,
        GrupoModificadorDesgloseMigrationService grupoModificadorDesgloseService,
        ModificadorGrupoDesgloseMigrationService modificadorGrupoDesgloseService,
        SalaMigrationService salaService,
        MesaMigrationService mesaService,
        ClienteMigrationService clienteService,
        ArticuloFormatoMigrationService articuloFormatoService,
        ConceptoEntradaSalidaMigrationService conceptoEntradaSalidaService,
        ConfigCabeceraPieTicketMigrationService configCabeceraPieTicketService,
        ImpresoraFisicaMigrationService impresoraFisicaService,
        PostMigrationChecklistService postMigrationChecklistService)
    {
        _catalogService = catalogService;
        _tipoPlatoService = tipoPlatoService;
        _tipoEmpleadoService = tipoEmpleadoService;
        _tipoIvaTipoClienteService = tipoIvaTipoClienteService;
        _empleadoService = empleadoService;
        _grupoTarifasService = grupoTarifasService;
        _articuloService = articuloService;
        _codigoEanService = codigoEanService;
        _grupoArticuloService = grupoArticuloService;
        _macrogrupoGeneralService = macrogrupoGeneralService;
        _grupoArticuloDesgloseService = grupoArticuloDesgloseService;
        _grupoModificadorService = grupoModificadorService;
        _grupoModificadorDesgloseService = grupoModificadorDesgloseService;
        _modificadorGrupoDesgloseService = modificadorGrupoDesgloseService;
        _salaService = salaService;
        _mesaService = mesaService;
        _clienteService = clienteService;
        _articuloFormatoService = articuloFormatoService;
        _conceptoEntradaSalidaService = conceptoEntradaSalidaService;
        _configCabeceraPieTicketService = configCabeceraPieTicketService;
        _impresoraFisicaService = impresoraFisicaService;
        _postMigrationChecklistService = postMigrationChecklistService;
    }

    /// <summary>
    /// Gives access to the profile, connection, catalog and status bar. ReloadFormatosFromProfile,
    /// RefreshModeLabel and formats persistence all return early while this is missing.
    /// </summary>
    public void BindMainForm(MainForm mainForm)
    {
        _mainForm = mainForm;
    }

    /// <summary>
    /// Replaces the grid rows with the profile's format definitions. When the profile has none, the
    /// defaults from FormatoDefinicionDefaults are shown and also copied into the profile, so a
    /// later migration uses them even if the grid is never edited. Does nothing without a main
    /// form.
    /// </summary>
    public void ReloadFormatosFromProfile()
    {
        if (_mainForm is null)
        {
            return;
        }

        var formatos = _mainForm.CurrentProfile.FormatosDefinidos;
        if (formatos.Count == 0)
        {
            formatos = FormatoDefinicionDefaults.Create();
            _mainForm.CurrentProfile.FormatosDefinidos = formatos
                .Select(f => new FormatoDefinicionProfileRow
                {
                    Nombre = f.Nombre,
                    PrefijoDescripcion = f.PrefijoDescripcion
                })
                .ToList();
        }

        // Clearing and adding rows raises grid events. Suppression keeps those events from writing
        // a half-filled list into the profile in the middle of the reload.
        _suppressFormatosEvents = true;
        try
        {
            _formatoRows.Clear();
            foreach (var fmt in formatos)
            {
                _formatoRows.Add(new FormatoGridRow
                {
                    Nombre = fmt.Nombre,
                    PrefijoDescripcion = fmt.PrefijoDescripcion
                });
            }

            // Renumbering comes before the placeholder is added. For three formats the codes
            // become 1, 2 and 3, and the placeholder keeps Codigo 0 until the next renumber.
            RenumberFormatRows();
            EnsureEmptyLastFormatoRow();
        }
        finally
        {
            _suppressFormatosEvents = false;
        }

        // Marked as loaded only after the grid holds the profile's rows. From here on,
        // PersistFormatosInProfile is allowed to write.
        _formatosGridHydrated = true;
        ResizeFormatosGridColumns();
    }

    /// <summary>
    /// Copies the grid into the in-memory profile through PersistFormatosInProfile. It does not
    /// save the session to storage.
    /// </summary>
    public void PersistFormatosToSession() => PersistFormatosInProfile();

    /// <summary>
    /// Every preview and execute method calls this, so it also loads the formats grid on first use.
    /// It then shows simulation mode in muted text, or real writes with the environment name in
    /// red.
    /// </summary>
    public void RefreshModeLabel()
    {
        if (_mainForm is null)
        {
            return;
        }

        EnsureFormatosGridLoaded();
        var profile = _mainForm.CurrentProfile;
        if (profile.SimulationMode)
        {
            lblMode.Text = "Modo: simulación (no escribe en Gartatro)";
            lblMode.ForeColor = UiTheme.Muted;
        }
        else
        {
            lblMode.Text = $"Modo: escritura real · {profile.Environment}";
            lblMode.ForeColor = UiTheme.Red;
        }
    }

    /// <summary>
    /// Each step button handler passes a status text and the step's method to RunSafelyAsync. The
    /// handlers are async void as event handlers, and RunSafelyAsync's catch block handles
    /// exceptions thrown by the step so they are shown rather than escaping.
    /// </summary>
    private async void btnPreview_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando catálogo...", PreviewCatalogAsync);
    }

    private async void btnExecute_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando catálogo...", ExecuteCatalogAsync);
    }

    private async void btnPreviewTipoPlato_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando impresoras...", PreviewTipoPlatoAsync);
    }

    private async void btnExecuteTipoPlato_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando tipos de plato...", ExecuteTipoPlatoAsync);
    }

    private async void btnPreviewTipoIvaTipoCliente_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando tipos IVA / cliente...", PreviewTipoIvaTipoClienteAsync);
    }

    private async void btnExecuteTipoIvaTipoCliente_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando tipos IVA / cliente...", ExecuteTipoIvaTipoClienteAsync);
    }

    private async void btnPreviewTipoEmpleado_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando tipos empleado...", PreviewTipoEmpleadoAsync);
    }

    private async void btnExecuteTipoEmpleado_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando tipos empleado...", ExecuteTipoEmpleadoAsync);
    }

    private async void btnPreviewEmpleados_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando empleados...", PreviewEmpleadosAsync);
    }

    private async void btnExecuteEmpleados_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando empleados...", ExecuteEmpleadosAsync);
    }

    private async void btnPreviewGrupoTarifas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando tarifas SQL...", PreviewGrupoTarifasAsync);
    }

    private async void btnExecuteGrupoTarifas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando grupos de tarifas...", ExecuteGrupoTarifasAsync);
    }

    private async void btnPreviewArticulos_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando artículos...", PreviewArticulosAsync);
    }

    private async void btnExecuteArticulos_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando artículos...", ExecuteArticulosAsync);
    }

    private async void btnPreviewCodigosBarras_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando códigos de barras...", PreviewCodigosBarrasAsync);
    }

    private async void btnExecuteCodigosBarras_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando códigos de barras...", ExecuteCodigosBarrasAsync);
    }

    private async void btnPreviewGruposArticulo_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando grupos de artículos...", PreviewGruposArticuloAsync);
    }

    private async void btnExecuteGruposArticulo_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando grupos de artículos...", ExecuteGruposArticuloAsync);
    }

    private async void btnPreviewMacrogrupoGeneral_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando macrogrupo General...", PreviewMacrogrupoGeneralAsync);
    }

    private async void btnExecuteMacrogrupoGeneral_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando macrogrupo General...", ExecuteMacrogrupoGeneralAsync);
    }

    private async void btnPreviewGruposArticuloDetalle_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando artículos en grupo...", PreviewGruposArticuloDetalleAsync);
    }

    private async void btnExecuteGruposArticuloDetalle_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando artículos en grupo...", ExecuteGruposArticuloDetalleAsync);
    }

    private async void btnPreviewGruposModificador_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando grupos de modificadores...", PreviewGruposModificadorAsync);
    }

    private async void btnExecuteGruposModificador_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando grupos de modificadores...", ExecuteGruposModificadorAsync);
    }

    private async void btnPreviewGruposModificadorDetalle_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando artículos modificadores...", PreviewGruposModificadorDetalleAsync);
    }

    private async void btnExecuteGruposModificadorDetalle_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando artículos modificadores...", ExecuteGruposModificadorDetalleAsync);
    }

    private async void btnPreviewModificadorGrupoDesglose_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando relación grupo-modificador...", PreviewModificadorGrupoDesgloseAsync);
    }

    private async void btnExecuteModificadorGrupoDesglose_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando relación grupo-modificador...", ExecuteModificadorGrupoDesgloseAsync);
    }

    private async void btnPreviewSalas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando planos de mesas...", PreviewSalasAsync);
    }

    private async void btnExecuteSalas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando planos de mesas...", ExecuteSalasAsync);
    }

    private async void btnPreviewMesas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando mesas...", PreviewMesasAsync);
    }

    private async void btnExecuteMesas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando mesas...", ExecuteMesasAsync);
    }

    private async void btnPreviewClientes_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando clientes ticket...", PreviewClientesAsync);
    }

    private async void btnExecuteClientes_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando clientes ticket...", ExecuteClientesAsync);
    }

    private async void btnPreviewFormatos_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando formatos...", PreviewFormatosAsync);
    }

    private async void btnExecuteFormatos_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando formatos...", ExecuteFormatosAsync);
    }

    private async void btnPreviewConceptosEntradaSalida_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando conceptos entrada/salida...", PreviewConceptosEntradaSalidaAsync);
    }

    private async void btnExecuteConceptosEntradaSalida_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando conceptos entrada/salida...", ExecuteConceptosEntradaSalidaAsync);
    }

    private async void btnPreviewCabeceraPieTicket_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando cabecera/pie ticket...", PreviewCabeceraPieTicketAsync);
    }

    private async void btnExecuteCabeceraPieTicket_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando cabecera/pie ticket...", ExecuteCabeceraPieTicketAsync);
    }

    private async void btnPreviewImpresorasFisicas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Cargando impresoras físicas...", PreviewImpresorasFisicasAsync);
    }

    private async void btnExecuteImpresorasFisicas_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando impresoras físicas...", ExecuteImpresorasFisicasAsync);
    }

    private async void btnPreviewChecklist_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Vista previa checklist...", PreviewChecklistAsync);
    }

    private async void btnGenerateChecklist_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Generando checklist post-migración...", GenerateChecklistAsync);
    }

    /// <summary>
    /// Gate and wrapper for each step. It returns silently while the main form or the services it
    /// checks are unset, and refuses to run until the connection tab has reported the test OK. It
    /// then copies the formats grid into the profile, marks the UI busy, awaits the step and always
    /// clears the busy state. On failure it puts the exception message in the log, shows it in an
    /// error box and sets an error status.
    /// </summary>
    private async Task RunSafelyAsync(string status, Func<Task> action)
    {
        if (_mainForm is null
            || _catalogService is null
            || _tipoPlatoService is null
            || _tipoEmpleadoService is null
            || _empleadoService is null
            || _grupoTarifasService is null
            || _articuloService is null
            || _codigoEanService is null
            || _grupoArticuloService is null
            || _macrogrupoGeneralService is null
            || _grupoArticuloDesgloseService is null
            || _grupoModificadorService is null
            || _grupoModificadorDesgloseService is null
            || _modificadorGrupoDesgloseService is null
            || _salaService is null
            || _mesaService is null
            || _clienteService is null
            || _articuloFormatoService is null
            || _conceptoEntradaSalidaService is null
            || _configCabeceraPieTicketService is null
            || _impresoraFisicaService is null
            || _postMigrationChecklistService is null)
        {
            return;
        }

        // IsConnectionReady comes from the main form. When it is false the step is refused with a
        // warning box and a status line, and the busy state is never entered.
        if (!_mainForm.IsConnectionReady)
        {
            MessageBox.Show(
                "Debe testear la conexión en la pestaña Conexión (SQL y API) y que ambos resulten OK antes de migrar.",
                "Conexión no verificada",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _mainForm.SetStatus("Migración bloqueada: conexión no verificada.");
            return;
        }

        try
        {
            // Persisting before the step puts the grid's latest edits into the profile the step
            // reads. This happens for every step, including those that do not use formats.
            PersistFormatosInProfile();
            SetBusy(true, status);
            await action();
        }
        catch (Exception ex)
        {
            txtLog.Text = ex.Message;
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _mainForm.SetStatus("Error en migración.");
        }
        finally
        {
            // Runs even when the step throws, so the buttons and the formats grid are re-enabled.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Preview pattern shared by the steps below: push the UI connection settings into the profile,
    /// save the session, refresh the mode label, ask the service for a preview report, bind it to
    /// the results grid and log counts. For the catalog the counts are split by entity kind into
    /// sections, families and subfamilies.
    /// </summary>
    private async Task PreviewCatalogAsync()
    {
        // The ! operators rely on RunSafelyAsync having already checked _mainForm and the services
        // before calling this method.
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        // Stored in _lastReport, so a preview also replaces the result of the last execution as
        // far as WriteSummary and the batch loop are concerned.
        _lastReport = await _catalogService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "4 · Catálogo — vista previa");
        var sections = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.Seccion);
        var families = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.Familia);
        var subfamilies = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.Subfamilia);
        txtLog.Text =
            $"Vista previa catálogo · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{sections} sección, {families} familia(s), {subfamilies} subfamilia(s).";
        _mainForm.SetStatus("Vista previa de catálogo lista.");
    }

    /// <summary>
    /// Execute pattern shared by the steps below. It refreshes settings as the preview does, then
    /// asks for Yes/No confirmation only when writing for real outside a batch run; declining
    /// returns before anything is written. The service call is passed as a lambda so
    /// CompleteExecuteAsync can time it, report progress and bind the result.
    /// </summary>
    private async Task ExecuteCatalogAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        // In simulation mode, or during MigrateAllAsync, the dialog is skipped. Because &&
        // short-circuits, MessageBox.Show is reached only when both flags are false.
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Sección y Familias/Subfamilias en Gartatro. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // The label names the step in summaries and file names. The grid title starts with «4 ·»,
        // which TryParseStepNumber turns into step number 4.
        await CompleteExecuteAsync(
            "Catálogo",
            "4 · Catálogo — migración",
            () =>
            _catalogService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 5 preview. It logs the report's total item count rather than counts per entity kind.
    /// </summary>
    private async Task PreviewTipoPlatoAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _tipoPlatoService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "5 · Tipos de plato — vista previa");
        txtLog.Text =
            $"Vista previa tipos de plato · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{_lastReport.Items.Count} tipo(s).";
        _mainForm.SetStatus("Vista previa de tipos de plato lista.");
    }

    /// <summary>
    /// Step 5 execute, following the same confirmation and CompleteExecuteAsync pattern with its
    /// own confirmation text.
    /// </summary>
    private async Task ExecuteTipoPlatoAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Tipos de plato (Impresora → TipoPlato) en Gartatro. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Tipos de plato",
            "5 · Tipos de plato — migración",
            () =>
            _tipoPlatoService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 1 preview. It counts VAT types and POS client types and describes the business-centre
    /// item: none found gives «sin centro», a Skipped status gives «centro de negocio sin nombre»,
    /// and any other status quotes its source description.
    /// </summary>
    private async Task PreviewTipoIvaTipoClienteAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _tipoIvaTipoClienteService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "1 · Tipos IVA / cliente — vista previa");
        var profile = _mainForm.CurrentProfile;
        var ivaCount = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.TipoIva);
        var clientCount = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.TipoClientePos);
        var centroItem = _lastReport.Items.FirstOrDefault(i => i.EntityKind == CatalogEntityKind.CentroNegocio);
        var centroLabel = centroItem is null
            ? "sin centro"
            : centroItem.Status == MigrationItemStatus.Skipped
                ? "centro de negocio sin nombre"
                : $"centro «{centroItem.SourceDescripcion}»";
        txtLog.Text =
            $"Vista previa maestros · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{ivaCount} tipo(s) IVA + {clientCount} tipo(s) cliente + {centroLabel}.";
        _mainForm.SetStatus("Vista previa de tipos IVA / cliente lista.");
    }

    /// <summary>
    /// Step 1 execute. The confirmation names the target company from the profile, and the batch
    /// runs this step first.
    /// </summary>
    private async Task ExecuteTipoIvaTipoClienteAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Tipos de IVA (1=4%, 2=10%, 3=21%), Tipos de cliente " +
                "(1=Facturas, 2=En Cuenta, 3=Delivery) y el nombre del Centro de negocio 1 " +
                $"(CfConfig.NombreCliente) en Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Tipos IVA / cliente",
            "1 · Tipos IVA / cliente — migración",
            () =>
            _tipoIvaTipoClienteService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 2 preview. The log shows the company from the report and the restaurant from the
    /// profile.
    /// </summary>
    private async Task PreviewTipoEmpleadoAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _tipoEmpleadoService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "2 · Tipos de empleado — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa tipos empleado · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} tipo(s).";
        _mainForm.SetStatus("Vista previa de tipos de empleado lista.");
    }

    /// <summary>
    /// Step 2 execute. The confirmation names both the company and the restaurant taken from the
    /// profile.
    /// </summary>
    private async Task ExecuteTipoEmpleadoAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Tipos de empleado (Empleado_Permi → TipoEmpleado) en Empresa {profile.GartatroEmpresa}, " +
                $"Restaurante {profile.GartatroRestaurante}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Tipos de empleado",
            "2 · Tipos de empleado — migración",
            () => _tipoEmpleadoService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 3 preview. It logs the total number of report items as employees.
    /// </summary>
    private async Task PreviewEmpleadosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _empleadoService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "3 · Empleados — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa empleados · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} empleado(s).";
        _mainForm.SetStatus("Vista previa de empleados lista.");
    }

    private async Task ExecuteEmpleadosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        // The confirmation text recommends running step 2 first. Nothing in this method checks
        // that step 2 has run.
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Empleados en Gartatro (Empresa {profile.GartatroEmpresa}, " +
                $"Restaurante {profile.GartatroRestaurante}; conviene migrar antes Tipos de empleado). ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Empleados",
            "3 · Empleados — migración",
            () => _empleadoService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 6 preview. It logs the report's total item count.
    /// </summary>
    private async Task PreviewGrupoTarifasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _grupoTarifasService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "6 · Grupos de tarifas — vista previa");
        txtLog.Text =
            $"Vista previa grupos tarifas · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{_lastReport.Items.Count} tarifa(s).";
        _mainForm.SetStatus("Vista previa de grupos de tarifas lista.");
    }

    /// <summary>
    /// Step 6 execute. The grid title «6 · …» makes progress lines and summaries show step 6.
    /// </summary>
    private async Task ExecuteGrupoTarifasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Grupos de tarifas (Valores Tipo=Tarifa → GrupoTarifas) en Empresa {profile.GartatroEmpresa}. " +
                "¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Grupos de tarifas",
            "6 · Grupos de tarifas — migración",
            () => _grupoTarifasService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 7 preview. The grid gets one row per report item, and the log shows only the total.
    /// </summary>
    private async Task PreviewArticulosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _articuloService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "7 · Artículos — vista previa");
        txtLog.Text =
            $"Vista previa artículos · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{_lastReport.Items.Count} artículo(s).";
        _mainForm.SetStatus("Vista previa de artículos lista.");
    }

    /// <summary>
    /// Step 7 execute. The confirmation lists catalog, dish types and tariff groups as
    /// prerequisites; this method does not check them.
    /// </summary>
    private async Task ExecuteArticulosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        // The confirmation text describes how the service sets each article's status. This form
        // only passes the profile and reports what comes back.
        if (!_batchMigration &&
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Artículos en Gartatro (requiere Familias/Subfamilias, Tipos de plato y Grupos de tarifas ya migrados). " +
                "Los que no estén en un grupo o extra activo, ni en Articulo_Combo, se crean con situacion B. " +
                "Los de menú (Menu=2) con Activo se mantienen en A. " +
                "¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Artículos",
            "7 · Artículos — migración",
            () => _articuloService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 8 preview. It logs the total item count as barcodes.
    /// </summary>
    private async Task PreviewCodigosBarrasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _codigoEanService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "8 · Códigos de barras — vista previa");
        txtLog.Text =
            $"Vista previa códigos de barras · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{_lastReport.Items.Count} código(s).";
        _mainForm.SetStatus("Vista previa de códigos de barras lista.");
    }

    /// <summary>
    /// Step 8 execute. Its confirmation asks for articles to be migrated first.
    /// </summary>
    private async Task ExecuteCodigosBarrasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Códigos EAN en Gartatro (requiere Artículos ya migrados). " +
                "¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Códigos de barras",
            "8 · Códigos de barras — migración",
            () => _codigoEanService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 9 preview. The log shows the company from the report and the restaurant from the
    /// profile.
    /// </summary>
    private async Task PreviewGruposArticuloAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _grupoArticuloService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "9 · Grupos de artículos — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa grupos artículos · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} grupo(s).";
        _mainForm.SetStatus("Vista previa de grupos de artículos lista.");
    }

    /// <summary>
    /// Step 9 execute. The confirmation names the company and restaurant from the profile.
    /// </summary>
    private async Task ExecuteGruposArticuloAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Grupos de artículos (Grup_Ca → FrontOffice/Grupo) en Empresa {profile.GartatroEmpresa}, " +
                $"Restaurante {profile.GartatroRestaurante}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Grupos de artículos",
            "9 · Grupos de artículos — migración",
            () => _grupoArticuloService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 10 preview. Only MacrogrupoGrupo items are counted for the log, while the text always
    /// states one macrogroup.
    /// </summary>
    private async Task PreviewMacrogrupoGeneralAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _macrogrupoGeneralService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "10 · Macrogrupo General — vista previa");
        var profile = _mainForm.CurrentProfile;
        var gruposAsociados = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.MacrogrupoGrupo);
        txtLog.Text =
            $"Vista previa macrogrupo General · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: Macrogrupo 1 + {gruposAsociados} grupo(s) asociados.";
        _mainForm.SetStatus("Vista previa de macrogrupo General lista.");
    }

    /// <summary>
    /// Step 10 execute. The confirmation states that the groups from step 9 must already exist.
    /// </summary>
    private async Task ExecuteMacrogrupoGeneralAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se creará/actualizará Macrogrupo 1 «General» y se asociarán todos los grupos (Grup_Ca) en Empresa {profile.GartatroEmpresa}, " +
                $"Restaurante {profile.GartatroRestaurante}. Requiere grupos ya migrados. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Macrogrupo General",
            "10 · Macrogrupo General — migración",
            () => _macrogrupoGeneralService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 11 preview. Each report item is counted as one position.
    /// </summary>
    private async Task PreviewGruposArticuloDetalleAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _grupoArticuloDesgloseService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "11 · Artículos en grupo — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa artículos en grupo · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} posición(es).";
        _mainForm.SetStatus("Vista previa de artículos en grupo lista.");
    }

    /// <summary>
    /// Step 11 execute. The confirmation states that groups and articles are required first.
    /// </summary>
    private async Task ExecuteGruposArticuloDetalleAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Artículos en grupo (Grup_Cu → FrontOffice/Desglose) en Empresa {profile.GartatroEmpresa}, " +
                $"Restaurante {profile.GartatroRestaurante}. Requiere grupos y artículos ya migrados. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Artículos en grupo",
            "11 · Artículos en grupo — migración",
            () => _grupoArticuloDesgloseService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 12 preview. Modifier groups and combined groups are counted separately by entity kind;
    /// items of other kinds show in the grid but in neither count.
    /// </summary>
    private async Task PreviewGruposModificadorAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _grupoModificadorService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "12 · Grupos modificadores / combinados — vista previa");
        var profile = _mainForm.CurrentProfile;
        var modificadores = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.GrupoModificador);
        var combinados = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.GrupoCombinado);
        txtLog.Text =
            $"Vista previa grupos · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {modificadores} grupo(s) modificador, {combinados} grupo(s) combinado.";
        _mainForm.SetStatus("Vista previa de grupos de modificadores/combinados lista.");
    }

    /// <summary>
    /// Step 12 execute. A single service call writes both the modifier groups and the combined
    /// groups.
    /// </summary>
    private async Task ExecuteGruposModificadorAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Grupos de modificadores (Extra_Ca → Modificador/Grupo) y " +
                $"Grupos combinados (Extra_Ca → Articulo/GrupoCombinado) en Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Grupos modificadores + combinados",
            "12 · Grupos modificadores / combinados — migración",
            () => _grupoModificadorService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 13 preview. It separates modifier articles from articles inside combined groups by
    /// entity kind.
    /// </summary>
    private async Task PreviewGruposModificadorDetalleAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _grupoModificadorDesgloseService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "13 · Artículos modificadores / combinados — vista previa");
        var profile = _mainForm.CurrentProfile;
        var modificadores = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.ArticuloModificador);
        var combinados = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.GrupoCombinadoArticulo);
        txtLog.Text =
            $"Vista previa artículos · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {modificadores} modificador(es), {combinados} artículo(s) en grupo combinado.";
        _mainForm.SetStatus("Vista previa de artículos modificadores/combinados lista.");
    }

    /// <summary>
    /// Step 13 execute. The confirmation describes the ArticuloID≠0 condition, which the service
    /// applies.
    /// </summary>
    private async Task ExecuteGruposModificadorDetalleAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Artículos de modificador (Extra_Cu → Modificador) y, si ArticuloID≠0, " +
                $"artículos en grupo combinado (GrupoCombinado/Articulo) en Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Artículos modificadores + combinados",
            "13 · Artículos modificadores / combinados — migración",
            () => _grupoModificadorDesgloseService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 14 preview. Each report item is counted as one link.
    /// </summary>
    private async Task PreviewModificadorGrupoDesgloseAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _modificadorGrupoDesgloseService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "14 · Modificadores en grupo — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa relación grupo-modificador · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} vínculo(s).";
        _mainForm.SetStatus("Vista previa de relación grupo-modificador lista.");
    }

    private async Task ExecuteModificadorGrupoDesgloseAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        // The confirmation names steps 12 and 13 as prerequisites. Skipping the dialog in a batch
        // is harmless here because the batch runs them earlier.
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se asociarán modificadores a grupos (Extra_Cu → Modificador/Grupo/Desglose) y a subfamilias " +
                $"(modif_subfam → Subfamilia/Modificador) en Empresa {profile.GartatroEmpresa}. " +
                $"Requiere los pasos 12 y 13. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Modificadores en grupo",
            "14 · Modificadores en grupo — migración",
            () => _modificadorGrupoDesgloseService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 16 preview. Rooms and points of sale are counted inline by entity kind.
    /// </summary>
    private async Task PreviewSalasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _salaService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "16 · Planos de mesas — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa planos · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.Sala)} sala(s), " +
            $"{_lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.PuntoVenta)} punto(s) de venta.";
        _mainForm.SetStatus("Vista previa de planos de mesas lista.");
    }

    /// <summary>
    /// Step 16 execute. The confirmation shows the point-of-sale code rule Sala*100+CI: room 3 with
    /// printing code 2 gives code 302.
    /// </summary>
    private async Task ExecuteSalasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Planos/Salas (CfPlano_Ca → Sala) y Puntos de venta (parejas Sala+CodigoImpresion → codigo Sala*100+CI) en " +
                $"Empresa {profile.GartatroEmpresa}, Restaurante {profile.GartatroRestaurante}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Planos de mesas",
            "16 · Planos de mesas — migración",
            () => _salaService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 17 preview. It counts tables and table positions by entity kind.
    /// </summary>
    private async Task PreviewMesasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _mesaService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "17 · Mesas — vista previa");
        var profile = _mainForm.CurrentProfile;
        var mesas = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.Mesa);
        var posiciones = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.PosicionMesa);
        txtLog.Text =
            $"Vista previa mesas · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {mesas} mesa(s), {posiciones} posición(es).";
        _mainForm.SetStatus("Vista previa de mesas lista.");
    }

    /// <summary>
    /// Step 17 execute. The confirmation requires the rooms and points of sale from step 16.
    /// </summary>
    private async Task ExecuteMesasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Mesas y sus posiciones en el plano (ElementoGestion/Mesa + FrontOffice/PosicionMesa) en " +
                $"Empresa {profile.GartatroEmpresa}, Restaurante {profile.GartatroRestaurante}. " +
                $"Requiere planos/salas y puntos de venta ya migrados. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Mesas",
            "17 · Mesas — migración",
            () => _mesaService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 18 preview. It logs the total item count as clients.
    /// </summary>
    private async Task PreviewClientesAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _clienteService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "18 · Clientes — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa clientes · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} cliente(s).";
        _mainForm.SetStatus("Vista previa de clientes ticket lista.");
    }

    /// <summary>
    /// Step 18 execute. The confirmation names the three client sources merged into one target.
    /// </summary>
    private async Task ExecuteClientesAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Clientes (ClienteTicket + ClienteEnCuenta + Delivery_Cliente → ElementoGestion/Cliente) en " +
                $"Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Clientes",
            "18 · Clientes — migración",
            () => _clienteService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 15 preview. Unlike the other steps, it copies the formats grid into the profile again
    /// before saving, so the saved session and the profile given to the service carry the current
    /// definitions. It counts formats (Formato and FormatoDefinicion), combos
    /// (CombinadoConfiguracion and CombinadoArticulo) and menus.
    /// </summary>
    private async Task PreviewFormatosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        PersistFormatosInProfile();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _articuloFormatoService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "15 · Formatos / combinados — vista previa");
        var formatos = _lastReport.Items.Count(i => i.EntityKind is CatalogEntityKind.Formato or CatalogEntityKind.FormatoDefinicion);
        var combinados = _lastReport.Items.Count(i => i.EntityKind is CatalogEntityKind.CombinadoConfiguracion or CatalogEntityKind.CombinadoArticulo);
        // Menus are MenuGrupoCombinado items plus ArticuloGrupoCombinado items whose Notes contain
        // «Origen=Menu» (ordinal, case-sensitive). Null Notes yields null, which is not true, so
        // such an item is not counted.
        var menus = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.MenuGrupoCombinado ||
                                                 (i.EntityKind == CatalogEntityKind.ArticuloGrupoCombinado &&
                                                  i.Notes?.Contains("Origen=Menu", StringComparison.Ordinal) == true));
        txtLog.Text =
            $"Vista previa formatos/combinados/menús · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa}: " +
            $"{formatos} formato(s), {combinados} combo(s), {menus} menú(s).";
        _mainForm.SetStatus("Vista previa de formatos, combinados y menús lista.");
    }

    /// <summary>
    /// Step 15 execute. Like its preview, it persists the grid before saving, so the profile passed
    /// to the service holds the formats just edited.
    /// </summary>
    private async Task ExecuteFormatosAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        PersistFormatosInProfile();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Formatos, asociaciones combinado (Extras), y grupos de menú (Menu=2 activo en Grup_Cu → GrupoCombinado desde código 100+) en " +
                $"Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Formatos + grupos combinados",
            "15 · Formatos / combinados — migración",
            () => _articuloFormatoService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 19 preview. It logs the total item count as concepts.
    /// </summary>
    private async Task PreviewConceptosEntradaSalidaAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _conceptoEntradaSalidaService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "19 · Conceptos entrada/salida — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa conceptos entrada/salida · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} concepto(s).";
        _mainForm.SetStatus("Vista previa de conceptos entrada/salida lista.");
    }

    /// <summary>
    /// Step 19 execute. The confirmation names only the company.
    /// </summary>
    private async Task ExecuteConceptosEntradaSalidaAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán Conceptos de entrada/salida (MvtDesc → ElementoGestion/ConceptoEntradaSalida) en Empresa {profile.GartatroEmpresa}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Conceptos entrada/salida",
            "19 · Conceptos entrada/salida — migración",
            () => _conceptoEntradaSalidaService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 20 preview. Each report item is counted as one header or footer line.
    /// </summary>
    private async Task PreviewCabeceraPieTicketAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _configCabeceraPieTicketService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "20 · Cabecera/pie ticket — vista previa");
        var profile = _mainForm.CurrentProfile;
        txtLog.Text =
            $"Vista previa cabecera/pie ticket · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {_lastReport.Items.Count} línea(s).";
        _mainForm.SetStatus("Vista previa de cabecera/pie ticket lista.");
    }

    /// <summary>
    /// Step 20 execute. The confirmation names the company and restaurant.
    /// </summary>
    private async Task ExecuteCabeceraPieTicketAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                $"Se crearán/actualizarán líneas de cabecera y pie de ticket (CfCabPieFactura Codigo=1 → FrontOffice/ConfiguracionCabeceraPieTicket) en " +
                $"Empresa {profile.GartatroEmpresa}, Restaurante {profile.GartatroRestaurante}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Cabecera/pie ticket",
            "20 · Cabecera/pie ticket — migración",
            () => _configCabeceraPieTicketService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// Step 21 preview. It counts physical printers and dish-type/printer relations separately by
    /// entity kind.
    /// </summary>
    private async Task PreviewImpresorasFisicasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastReport = await _impresoraFisicaService!.PreviewAsync(_mainForm.CurrentProfile);
        BindGrid(_lastReport, "21 · Impresoras / TipoPlato — vista previa");
        var profile = _mainForm.CurrentProfile;
        var impresoras = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.ImpresoraFisica);
        var relaciones = _lastReport.Items.Count(i => i.EntityKind == CatalogEntityKind.TipoPlatoImpresora);
        txtLog.Text =
            $"Vista previa impresoras · Local {_lastReport.CodigoLocal} → Empresa {_lastReport.GartatroEmpresa} / " +
            $"Restaurante {profile.GartatroRestaurante}: {impresoras} impresora(s) física(s), {relaciones} relación(es) TipoPlato/Impresora.";
        _mainForm.SetStatus("Vista previa de impresoras físicas y TipoPlato lista.");
    }

    /// <summary>
    /// Step 21 execute, and the last step in the batch order.
    /// </summary>
    private async Task ExecuteImpresorasFisicasAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        if (!_batchMigration && 
            !profile.SimulationMode &&
            MessageBox.Show(
                "Se crearán/actualizarán Impresoras físicas (CfImpreFisicas → Gestion/Impresora) y relaciones TipoPlato/Impresora (CfImprePedidos) en " +
                $"Empresa {profile.GartatroEmpresa}, Restaurante {profile.GartatroRestaurante}. ¿Continuar?",
                "Confirmar escritura",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await CompleteExecuteAsync(
            "Impresoras físicas + TipoPlato",
            "21 · Impresoras / TipoPlato — migración",
            () => _impresoraFisicaService!.ExecuteAsync(profile, CreateProgress()));
    }

    /// <summary>
    /// The checklist fills in missing Gartatro company and restaurant names before saving, so the
    /// report can show names and not only codes.
    /// </summary>
    private async Task PreviewChecklistAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        // Runs after the settings are applied and before the save, so the filled-in names are
        // written with the session.
        EnrichGartatroNamesFromCatalog();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        // Stored in _lastChecklistReport, so _lastReport and any batch summary built from it are
        // unaffected.
        _lastChecklistReport = await _postMigrationChecklistService!.PreviewAsync(_mainForm.CurrentProfile);
        BindChecklistGrid(_lastChecklistReport, "22 · Checklist — vista previa");
        // Counts sections whose table was found. TotalItems and the section count come from the
        // report.
        var foundTables = _lastChecklistReport.Sections.Count(s => s.TableFound);
        txtLog.Text =
            $"Vista previa checklist · Local {_lastChecklistReport.CodigoLocal}: {_lastChecklistReport.TotalItems} tarea(s) en " +
            $"{_lastChecklistReport.Sections.Count} sección(es) ({foundTables} tabla(s) encontradas).";
        _mainForm.SetStatus("Vista previa de checklist lista.");
    }

    /// <summary>
    /// Same preparation as the preview, then the service generates and exports the report. The
    /// export paths are listed in the log and a dialog. After the dialog closes, the HTML export is
    /// opened, or the Markdown one when the HTML path is blank or not on disk.
    /// </summary>
    private async Task GenerateChecklistAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        EnrichGartatroNamesFromCatalog();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();
        _lastChecklistReport = await _postMigrationChecklistService!.GenerateAndExportAsync(_mainForm.CurrentProfile);
        BindChecklistGrid(_lastChecklistReport, "22 · Checklist — documento generado");
        var lines = new List<string>
        {
            $"Checklist post-migración · Local {_lastChecklistReport.CodigoLocal}: {_lastChecklistReport.TotalItems} tarea(s).",
            $"HTML: {_lastChecklistReport.HtmlExportPath}",
            $"Markdown: {_lastChecklistReport.MarkdownExportPath}",
            $"JSON: {_lastChecklistReport.JsonExportPath}"
        };
        txtLog.Text = string.Join(Environment.NewLine, lines);
        _mainForm.SetStatus("Checklist post-migración generado.");
        MessageBox.Show(
            string.Join(Environment.NewLine, lines) + Environment.NewLine + Environment.NewLine +
            "Al aceptar se abrirá el informe formateado en el navegador.",
            "Documento generado",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        // TryOpenExportedReport skips blank or missing paths itself, so if neither file exists
        // nothing is opened.
        TryOpenExportedReport(
            !string.IsNullOrWhiteSpace(_lastChecklistReport.HtmlExportPath)
            && File.Exists(_lastChecklistReport.HtmlExportPath)
                ? _lastChecklistReport.HtmlExportPath
                : _lastChecklistReport.MarkdownExportPath);
    }

    /// <summary>
    /// Flattens the sections into one grid row per item: section title, source key, summary and a
    /// details string. Details with blank values and the «Severidad» key (any case) are dropped,
    /// and an empty key shows its value alone. For {Impresora=Cocina, Severidad=Alta, ""=revisar}
    /// the cell reads «Impresora=Cocina; revisar».
    /// </summary>
    private void BindChecklistGrid(PostMigrationManualReport report, string title)
    {
        lblGridTitle.Text = title;
        dgvItems.DataSource = report.Sections
            .SelectMany(s => s.Items.Select(i => new
            {
                Sección = s.Title,
                Origen = i.SourceKey,
                Resumen = i.Summary,
                Datos = string.Join(
                    "; ",
                    i.Details
                        .Where(kv => !string.IsNullOrWhiteSpace(kv.Value)
                                     && !kv.Key.Equals("Severidad", StringComparison.OrdinalIgnoreCase))
                        .Select(kv => string.IsNullOrEmpty(kv.Key) ? kv.Value : $"{kv.Key}={kv.Value}"))
            }))
            .ToList();
        dgvItems.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }

    /// <summary>
    /// Fills blank company and restaurant names in the profile from the main form's catalog and
    /// leaves names already set alone. A restaurant with the profile's code and either no parent or
    /// the profile's company is preferred; otherwise the first restaurant with that code is used.
    /// With no match the name stays null.
    /// </summary>
    private void EnrichGartatroNamesFromCatalog()
    {
        if (_mainForm is null)
        {
            return;
        }

        var profile = _mainForm.CurrentProfile;
        var catalog = _mainForm.Catalog;
        if (string.IsNullOrWhiteSpace(profile.GartatroEmpresaNombre))
        {
            profile.GartatroEmpresaNombre = catalog.Empresas
                .FirstOrDefault(e => e.Code == profile.GartatroEmpresa)?.Name;
        }

        if (string.IsNullOrWhiteSpace(profile.GartatroRestauranteNombre))
        {
            profile.GartatroRestauranteNombre = catalog.Restaurantes.FirstOrDefault(r =>
                    r.Code == profile.GartatroRestaurante
                    && (r.ParentCode == null || r.ParentCode == profile.GartatroEmpresa))?.Name
                ?? catalog.Restaurantes.FirstOrDefault(r => r.Code == profile.GartatroRestaurante)?.Name;
        }
    }

    /// <summary>
    /// Handles user edits in the formats grid: renumber, copy valid rows into the profile, restore
    /// the placeholder row, resize columns, then start a session save without awaiting it. The
    /// early return drops events raised by this method's own changes or by a reload.
    /// </summary>
    private void OnFormatosGridChanged()
    {
        if (_suppressFormatosEvents)
        {
            return;
        }

        // Held while renumbering and persisting: Mono's grid raises CellValueChanged again from the
        // EndEdit that PersistFormatosInProfile calls.
        _suppressFormatosEvents = true;
        try
        {
            RenumberFormatRows();
            PersistFormatosInProfile();
            EnsureEmptyLastFormatoRow();
        }
        finally
        {
            _suppressFormatosEvents = false;
        }

        ResizeFormatosGridColumns();
        // The task is discarded on purpose. SaveFormatosSessionAsync catches its own exceptions,
        // so no failure goes unobserved.
        _ = SaveFormatosSessionAsync();
    }

    /// <summary>
    /// Saves the session with ConfigureAwait(true), so the continuation stays on the UI thread. Any
    /// exception is swallowed, and the profile keeps its values in memory.
    /// </summary>
    private async Task SaveFormatosSessionAsync()
    {
        if (_mainForm is null)
        {
            return;
        }

        try
        {
            await _mainForm.SaveConnectionSettingsAsync().ConfigureAwait(true);
        }
        catch
        {
            // Session save is best-effort; profile values remain in memory for migration.
        }
    }

    /// <summary>
    /// Sets Codigo to the 1-based position: deleting the second of three rows turns codes 1, 2, 3
    /// into 1, 2. FormatoGridRow raises no change notifications, so the grid is refreshed by hand.
    /// </summary>
    private void RenumberFormatRows()
    {
        for (var i = 0; i < _formatoRows.Count; i++)
        {
            _formatoRows[i].Codigo = i + 1;
        }

        _dgvFormatos?.Refresh();
    }

    /// <summary>
    /// Where the grid has no new-row line (Mono), an empty last row takes its place: typing into it
    /// adds a format, and a new empty row follows.
    /// </summary>
    private void EnsureEmptyLastFormatoRow()
    {
        // Adds a row only when the grid lacks a new-row line and the list is empty or its last row
        // has any text in name or prefix. A last row that is already blank is left alone, so
        // repeated calls never stack empty rows.
        if (_dgvFormatos is { AllowUserToAddRows: false }
            && _formatoRows.LastOrDefault() is not { Nombre: null or "", PrefijoDescripcion: null or "" })
        {
            _formatoRows.Add(new FormatoGridRow());
        }
    }

    /// <summary>
    /// Loads the grid from the profile only while the row list is empty. Once rows exist, including
    /// a placeholder, it never reloads, so later profile changes need an explicit
    /// ReloadFormatosFromProfile.
    /// </summary>
    private void EnsureFormatosGridLoaded()
    {
        if (_mainForm is null || _formatoRows.Count > 0)
        {
            return;
        }

        ReloadFormatosFromProfile();
    }

    /// <summary>
    /// Sizes each column to its header, then widens any column that fell below its minimum. The
    /// prefix column, for instance, never drops under 220 px.
    /// </summary>
    private void ResizeFormatosGridColumns()
    {
        if (_dgvFormatos is null || _dgvFormatos.Columns.Count == 0)
        {
            return;
        }

        _dgvFormatos.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.ColumnHeader);
        foreach (DataGridViewColumn col in _dgvFormatos.Columns)
        {
            if (col.Width < col.MinimumWidth)
            {
                col.Width = col.MinimumWidth;
            }
        }
    }

    /// <summary>
    /// Pushes an edit in progress into _formatoRows before anything reads it. EndEdit commits the
    /// cell value, and EndCurrentEdit on the binding manager commits the current row to the list.
    /// Without this, text still being typed would be missing from the profile.
    /// </summary>
    private void CommitFormatosGridEdits()
    {
        if (_dgvFormatos is null)
        {
            return;
        }

        if (_dgvFormatos.IsCurrentCellInEditMode)
        {
            _dgvFormatos.EndEdit();
        }

        // Uses the grid's own BindingContext, falling back to this control's when the grid has
        // none.
        var context = _dgvFormatos.BindingContext ?? BindingContext;
        if (context is not null && _dgvFormatos.DataSource is not null)
        {
            context[_dgvFormatos.DataSource]?.EndCurrentEdit();
        }
    }

    /// <summary>
    /// Copies the grid into the profile. Names are trimmed, prefixes are kept exactly, and only
    /// rows with a non-blank name and a non-empty prefix survive. A prefix of a single space counts
    /// and stays a space, while a name made only of spaces drops the row.
    /// </summary>
    private void PersistFormatosInProfile()
    {
        if (_mainForm is null || !_formatosGridHydrated)
        {
            return;
        }

        CommitFormatosGridEdits();
        var rows = _formatoRows
            .Select(r => new FormatoDefinicionProfileRow
            {
                Nombre = r.Nombre?.Trim() ?? string.Empty,
                PrefijoDescripcion = r.PrefijoDescripcion ?? string.Empty
            })
            .Where(r => !string.IsNullOrWhiteSpace(r.Nombre) && !string.IsNullOrEmpty(r.PrefijoDescripcion))
            .ToList();

        // If no row qualifies but the profile already holds definitions, the profile is left
        // unchanged. Clearing the grid, or leaving only the placeholder, therefore never empties
        // it.
        if (rows.Count == 0 && _mainForm.CurrentProfile.FormatosDefinidos.Count > 0)
        {
            return;
        }

        _mainForm.CurrentProfile.FormatosDefinidos = rows;
    }

    /// <summary>
    /// Runs the whole batch through the same gate as a single step, so one busy period covers all
    /// 21 steps.
    /// </summary>
    private async void btnMigrateAll_Click(object sender, EventArgs e)
    {
        await RunSafelyAsync("Migrando todos los pasos...", MigrateAllAsync);
    }

    /// <summary>Ejecuta los pasos 1→21 en orden.</summary>
    private async Task MigrateAllAsync()
    {
        _mainForm!.ApplyConnectionSettings();
        await _mainForm.SaveConnectionSettingsAsync();
        RefreshModeLabel();

        var profile = _mainForm.CurrentProfile;
        var modeLabel = profile.SimulationMode ? "SIMULACIÓN" : "ESCRITURA en Gartatro";
        // This confirmation appears even in simulation mode, with a question icon there and a
        // warning icon for real writes. Once accepted, the per-step confirmations are skipped.
        if (MessageBox.Show(
            $"Se ejecutarán los pasos 1 a 21 en orden ({modeLabel}).\n\n" +
            "Al finalizar verás un resumen con OK, skips y errores por paso.\n" +
            "Si un paso falla, se continúa con el siguiente.\n\n¿Continuar?",
            "Migrar todo",
            MessageBoxButtons.YesNo,
            profile.SimulationMode ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // Steps run in this array order. Each entry calls the same execute method as the step's
        // button, so behaviour differs only through _batchMigration.
        var steps = new (int Number, string Name, Func<Task> Execute)[]
        {
            (1, "Tipos IVA / cliente / centro", ExecuteTipoIvaTipoClienteAsync),
            (2, "Tipos de empleado", ExecuteTipoEmpleadoAsync),
            (3, "Empleados", ExecuteEmpleadosAsync),
            (4, "Catálogo", ExecuteCatalogAsync),
            (5, "Tipos de plato", ExecuteTipoPlatoAsync),
            (6, "Grupos de tarifas", ExecuteGrupoTarifasAsync),
            (7, "Artículos", ExecuteArticulosAsync),
            (8, "Códigos de barras", ExecuteCodigosBarrasAsync),
            (9, "Grupos de artículos", ExecuteGruposArticuloAsync),
            (10, "Macrogrupo General", ExecuteMacrogrupoGeneralAsync),
            (11, "Artículos en grupo", ExecuteGruposArticuloDetalleAsync),
            (12, "Grupos modificadores + combinados", ExecuteGruposModificadorAsync),
            (13, "Artículos modificadores + combinados", ExecuteGruposModificadorDetalleAsync),
            (14, "Modificadores en grupo", ExecuteModificadorGrupoDesgloseAsync),
            (15, "Formatos + combinados + menús", ExecuteFormatosAsync),
            (16, "Planos de mesas", ExecuteSalasAsync),
            (17, "Mesas", ExecuteMesasAsync),
            (18, "Clientes", ExecuteClientesAsync),
            (19, "Conceptos entrada/salida", ExecuteConceptosEntradaSalidaAsync),
            (20, "Cabecera/pie ticket", ExecuteCabeceraPieTicketAsync),
            (21, "Impresoras físicas + TipoPlato", ExecuteImpresorasFisicasAsync)
        };

        var results = new List<BatchStepResult>(steps.Length);
        // Set before the loop and cleared in finally, so an exception escaping the loop cannot
        // leave confirmations switched off.
        _batchMigration = true;
        var batchStartedAt = DateTime.Now;
        try
        {
            foreach (var step in steps)
            {
                // The status shows «paso N/21»; the total is the literal 21, not steps.Length.
                _mainForm.SetStatus($"Migrar todo · paso {step.Number}/21 · {step.Name}…");
                try
                {
                    // Reset so that a step throwing before CompleteExecuteAsync starts reports
                    // zero duration instead of the previous step's.
                    _lastStepElapsed = TimeSpan.Zero;
                    await step.Execute();
                    // _lastReport was just set by CompleteExecuteAsync inside the step. A step
                    // that fails goes to the catch and never reads it.
                    results.Add(BatchStepResult.FromReport(step.Number, step.Name, _lastReport, _lastStepElapsed));
                }
                catch (Exception ex)
                {
                    // _lastStepElapsed holds this step's duration here, because CompleteExecuteAsync
                    // sets it in a finally block even when the service throws; a step that throws
                    // before CompleteExecuteAsync runs keeps the zero set above.
                    results.Add(BatchStepResult.FromException(step.Number, step.Name, ex, _lastStepElapsed));
                }
            }
        }
        finally
        {
            _batchMigration = false;
        }

        ShowBatchSummary(results, profile.SimulationMode, batchStartedAt);
    }

    /// <summary>
    /// Builds a text summary, an HTML report and grid rows from the batch results, then shows a
    /// dialog and opens the report. Outcomes are grouped: OK and Simulado OK as OK, Revisar and
    /// Excepción as needing review, Solo skips and Vacío as notices. The review count decides the
    /// status text, the extra advice line and the dialog icon.
    /// </summary>
    private void ShowBatchSummary(
        IReadOnlyList<BatchStepResult> results,
        bool simulationMode,
        DateTime startedAt)
    {
        var okSteps = results.Count(r => r.Outcome is "OK" or "Simulado OK");
        var warnSteps = results.Count(r => r.Outcome is "Revisar" or "Excepción");
        var skipOnlySteps = results.Count(r => r.Outcome is "Solo skips" or "Vacío");

        var batchEnd = DateTime.Now;
        // Wall-clock time from the start of the batch to now, so it includes the time between
        // steps, not only the sum of the measured step durations.
        var totalElapsed = batchEnd - startedAt;
        var summaryLines = new List<string>
        {
            simulationMode
                ? "=== Resumen Migrar todo (SIMULACIÓN) ==="
                : "=== Resumen Migrar todo ===",
            $"Inicio: {startedAt:HH:mm:ss} · Duración total: {FormatElapsed(totalElapsed)}",
            $"Pasos OK: {okSteps} · A revisar: {warnSteps} · Avisos (vacío/skips): {skipOnlySteps}",
            ""
        };
        foreach (var r in results)
        {
            // Exception results show their message and the others show counters. A FromReport
            // result built from a null report also carries a message, so it shows that message.
            var detail = r.ExceptionMessage
                         ?? $"total {r.Total} · creados {r.Created} · actualizados {r.Updated} · " +
                         $"simulados {r.Simulated} · skips {r.Skipped} · fallidos {r.Failed}";
            // Zero duration means none was measured, for instance a step that threw before timing
            // began, so no time is shown.
            var elapsedSuffix = r.Elapsed == TimeSpan.Zero ? "" : " · " + FormatElapsed(r.Elapsed);
            summaryLines.Add($"{r.Number,2}. [{r.Outcome}] {r.Name} — {detail}{elapsedSuffix}");
        }

        summaryLines.Add("");
        summaryLines.Add("Leyenda: OK = sin fallos | Revisar = hay ítems fallidos | Solo skips / Vacío = nada escrito o solo omitidos | Excepción = el paso rompió.");
        if (warnSteps > 0)
        {
            summaryLines.Add("Repasa los pasos marcados como Revisar/Excepción (o hazlos a mano) antes de dar la migración por cerrada.");
        }

        var summaryText = string.Join(Environment.NewLine, summaryLines);

        // The overview rows carry the same figures to the HTML table, and the detail sections keep
        // each step's full report for the item tables below it.
        var overviewRows = results.Select(r => new MigrationSummaryOverviewRow(
            r.Number,
            r.Name,
            r.Outcome,
            r.Elapsed,
            r.Total,
            r.Created,
            r.Updated,
            r.Simulated,
            r.Skipped,
            r.Failed,
            r.ExceptionMessage)).ToList();

        var detailSections = results.Select(r =>
        {
            var stepTitle = $"{r.Number}. {r.Name} [{r.Outcome}]";
            var line = r.ExceptionMessage
                       ?? $"total {r.Total} · creados {r.Created} · actualizados {r.Updated} · " +
                       $"simulados {r.Simulated} · skips {r.Skipped} · fallidos {r.Failed}" +
                       (r.Elapsed == TimeSpan.Zero ? "" : " · " + FormatElapsed(r.Elapsed));
            return new MigrationSummarySection(stepTitle, line, r.Report);
        }).ToList();

        var batchLabel = simulationMode ? "Resumen Migrar todo (SIMULACIÓN)" : "Resumen Migrar todo";
        // Null when writing fails. In that case no path is appended, and TryOpenExportedReport has
        // nothing to open.
        var summaryPath = SaveMigrationSummaryHtml(
            "Migrar_todo",
            batchLabel,
            summaryLines,
            overviewRows,
            detailSections);
        if (!string.IsNullOrWhiteSpace(summaryPath))
        {
            summaryText += Environment.NewLine + Environment.NewLine + "Resumen guardado: " + summaryPath;
        }

        txtLog.Text = summaryText;
        lblGridTitle.Text = "Migrar todo — resumen por paso";
        // Replaces the results grid with one row per step. Anonymous property names become column
        // headers, and Detalle is empty for steps without a message.
        dgvItems.DataSource = results
            .Select(r => new
            {
                Paso = r.Number,
                Nombre = r.Name,
                Resultado = r.Outcome,
                Duración = r.Elapsed == TimeSpan.Zero ? "" : FormatElapsed(r.Elapsed),
                Total = r.Total,
                Creados = r.Created,
                Actualizados = r.Updated,
                Simulados = r.Simulated,
                Skips = r.Skipped,
                Fallidos = r.Failed,
                Detalle = r.ExceptionMessage
            })
            .ToList();
        dgvItems.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);

        // Runs after the grid and log are updated, so the status bar gives the final result even
        // while the dialog is open.
        _mainForm?.SetStatus(warnSteps == 0
            ? "Migrar todo completado en " + FormatElapsed(totalElapsed) + "."
            : $"Migrar todo terminado en {FormatElapsed(totalElapsed)}: {warnSteps} paso(s) a revisar.");

        var dialogText = summaryText;
        // The browser hint is added only when the file really exists on disk.
        if (!string.IsNullOrWhiteSpace(summaryPath) && File.Exists(summaryPath))
        {
            dialogText += Environment.NewLine + Environment.NewLine +
                          "Al aceptar se abrirá el informe formateado en el navegador.";
        }

        MessageBox.Show(
            dialogText,
            "Resumen Migrar todo",
            MessageBoxButtons.OK,
            warnSteps == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        TryOpenExportedReport(summaryPath);
    }

    /// <summary>
    /// Runs one execute step with timing and progress. It records step number, label and start
    /// time, shows an «iniciando» progress line, awaits the service and stores the duration in
    /// finally. Only on success does it bind the grid and write the summary. When the service
    /// throws, the exception propagates after the duration is set.
    /// </summary>
    private async Task CompleteExecuteAsync(string label, string gridTitle, Func<Task<CatalogMigrationReport>> execute)
    {
        // For «4 · Catálogo — migración» the step number becomes 4. A title without a leading
        // number gives 0, which hides the number in progress lines and summaries.
        _activeStepNumber = TryParseStepNumber(gridTitle) ?? 0;
        _activeStepTitle = label;
        _lastStepStartedAt = DateTime.Now;
        _lastStepElapsed = TimeSpan.Zero;
        PublishLiveStepProgress(0, 0, initializing: true);

        try
        {
            _lastReport = await execute();
        }
        finally
        {
            _lastStepElapsed = DateTime.Now - _lastStepStartedAt;
        }

        BindGrid(_lastReport, gridTitle);
        WriteSummary(label);
    }

    /// <summary>
    /// Parses the text before the first «·»: «16 · Planos de mesas — migración» gives 16. A missing
    /// separator, or one at index 0, gives null, and so does non-numeric text before it.
    /// </summary>
    private static int? TryParseStepNumber(string gridTitle)
    {
        var separator = gridTitle.IndexOf('·');
        if (separator <= 0)
        {
            return null;
        }

        return int.TryParse(gridTitle[..separator].Trim(), out var n) ? n : null;
    }

    /// <summary>
    /// Builds the live progress line, with step number, title, counts, start time and elapsed time,
    /// and hands it with a progress value to the main form. Outside a batch it also replaces the
    /// log text.
    /// </summary>
    private void PublishLiveStepProgress(int current, int total, bool initializing = false)
    {
        var title = string.IsNullOrWhiteSpace(_activeStepTitle) ? "Migrando" : _activeStepTitle;
        var titleWithNumber = _activeStepNumber > 0 ? $"{_activeStepNumber}. {title}" : title;
        var elapsed = DateTime.Now - _lastStepStartedAt;

        string message;
        // Before the service reports a total, or when it reports 0, the line says «iniciando…»
        // with the start time and elapsed time instead of counts.
        if (initializing || total <= 0)
        {
            message = $"{titleWithNumber}: iniciando… · Inicio {_lastStepStartedAt:HH:mm:ss} · {FormatElapsed(elapsed)}";
        }
        else
        {
            message = $"{titleWithNumber}: {current} / {total} · " +
                      $"Inicio {_lastStepStartedAt:HH:mm:ss} · {FormatElapsed(elapsed)}";
        }

        // The progress total is at least 1, and current is clamped to it. A total of 0 gives 0/1,
        // and current 60 with total 50 gives 50/50.
        var progressTotal = Math.Max(total, 1);
        var progressCurrent = total <= 0 ? 0 : Math.Clamp(current, 0, progressTotal);
        _mainForm?.ReportMigrationProgress(new MigrationProgress(progressCurrent, progressTotal, title), message);
        if (!_batchMigration)
        {
            txtLog.Text = message;
        }
    }

    /// <summary>
    /// Summarises _lastReport after a step. In a batch it only sets a status line. For a single
    /// step it writes a one-section HTML report, puts counts, timing and the saved path in the log,
    /// and sets a status saying completed or with errors depending on FailedCount.
    /// </summary>
    private void WriteSummary(string label)
    {
        if (_lastReport is null || _mainForm is null)
        {
            return;
        }

        // Uses the start time and duration that CompleteExecuteAsync recorded for this step.
        var timeInfo = $"Inicio {_lastStepStartedAt:HH:mm:ss} · Duración {FormatElapsed(_lastStepElapsed)}";

        if (_batchMigration)
        {
            _mainForm.SetStatus(
                $"{label}: creados {_lastReport.CreatedCount}, actualizados {_lastReport.UpdatedCount}, " +
                $"fallidos {_lastReport.FailedCount}, skips {_lastReport.SkippedCount}. {timeInfo}");
            return;
        }

        var summaryText =
            $"{label}: simulados {_lastReport.SimulatedCount}, creados {_lastReport.CreatedCount}, " +
            $"actualizados {_lastReport.UpdatedCount}, fallidos {_lastReport.FailedCount}, " +
            $"skips {_lastReport.SkippedCount}.{Environment.NewLine}{timeInfo}";

        // The step title is prefixed with the number when known, giving «4. Catálogo»; otherwise
        // the label is used alone.
        var stepNumber = _activeStepNumber > 0 ? (int?)_activeStepNumber : null;
        var stepTitle = stepNumber is null
            ? label
            : $"{stepNumber}. {label}";
        // The label becomes the file-name token: «Tipos IVA / cliente» gives
        // Resumen_Tipos_IVA_cliente_Local…. No overview table is passed for a single step.
        var summaryPath = SaveMigrationSummaryHtml(
            label,
            "Resumen — " + stepTitle,
            new[] { summaryText },
            null,
            new[]
            {
                new MigrationSummarySection(
                    stepTitle,
                    summaryText.Replace(Environment.NewLine, " · "),
                    _lastReport)
            });
        if (!string.IsNullOrWhiteSpace(summaryPath))
        {
            summaryText += Environment.NewLine + "Resumen guardado: " + summaryPath;
        }

        txtLog.Text = summaryText;
        var stepDisplay = _activeStepNumber > 0 ? $"{_activeStepNumber}. {label}" : label;
        _mainForm.SetStatus(_lastReport.FailedCount == 0
            ? $"Migración de {stepDisplay} completada ({FormatElapsed(_lastStepElapsed)})."
            : $"Migración de {stepDisplay} con errores ({FormatElapsed(_lastStepElapsed)}).");
    }

    /// <summary>
    /// Opens the report in its associated application (LogForm.ShellOpen). Any failure to launch
    /// is ignored because the file has already been written.
    /// </summary>
    private static void TryOpenExportedReport(string? path)
    {
        // Blank or missing paths are ignored before anything is launched.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(LogForm.ShellOpen(path));
        }
        catch
        {
            // Report export succeeded; opening the browser is best-effort.
        }
    }

    /// <summary>
    /// Writes a standalone UTF-8 HTML report to the reports directory and returns its path, or null
    /// if anything fails. The page holds a title, the generation time, profile details when a
    /// profile exists, client details when known, the summary lines, an optional per-step overview
    /// table, and one section with an items table per detail entry. Text taken from reports is
    /// HTML-encoded.
    /// </summary>
    private string? SaveMigrationSummaryHtml(
        string kind,
        string documentTitle,
        IReadOnlyList<string> summaryLines,
        IReadOnlyList<MigrationSummaryOverviewRow>? overviewRows,
        IReadOnlyList<MigrationSummarySection> detailSections)
    {
        try
        {
            CashMigratorPaths.EnsureDirectories();
            var profile = _mainForm?.CurrentProfile;
            // Name example: kind «Catálogo» with local 12 at 14:05:09 gives
            // Resumen_Catálogo_Local12_yyyyMMdd_140509.html, with that day's date in place of
            // yyyyMMdd. A kind that sanitizes to empty becomes «Paso».
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Local 0 is used in the file name when no profile is available.
            var local = profile?.CodigoLocal ?? 0;
            var kindToken = SanitizeFileToken(kind);
            if (string.IsNullOrEmpty(kindToken))
            {
                kindToken = "Paso";
            }

            var path = Path.Combine(
                CashMigratorPaths.ReportsDirectory,
                $"Resumen_{kindToken}_Local{local}_{stamp}.html");

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"es\"><head>");
            sb.AppendLine("<meta charset=\"utf-8\" />");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
            sb.AppendLine($"<title>{HtmlEncode(documentTitle)}</title>");
            // The ok, warn and fail classes colour the cells chosen by OutcomeCssClass and
            // AppendItemsTable, and muted styles the note for an empty table.
            sb.AppendLine("""
<style>
  body { font-family: "Segoe UI", Tahoma, sans-serif; margin: 1.5rem auto 3rem; max-width: 1200px;
         padding: 0 1.25rem; color: #1f2933; background: #fafbfc; line-height: 1.45; }
  h1 { color: #0b3d5c; font-size: 1.5rem; margin-bottom: 0.35rem; }
  h2 { color: #0b3d5c; font-size: 1.15rem; margin-top: 1.75rem;
       border-bottom: 1px solid #d9e2ec; padding-bottom: 0.25rem; }
  .meta { color: #486581; margin-bottom: 1rem; }
  .summary { white-space: pre-wrap; background: #eef5f9; border-left: 4px solid #0b3d5c;
             padding: 0.75rem 1rem; margin: 1rem 0; }
  table { border-collapse: collapse; width: 100%; margin: 0.75rem 0 1.25rem;
          font-size: 0.88rem; background: #fff; }
  th, td { border: 1px solid #cbd2d9; padding: 0.35rem 0.5rem; text-align: left; vertical-align: top; }
  th { background: #e6eef4; }
  tr:nth-child(even) td { background: #f7fafc; }
  .ok { color: #0f7b3a; font-weight: 600; }
  .warn { color: #b36b00; font-weight: 600; }
  .fail { color: #b00020; font-weight: 600; }
  .muted { color: #627d98; }
</style>
""");
            sb.AppendLine("</head><body>");
            sb.AppendLine($"<h1>{HtmlEncode(documentTitle)}</h1>");
            sb.AppendLine($"<p class=\"meta\">Generado: {HtmlEncode(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))}</p>");
            if (profile is not null)
            {
                sb.AppendLine("<p class=\"meta\">");
                sb.AppendLine($"Local Easy Cash: {profile.CodigoLocal}<br/>");
                sb.AppendLine($"Empresa Gartatro: {HtmlEncode(PostMigrationChecklistService.FormatNamedCode(profile.GartatroEmpresa, profile.GartatroEmpresaNombre))}<br/>");
                sb.AppendLine($"Restaurante Gartatro: {HtmlEncode(PostMigrationChecklistService.FormatNamedCode(profile.GartatroRestaurante, profile.GartatroRestauranteNombre))}<br/>");
                sb.AppendLine($"Modo: {(profile.SimulationMode ? "Simulación" : "Escritura")}");
                sb.AppendLine("</p>");
            }

            var session = _mainForm?.Catalog;
            // The client line appears only when the catalog has a client code or a non-blank
            // client name.
            if (session is not null && (session.CodigoCliente.HasValue || !string.IsNullOrWhiteSpace(session.NombreCliente)))
            {
                sb.AppendLine($"<p class=\"meta\">Cliente: {HtmlEncode(PostMigrationChecklistService.FormatClienteLabel(session.CodigoCliente, session.NombreCliente))}</p>");
            }

            // Summary lines are joined with newlines inside a div whose pre-wrap style keeps the
            // line breaks visible.
            if (summaryLines.Count > 0)
            {
                sb.AppendLine("<div class=\"summary\">");
                sb.AppendLine(HtmlEncode(string.Join(Environment.NewLine, summaryLines)));
                sb.AppendLine("</div>");
            }

            // Only the batch summary passes overview rows. A null or empty list leaves the table
            // out.
            if (overviewRows is { Count: > 0 })
            {
                sb.AppendLine("<h2>Resumen por paso</h2>");
                sb.AppendLine("<table><thead><tr>");
                sb.AppendLine("<th>Paso</th><th>Nombre</th><th>Resultado</th><th>Duración</th>");
                sb.AppendLine("<th>Total</th><th>Creados</th><th>Actualizados</th><th>Simulados</th><th>Skips</th><th>Fallidos</th><th>Detalle</th>");
                sb.AppendLine("</tr></thead><tbody>");
                foreach (var row in overviewRows)
                {
                    sb.AppendLine("<tr>");
                    sb.AppendLine($"<td>{row.Number}</td>");
                    sb.AppendLine($"<td>{HtmlEncode(row.Name)}</td>");
                    sb.AppendLine($"<td class=\"{OutcomeCssClass(row.Outcome)}\">{HtmlEncode(row.Outcome)}</td>");
                    sb.AppendLine($"<td>{HtmlEncode(row.Elapsed == TimeSpan.Zero ? "" : FormatElapsed(row.Elapsed))}</td>");
                    sb.AppendLine($"<td>{row.Total}</td><td>{row.Created}</td><td>{row.Updated}</td>");
                    sb.AppendLine($"<td>{row.Simulated}</td><td>{row.Skipped}</td><td>{row.Failed}</td>");
                    sb.AppendLine($"<td>{HtmlEncode(row.Detail)}</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine("</tbody></table>");
            }

            foreach (var section in detailSections)
            {
                sb.AppendLine($"<h2>{HtmlEncode(section.Title)}</h2>");
                if (!string.IsNullOrWhiteSpace(section.SummaryLine))
                {
                    sb.AppendLine($"<p>{HtmlEncode(section.SummaryLine)}</p>");
                }

                AppendItemsTable(sb, section.Report);
            }

            sb.AppendLine("</body></html>");
            // WriteAllText replaces any file with the same name, which happens only when two
            // reports of the same kind and local are written within the same second.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
        catch
        {
            // Any failure, from creating directories to writing the file, yields null; callers
            // take null to mean no report was saved.
            return null;
        }
    }

    /// <summary>
    /// Writes one table row per migrated item with entity, source, parent, destination, status,
    /// HTTP status and notes. A null or empty report gets a muted «sin filas de detalle» note
    /// instead. Status colours: Failed red, Skipped amber, Created, Updated and Simulated green,
    /// any other none.
    /// </summary>
    private static void AppendItemsTable(StringBuilder sb, CatalogMigrationReport? report)
    {
        if (report is null || report.Items.Count == 0)
        {
            sb.AppendLine("<p class=\"muted\">(sin filas de detalle)</p>");
            return;
        }

        sb.AppendLine("<table><thead><tr>");
        sb.AppendLine("<th>Tipo</th><th>Origen</th><th>Descripción</th><th>Padre</th>");
        sb.AppendLine("<th>Dest. empresa</th><th>Dest. código</th><th>Estado</th><th>Http</th><th>Notas</th>");
        sb.AppendLine("</tr></thead><tbody>");
        foreach (var item in report.Items)
        {
            var cssClass = item.Status switch
            {
                MigrationItemStatus.Failed => "fail",
                MigrationItemStatus.Skipped => "warn",
                MigrationItemStatus.Created or MigrationItemStatus.Updated or MigrationItemStatus.Simulated => "ok",
                _ => ""
            };
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{HtmlEncode(item.EntityLabel)}</td>");
            sb.AppendLine($"<td>{HtmlEncode(item.SourceCodigo?.ToString())}</td>");
            sb.AppendLine($"<td>{HtmlEncode(item.SourceDescripcion)}</td>");
            sb.AppendLine($"<td>{HtmlEncode(item.ParentCodigo?.ToString())}</td>");
            sb.AppendLine($"<td>{item.DestinationEmpresa}</td>");
            sb.AppendLine($"<td>{item.DestinationCodigo}</td>");
            sb.AppendLine($"<td class=\"{cssClass}\">{HtmlEncode(item.Status.ToString())}</td>");
            sb.AppendLine($"<td>{HtmlEncode(item.HttpStatus?.ToString())}</td>");
            sb.AppendLine($"<td>{HtmlEncode(item.Notes)}</td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</tbody></table>");
    }

    /// <summary>
    /// Revisar and Excepción map to the red fail class, Solo skips and Vacío to warn, and unknown
    /// outcomes get no class.
    /// </summary>
    private static string OutcomeCssClass(string outcome) => outcome switch
    {
        "OK" or "Simulado OK" => "ok",
        "Revisar" or "Excepción" => "fail",
        "Solo skips" or "Vacío" => "warn",
        _ => ""
    };

    /// <summary>
    /// Null and empty both become an empty string, so optional values such as a missing HTTP status
    /// produce empty cells. Other text goes through WebUtility.HtmlEncode.
    /// </summary>
    private static string HtmlEncode(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : System.Net.WebUtility.HtmlEncode(value);

    /// <summary>
    /// Makes a file-name token: spaces, both slashes and the platform's invalid file-name
    /// characters become underscores, runs of underscores collapse, and edges are trimmed.
    /// «Cabecera/pie ticket» gives «Cabecera_pie_ticket». Accented letters are kept, and blank
    /// input gives an empty string.
    /// </summary>
    private static string SanitizeFileToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Trim().Select(c =>
            invalid.Contains(c) || c == ' ' || c == '/' || c == '\\' ? '_' : c).ToArray());
        // Replace works on non-overlapping matches, so «___» only shrinks to «__» in one pass. The
        // loop repeats until no double underscore is left.
        while (sanitized.Contains("__", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("__", "_");
        }

        return sanitized.Trim('_');
    }

    /// <summary>
    /// Examples: 3725 s gives «1h 02m 05s», 125 s gives «2m 05s», and 4.26 s gives «4.3s» with the
    /// current culture's decimal separator. Hours are not capped at 24, because TotalHours is used.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1)
        {
            return $"{(int)elapsed.TotalHours}h {elapsed.Minutes:D2}m {elapsed.Seconds:D2}s";
        }

        if (elapsed.TotalMinutes >= 1)
        {
            return $"{elapsed.Minutes}m {elapsed.Seconds:D2}s";
        }

        return $"{elapsed.TotalSeconds:0.#}s";
    }

    /// <summary>
    /// Projects report items into anonymous rows whose property names become the grid's column
    /// headers, replacing whatever the grid showed before. Columns are then sized to fit all cells.
    /// </summary>
    private void BindGrid(CatalogMigrationReport report, string gridTitle)
    {
        lblGridTitle.Text = gridTitle;
        dgvItems.DataSource = report.Items
            .Select(i => new
            {
                i.EntityLabel,
                OrigenCodigo = i.SourceCodigo,
                OrigenDescripcion = i.SourceDescripcion,
                CodigoPadre = i.ParentCodigo,
                EmpresaDestino = i.DestinationEmpresa,
                CodigoDestino = i.DestinationCodigo,
                i.Status,
                HttpStatus = i.HttpStatus,
                i.Notes
            })
            .ToList();
        dgvItems.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each report to the synchronization context captured when it is
    /// created. Created here from a UI-thread handler, its callback runs on the UI thread and can
    /// update txtLog and the main form.
    /// </summary>
    private IProgress<MigrationProgress> CreateProgress() =>
        new Progress<MigrationProgress>(p => PublishLiveStepProgress(p.Current, p.Total));

    /// <summary>
    /// Toggles the wait cursor, the step buttons, the migrate-all and checklist buttons and the
    /// formats grid. It reapplies the step list's scroll position and passes the busy state and
    /// status to the main form.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        UseWaitCursor = busy;
        if (busy)
        {
            // AutoScrollPosition reads back as negative offsets but is set with positive ones,
            // hence Math.Abs before the value is stored for reapplying.
            _stepsScrollPosition = new Point(
                Math.Abs(pnlSteps.AutoScrollPosition.X),
                Math.Abs(pnlSteps.AutoScrollPosition.Y));

            // Evita que el contenedor auto-desplace al control enfocado al redibujar (p. ej. Resumen).
            if (pnlSteps.ContainsFocus)
            {
                ActiveControl = dgvItems;
            }
        }

        var enabled = !busy;
        btnPreview.Enabled = enabled;
        btnExecute.Enabled = enabled;
        btnPreviewTipoPlato.Enabled = enabled;
        btnExecuteTipoPlato.Enabled = enabled;
        btnPreviewTipoIvaTipoCliente.Enabled = enabled;
        btnExecuteTipoIvaTipoCliente.Enabled = enabled;
        btnPreviewTipoEmpleado.Enabled = enabled;
        btnExecuteTipoEmpleado.Enabled = enabled;
        btnPreviewEmpleados.Enabled = enabled;
        btnExecuteEmpleados.Enabled = enabled;
        btnPreviewGrupoTarifas.Enabled = enabled;
        btnExecuteGrupoTarifas.Enabled = enabled;
        btnPreviewArticulos.Enabled = enabled;
        btnExecuteArticulos.Enabled = enabled;
        btnPreviewCodigosBarras.Enabled = enabled;
        btnExecuteCodigosBarras.Enabled = enabled;
        btnPreviewGruposArticulo.Enabled = enabled;
        btnExecuteGruposArticulo.Enabled = enabled;
        btnPreviewMacrogrupoGeneral.Enabled = enabled;
        btnExecuteMacrogrupoGeneral.Enabled = enabled;
        btnPreviewGruposArticuloDetalle.Enabled = enabled;
        btnExecuteGruposArticuloDetalle.Enabled = enabled;
        btnPreviewGruposModificador.Enabled = enabled;
        btnExecuteGruposModificador.Enabled = enabled;
        btnPreviewGruposModificadorDetalle.Enabled = enabled;
        btnExecuteGruposModificadorDetalle.Enabled = enabled;
        btnPreviewModificadorGrupoDesglose.Enabled = enabled;
        btnExecuteModificadorGrupoDesglose.Enabled = enabled;
        btnPreviewSalas.Enabled = enabled;
        btnExecuteSalas.Enabled = enabled;
        btnPreviewMesas.Enabled = enabled;
        btnExecuteMesas.Enabled = enabled;
        btnPreviewClientes.Enabled = enabled;
        btnExecuteClientes.Enabled = enabled;
        btnPreviewFormatos.Enabled = enabled;
        btnExecuteFormatos.Enabled = enabled;
        btnPreviewConceptosEntradaSalida.Enabled = enabled;
        btnExecuteConceptosEntradaSalida.Enabled = enabled;
        btnPreviewCabeceraPieTicket.Enabled = enabled;
        btnExecuteCabeceraPieTicket.Enabled = enabled;
        btnPreviewImpresorasFisicas.Enabled = enabled;
        btnExecuteImpresorasFisicas.Enabled = enabled;
        btnMigrateAll.Enabled = enabled;
        btnPreviewChecklist.Enabled = enabled;
        btnGenerateChecklist.Enabled = enabled;
        if (_dgvFormatos is not null)
        {
            _dgvFormatos.Enabled = enabled;
        }

        // Reapplied on both the busy and the idle call. The idle call uses the position captured
        // when the run started.
        pnlSteps.AutoScrollPosition = _stepsScrollPosition;
        _mainForm?.SetBusy(busy, status);
    }

    /// <summary>
    /// Disposes the designer component container when disposing. The child controls are disposed by
    /// the base class as part of the control tree.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the header, step list, results grid and log box. The three top-level panels are
    /// added as main, steps, header. Docking lays out from the last-added control, so the header
    /// takes the top, the step list the left below it, and the main panel fills the rest. The mode
    /// label reads «Modo: simulación» until RefreshModeLabel runs.
    /// </summary>
    private void InitializeComponent()
    {
        pnlHeader = new Panel();
        lblTitle = new Label();
        lblMode = new Label();
        lblHint = new Label();
        btnMigrateAll = new Button();
        pnlSteps = new FlowLayoutPanel();
        pnlMain = new Panel();
        lblGridTitle = new Label();
        dgvItems = new DataGridView();
        pnlLog = new Panel();
        lblLog = new Label();
        txtLog = new TextBox();
        pnlHeader.SuspendLayout();
        pnlMain.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvItems).BeginInit();
        pnlLog.SuspendLayout();
        SuspendLayout();
        // 
        // pnlHeader
        // 
        pnlHeader.BackColor = Color.White;
        pnlHeader.Controls.Add(lblHint);
        pnlHeader.Controls.Add(btnMigrateAll);
        pnlHeader.Controls.Add(lblMode);
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Dock = DockStyle.Top;
        pnlHeader.Location = new Point(8, 8);
        pnlHeader.Name = "pnlHeader";
        pnlHeader.Padding = new Padding(12, 10, 12, 10);
        pnlHeader.Size = new Size(972, 86);
        pnlHeader.TabIndex = 0;
        // 
        // lblTitle
        // 
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblTitle.Location = new Point(12, 8);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(220, 25);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Migración a Gartatro";
        // 
        // btnMigrateAll
        // 
        btnMigrateAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnMigrateAll.Location = new Point(820, 6);
        btnMigrateAll.Name = "btnMigrateAll";
        btnMigrateAll.Size = new Size(140, 32);
        btnMigrateAll.TabIndex = 3;
        btnMigrateAll.Text = "Migrar todo";
        btnMigrateAll.UseVisualStyleBackColor = true;
        btnMigrateAll.Click += btnMigrateAll_Click;
        // 
        // lblMode
        // 
        lblMode.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblMode.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblMode.Location = new Point(500, 12);
        lblMode.Name = "lblMode";
        lblMode.Size = new Size(300, 20);
        lblMode.TabIndex = 1;
        lblMode.Text = "Modo: simulación";
        lblMode.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblHint
        // 
        lblHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblHint.ForeColor = Color.FromArgb(90, 90, 90);
        lblHint.Location = new Point(12, 46);
        lblHint.Name = "lblHint";
        lblHint.Size = new Size(948, 32);
        lblHint.TabIndex = 2;
        lblHint.Text = "Sigue los pasos de la izquierda en orden, o usa «Migrar todo» para ejecutar 1→21 seguidos y ver un resumen final.";
        // 
        // pnlSteps
        // 
        pnlSteps.AutoScroll = true;
        pnlSteps.BackColor = Color.FromArgb(244, 244, 244);
        pnlSteps.Dock = DockStyle.Left;
        pnlSteps.FlowDirection = FlowDirection.TopDown;
        pnlSteps.Location = new Point(8, 94);
        pnlSteps.Name = "pnlSteps";
        pnlSteps.Padding = new Padding(0, 4, 8, 4);
        pnlSteps.Size = new Size(340, 428);
        pnlSteps.TabIndex = 1;
        pnlSteps.WrapContents = false;
        // 
        // pnlMain
        // 
        pnlMain.Controls.Add(dgvItems);
        pnlMain.Controls.Add(lblGridTitle);
        pnlMain.Controls.Add(pnlLog);
        pnlMain.Dock = DockStyle.Fill;
        pnlMain.Location = new Point(348, 86);
        pnlMain.Name = "pnlMain";
        pnlMain.Padding = new Padding(4, 4, 0, 0);
        pnlMain.Size = new Size(632, 428);
        pnlMain.TabIndex = 2;
        // 
        // lblGridTitle
        // 
        lblGridTitle.Dock = DockStyle.Top;
        lblGridTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblGridTitle.Location = new Point(4, 4);
        lblGridTitle.Name = "lblGridTitle";
        lblGridTitle.Padding = new Padding(2, 0, 0, 4);
        lblGridTitle.Size = new Size(628, 22);
        lblGridTitle.TabIndex = 0;
        lblGridTitle.Text = "Resultado del último paso";
        // 
        // dgvItems
        // 
        dgvItems.AllowUserToAddRows = false;
        dgvItems.AllowUserToDeleteRows = false;
        dgvItems.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        dgvItems.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvItems.Dock = DockStyle.Fill;
        dgvItems.Location = new Point(4, 26);
        dgvItems.Name = "dgvItems";
        dgvItems.ReadOnly = true;
        dgvItems.RowHeadersVisible = false;
        dgvItems.Size = new Size(628, 310);
        dgvItems.TabIndex = 1;
        // 
        // pnlLog
        // 
        pnlLog.Controls.Add(txtLog);
        pnlLog.Controls.Add(lblLog);
        pnlLog.Dock = DockStyle.Bottom;
        pnlLog.Location = new Point(4, 336);
        pnlLog.Name = "pnlLog";
        pnlLog.Padding = new Padding(0, 6, 0, 0);
        pnlLog.Size = new Size(628, 92);
        pnlLog.TabIndex = 2;
        // 
        // lblLog
        // 
        lblLog.Dock = DockStyle.Top;
        lblLog.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblLog.Location = new Point(0, 6);
        lblLog.Name = "lblLog";
        lblLog.Size = new Size(628, 18);
        lblLog.TabIndex = 0;
        lblLog.Text = "Resumen";
        // 
        // txtLog
        // 
        txtLog.BackColor = Color.White;
        txtLog.Dock = DockStyle.Fill;
        txtLog.Location = new Point(0, 24);
        txtLog.Multiline = true;
        txtLog.Name = "txtLog";
        txtLog.ReadOnly = true;
        txtLog.ScrollBars = ScrollBars.Vertical;
        txtLog.Size = new Size(628, 68);
        txtLog.TabIndex = 1;
        // 
        // MigrationForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(244, 244, 244);
        Controls.Add(pnlMain);
        Controls.Add(pnlSteps);
        Controls.Add(pnlHeader);
        Font = new Font("Segoe UI", 9F);
        Name = "MigrationForm";
        Padding = new Padding(8);
        Size = new Size(988, 578);
        pnlHeader.ResumeLayout(false);
        pnlHeader.PerformLayout();
        pnlMain.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvItems).EndInit();
        pnlLog.ResumeLayout(false);
        pnlLog.PerformLayout();
        ResumeLayout(false);
    }

    /// <summary>
    /// One row of the batch HTML overview table, copied from a BatchStepResult. Detail holds the
    /// exception message, or null.
    /// </summary>
    private sealed record MigrationSummaryOverviewRow(
        int Number,
        string Name,
        string Outcome,
        TimeSpan Elapsed,
        int Total,
        int Created,
        int Updated,
        int Simulated,
        int Skipped,
        int Failed,
        string? Detail);

    /// <summary>
    /// A heading, an optional one-line summary, and the report whose items become the table under
    /// it. A null report prints the no-rows note instead.
    /// </summary>
    private sealed record MigrationSummarySection(
        string Title,
        string? SummaryLine,
        CatalogMigrationReport? Report);

    /// <summary>
    /// Bound row of the formats grid. Codigo is only a display position; PersistFormatosInProfile
    /// copies Nombre and PrefijoDescripcion and drops it. The properties raise no change
    /// notifications, so RenumberFormatRows refreshes the grid by hand.
    /// </summary>
    private sealed class FormatoGridRow
    {
        public int Codigo { get; set; }

        public string Nombre { get; set; } = string.Empty;

        public string PrefijoDescripcion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of one step in MigrateAllAsync: counters copied from its report, its duration, and
    /// either the report or an exception message.
    /// </summary>
    private sealed class BatchStepResult
    {
        public int Number { get; init; }

        public string Name { get; init; } = string.Empty;

        public string Outcome { get; init; } = string.Empty;

        public int Total { get; init; }

        public int Created { get; init; }

        public int Updated { get; init; }

        public int Simulated { get; init; }

        public int Skipped { get; init; }

        public int Failed { get; init; }

        public TimeSpan Elapsed { get; init; }

        public string? ExceptionMessage { get; init; }

        public CatalogMigrationReport? Report { get; init; }

        public static BatchStepResult FromReport(
            int number,
            string name,
            CatalogMigrationReport? report,
            TimeSpan elapsed)
        {
            // A null report gives «Vacío» with an explanatory message, so the summary shows that
            // message instead of counters.
            if (report is null)
            {
                return new BatchStepResult
                {
                    Number = number,
                    Name = name,
                    Outcome = "Vacío",
                    Elapsed = elapsed,
                    ExceptionMessage = "Sin informe (paso cancelado o sin datos)."
                };
            }

            var total = report.Items.Count;
            var failed = report.FailedCount;
            var skipped = report.SkippedCount;
            var simulated = report.SimulatedCount;
            var created = report.CreatedCount;
            var updated = report.UpdatedCount;
            string outcome;
            // Checks run in order: any failure means Revisar even if other items succeeded, then
            // an empty report, then all skipped, then simulated only, otherwise OK. Examples: 10
            // items all skipped gives Solo skips; 7 simulated and 3 skipped gives Simulado OK; 2
            // created and 3 skipped gives OK; 1 failed out of 10 gives Revisar.
            if (failed > 0)
            {
                outcome = "Revisar";
            }
            else if (total == 0)
            {
                outcome = "Vacío";
            }
            else if (skipped == total)
            {
                outcome = "Solo skips";
            }
            else if (simulated > 0 && created == 0 && updated == 0 && failed == 0)
            {
                outcome = "Simulado OK";
            }
            else
            {
                outcome = "OK";
            }

            return new BatchStepResult
            {
                Number = number,
                Name = name,
                Outcome = outcome,
                Total = total,
                Created = created,
                Updated = updated,
                Simulated = simulated,
                Skipped = skipped,
                Failed = failed,
                Elapsed = elapsed,
                Report = report
            };
        }

        /// <summary>
        /// Counters stay at zero and Report stays null, so the HTML section prints the no-rows
        /// note. The message is cut to 200 characters.
        /// </summary>
        public static BatchStepResult FromException(int number, string name, Exception ex, TimeSpan elapsed) =>
            new()
            {
                Number = number,
                Name = name,
                Outcome = "Excepción",
                Elapsed = elapsed,
                ExceptionMessage = Truncate(ex.Message, 200)
            };

        /// <summary>
        /// A 250-character message becomes its first 200 characters followed by «…». A message of
        /// 200 characters or fewer is returned unchanged.
        /// </summary>
        private static string Truncate(string value, int max) =>
            value.Length <= max ? value : value[..max] + "…";
    }
}

namespace CashMigrator.WinForms;

partial class ConnectionForm
{
    private System.ComponentModel.IContainer? components = null;

    private TableLayoutPanel tblCards = null!;
    private GroupBox grpSql = null!;
    private TableLayoutPanel tblSql = null!;
    private Label lblSqlServer = null!;
    private TextBox txtSqlServer = null!;
    private Label lblSqlPort = null!;
    private NumericUpDown numSqlPort = null!;
    private Label lblSqlUser = null!;
    private TextBox txtSqlUser = null!;
    private Label lblSqlPassword = null!;
    private TextBox txtSqlPassword = null!;
    private Label lblDatosDb = null!;
    private TextBox txtDatosDb = null!;
    private Label lblConfigDb = null!;
    private TextBox txtConfigDb = null!;
    private Label lblSqlTimeout = null!;
    private NumericUpDown numSqlTimeout = null!;
    private FlowLayoutPanel pnlSqlOptions = null!;
    private CheckBox chkEncrypt = null!;
    private CheckBox chkTrustCert = null!;
    private GroupBox grpCliente = null!;
    private TableLayoutPanel tblCliente = null!;
    private Label lblCodigoClienteCaption = null!;
    private Label lblCodigoCliente = null!;
    private Label lblNombreClienteCaption = null!;
    private Label lblNombreCliente = null!;
    private Label lblCodigosLocalCaption = null!;
    private Panel pnlLocalesScroll = null!;
    private FlowLayoutPanel flpLocales = null!;
    private Label lblLocalesPlaceholder = null!;

    private GroupBox grpGartatro = null!;
    private TableLayoutPanel tblGartatro = null!;
    private Label lblGartatroUrl = null!;
    private TextBox txtGartatroUrl = null!;
    private Label lblApiKey = null!;
    private TextBox txtApiKey = null!;
    private Label lblEnvironment = null!;
    private ComboBox cboEnvironment = null!;
    private FlowLayoutPanel pnlOptions = null!;
    private CheckBox chkSimulationMode = null!;
    private CheckBox chkAllowWriteProbe = null!;
    private GroupBox grpGartatroDestino = null!;
    private Panel pnlGartatroDestinoScroll = null!;
    private FlowLayoutPanel flpGartatroDestino = null!;
    private Label lblGartatroVersionCaption = null!;
    private Label lblGartatroVersion = null!;
    private Label lblGartatroEmpresasCaption = null!;
    private Label lblGartatroEmpresas = null!;
    private Label lblGartatroRestaurantesCaption = null!;
    private Label lblGartatroRestaurantesPlaceholder = null!;

    private GroupBox grpSeleccionTrabajo = null!;
    private TableLayoutPanel tblSeleccion = null!;
    private Label lblSelCodigoLocal = null!;
    private ComboBox cboCodigoLocal = null!;
    private Label lblSelEmpresa = null!;
    private ComboBox cboEmpresa = null!;
    private Label lblSelRestaurante = null!;
    private ComboBox cboRestaurante = null!;
    private Label lblSeleccionHint = null!;

    private Panel pnlFooter = null!;
    private FlowLayoutPanel pnlButtons = null!;
    private Button btnTestSql = null!;
    private Button btnTestApi = null!;
    private Button btnTestAll = null!;
    private RichTextBox rtbResults = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tblCards = new TableLayoutPanel();
        grpSql = new GroupBox();
        tblSql = new TableLayoutPanel();
        lblSqlServer = new Label();
        txtSqlServer = new TextBox();
        lblSqlPort = new Label();
        numSqlPort = new NumericUpDown();
        lblSqlUser = new Label();
        txtSqlUser = new TextBox();
        lblSqlPassword = new Label();
        txtSqlPassword = new TextBox();
        lblDatosDb = new Label();
        txtDatosDb = new TextBox();
        lblConfigDb = new Label();
        txtConfigDb = new TextBox();
        lblSqlTimeout = new Label();
        pnlSqlOptions = new FlowLayoutPanel();
        numSqlTimeout = new NumericUpDown();
        chkEncrypt = new CheckBox();
        chkTrustCert = new CheckBox();
        grpCliente = new GroupBox();
        tblCliente = new TableLayoutPanel();
        lblCodigoClienteCaption = new Label();
        lblCodigoCliente = new Label();
        lblNombreClienteCaption = new Label();
        lblNombreCliente = new Label();
        lblCodigosLocalCaption = new Label();
        pnlLocalesScroll = new Panel();
        flpLocales = new FlowLayoutPanel();
        lblLocalesPlaceholder = new Label();
        grpGartatro = new GroupBox();
        tblGartatro = new TableLayoutPanel();
        lblGartatroUrl = new Label();
        txtGartatroUrl = new TextBox();
        lblApiKey = new Label();
        txtApiKey = new TextBox();
        lblEnvironment = new Label();
        cboEnvironment = new ComboBox();
        pnlOptions = new FlowLayoutPanel();
        chkSimulationMode = new CheckBox();
        chkAllowWriteProbe = new CheckBox();
        grpGartatroDestino = new GroupBox();
        pnlGartatroDestinoScroll = new Panel();
        flpGartatroDestino = new FlowLayoutPanel();
        lblGartatroVersionCaption = new Label();
        lblGartatroVersion = new Label();
        lblGartatroEmpresasCaption = new Label();
        lblGartatroEmpresas = new Label();
        lblGartatroRestaurantesCaption = new Label();
        lblGartatroRestaurantesPlaceholder = new Label();
        pnlFooter = new Panel();
        rtbResults = new RichTextBox();
        pnlButtons = new FlowLayoutPanel();
        btnTestSql = new Button();
        btnTestApi = new Button();
        btnTestAll = new Button();
        grpSeleccionTrabajo = new GroupBox();
        tblSeleccion = new TableLayoutPanel();
        lblSelCodigoLocal = new Label();
        cboCodigoLocal = new ComboBox();
        lblSelEmpresa = new Label();
        cboEmpresa = new ComboBox();
        lblSelRestaurante = new Label();
        cboRestaurante = new ComboBox();
        lblSeleccionHint = new Label();
        tblCards.SuspendLayout();
        grpSql.SuspendLayout();
        tblSql.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)numSqlPort).BeginInit();
        pnlSqlOptions.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)numSqlTimeout).BeginInit();
        grpCliente.SuspendLayout();
        tblCliente.SuspendLayout();
        pnlLocalesScroll.SuspendLayout();
        flpLocales.SuspendLayout();
        grpGartatro.SuspendLayout();
        tblGartatro.SuspendLayout();
        pnlOptions.SuspendLayout();
        grpGartatroDestino.SuspendLayout();
        pnlGartatroDestinoScroll.SuspendLayout();
        flpGartatroDestino.SuspendLayout();
        pnlFooter.SuspendLayout();
        pnlButtons.SuspendLayout();
        grpSeleccionTrabajo.SuspendLayout();
        tblSeleccion.SuspendLayout();
        SuspendLayout();
        // 
        // tblCards
        // 
        tblCards.ColumnCount = 2;
        tblCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblCards.Controls.Add(grpSql, 0, 0);
        tblCards.Controls.Add(grpGartatro, 1, 0);
        tblCards.Dock = DockStyle.Fill;
        tblCards.Location = new Point(8, 8);
        tblCards.Name = "tblCards";
        tblCards.Padding = new Padding(0, 0, 0, 4);
        tblCards.RowCount = 1;
        tblCards.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblCards.Size = new Size(972, 360);
        tblCards.TabIndex = 0;
        // 
        // grpSql
        // 
        grpSql.BackColor = Color.White;
        grpSql.Controls.Add(tblSql);
        grpSql.Dock = DockStyle.Fill;
        grpSql.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grpSql.Location = new Point(3, 3);
        grpSql.Name = "grpSql";
        grpSql.Padding = new Padding(10, 8, 10, 8);
        grpSql.Size = new Size(480, 420);
        grpSql.TabIndex = 0;
        grpSql.TabStop = false;
        grpSql.Text = "  Central Cash / SQL Server  ";
        // 
        // tblSql
        // 
        tblSql.ColumnCount = 4;
        tblSql.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        tblSql.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tblSql.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        tblSql.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));
        tblSql.Controls.Add(lblSqlServer, 0, 0);
        tblSql.Controls.Add(txtSqlServer, 1, 0);
        tblSql.Controls.Add(lblSqlPort, 2, 0);
        tblSql.Controls.Add(numSqlPort, 3, 0);
        tblSql.Controls.Add(lblSqlUser, 0, 1);
        tblSql.Controls.Add(txtSqlUser, 1, 1);
        tblSql.Controls.Add(lblSqlPassword, 0, 2);
        tblSql.Controls.Add(txtSqlPassword, 1, 2);
        tblSql.Controls.Add(lblDatosDb, 0, 3);
        tblSql.Controls.Add(txtDatosDb, 1, 3);
        tblSql.Controls.Add(lblConfigDb, 2, 3);
        tblSql.Controls.Add(txtConfigDb, 3, 3);
        tblSql.Controls.Add(lblSqlTimeout, 0, 4);
        tblSql.Controls.Add(pnlSqlOptions, 1, 4);
        tblSql.Controls.Add(grpCliente, 0, 5);
        tblSql.Dock = DockStyle.Fill;
        tblSql.Font = new Font("Segoe UI", 9F);
        tblSql.Location = new Point(10, 24);
        tblSql.Name = "tblSql";
        tblSql.RowCount = 6;
        tblSql.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblSql.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblSql.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblSql.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblSql.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        tblSql.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblSql.Size = new Size(460, 388);
        tblSql.TabIndex = 0;
        // 
        // lblSqlServer
        // 
        lblSqlServer.Anchor = AnchorStyles.Left;
        lblSqlServer.AutoSize = true;
        lblSqlServer.Location = new Point(3, 8);
        lblSqlServer.Name = "lblSqlServer";
        lblSqlServer.Size = new Size(50, 15);
        lblSqlServer.TabIndex = 0;
        lblSqlServer.Text = "Servidor";
        // 
        // txtSqlServer
        // 
        txtSqlServer.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtSqlServer.Location = new Point(95, 4);
        txtSqlServer.Name = "txtSqlServer";
        txtSqlServer.Size = new Size(202, 23);
        txtSqlServer.TabIndex = 1;
        // 
        // lblSqlPort
        // 
        lblSqlPort.Anchor = AnchorStyles.Left;
        lblSqlPort.AutoSize = true;
        lblSqlPort.Location = new Point(303, 8);
        lblSqlPort.Name = "lblSqlPort";
        lblSqlPort.Size = new Size(42, 15);
        lblSqlPort.TabIndex = 2;
        lblSqlPort.Text = "Puerto";
        // 
        // numSqlPort
        // 
        numSqlPort.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        numSqlPort.Location = new Point(375, 4);
        numSqlPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
        numSqlPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        numSqlPort.Name = "numSqlPort";
        numSqlPort.Size = new Size(82, 23);
        numSqlPort.TabIndex = 3;
        numSqlPort.Value = new decimal(new int[] { 1433, 0, 0, 0 });
        // 
        // lblSqlUser
        // 
        lblSqlUser.Anchor = AnchorStyles.Left;
        lblSqlUser.AutoSize = true;
        lblSqlUser.Location = new Point(3, 40);
        lblSqlUser.Name = "lblSqlUser";
        lblSqlUser.Size = new Size(47, 15);
        lblSqlUser.TabIndex = 4;
        lblSqlUser.Text = "Usuario";
        // 
        // txtSqlUser
        // 
        txtSqlUser.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        tblSql.SetColumnSpan(txtSqlUser, 3);
        txtSqlUser.Location = new Point(95, 36);
        txtSqlUser.Name = "txtSqlUser";
        txtSqlUser.Size = new Size(362, 23);
        txtSqlUser.TabIndex = 5;
        // 
        // lblSqlPassword
        // 
        lblSqlPassword.Anchor = AnchorStyles.Left;
        lblSqlPassword.AutoSize = true;
        lblSqlPassword.Location = new Point(3, 72);
        lblSqlPassword.Name = "lblSqlPassword";
        lblSqlPassword.Size = new Size(67, 15);
        lblSqlPassword.TabIndex = 6;
        lblSqlPassword.Text = "Contraseña";
        // 
        // txtSqlPassword
        // 
        txtSqlPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        tblSql.SetColumnSpan(txtSqlPassword, 3);
        txtSqlPassword.Location = new Point(95, 68);
        txtSqlPassword.Name = "txtSqlPassword";
        txtSqlPassword.Size = new Size(362, 23);
        txtSqlPassword.TabIndex = 7;
        txtSqlPassword.UseSystemPasswordChar = true;
        // 
        // lblDatosDb
        // 
        lblDatosDb.Anchor = AnchorStyles.Left;
        lblDatosDb.AutoSize = true;
        lblDatosDb.Location = new Point(3, 104);
        lblDatosDb.Name = "lblDatosDb";
        lblDatosDb.Size = new Size(55, 15);
        lblDatosDb.TabIndex = 8;
        lblDatosDb.Text = "BD Datos";
        // 
        // txtDatosDb
        // 
        txtDatosDb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtDatosDb.Location = new Point(95, 100);
        txtDatosDb.Name = "txtDatosDb";
        txtDatosDb.Size = new Size(202, 23);
        txtDatosDb.TabIndex = 9;
        txtDatosDb.Text = "Datos";
        // 
        // lblConfigDb
        // 
        lblConfigDb.Anchor = AnchorStyles.Left;
        lblConfigDb.AutoSize = true;
        lblConfigDb.Location = new Point(303, 104);
        lblConfigDb.Name = "lblConfigDb";
        lblConfigDb.Size = new Size(43, 15);
        lblConfigDb.TabIndex = 10;
        lblConfigDb.Text = "Config";
        // 
        // txtConfigDb
        // 
        txtConfigDb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        txtConfigDb.Location = new Point(375, 100);
        txtConfigDb.Name = "txtConfigDb";
        txtConfigDb.Size = new Size(82, 23);
        txtConfigDb.TabIndex = 11;
        txtConfigDb.Text = "Config";
        // 
        // lblSqlTimeout
        // 
        lblSqlTimeout.Anchor = AnchorStyles.Left;
        lblSqlTimeout.AutoSize = true;
        lblSqlTimeout.Location = new Point(3, 138);
        lblSqlTimeout.Name = "lblSqlTimeout";
        lblSqlTimeout.Size = new Size(68, 15);
        lblSqlTimeout.TabIndex = 12;
        lblSqlTimeout.Text = "Timeout (s)";
        // 
        // pnlSqlOptions
        // 
        pnlSqlOptions.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        pnlSqlOptions.AutoSize = true;
        tblSql.SetColumnSpan(pnlSqlOptions, 3);
        pnlSqlOptions.Controls.Add(numSqlTimeout);
        pnlSqlOptions.Controls.Add(chkEncrypt);
        pnlSqlOptions.Controls.Add(chkTrustCert);
        pnlSqlOptions.Location = new Point(92, 131);
        pnlSqlOptions.Margin = new Padding(0);
        pnlSqlOptions.Name = "pnlSqlOptions";
        pnlSqlOptions.Size = new Size(368, 29);
        pnlSqlOptions.TabIndex = 13;
        pnlSqlOptions.WrapContents = false;
        // 
        // numSqlTimeout
        // 
        numSqlTimeout.Location = new Point(3, 3);
        numSqlTimeout.Maximum = new decimal(new int[] { 300, 0, 0, 0 });
        numSqlTimeout.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
        numSqlTimeout.Name = "numSqlTimeout";
        numSqlTimeout.Size = new Size(70, 23);
        numSqlTimeout.TabIndex = 0;
        numSqlTimeout.Value = new decimal(new int[] { 30, 0, 0, 0 });
        // 
        // chkEncrypt
        // 
        chkEncrypt.AutoSize = true;
        chkEncrypt.Location = new Point(82, 5);
        chkEncrypt.Margin = new Padding(6, 5, 4, 3);
        chkEncrypt.Name = "chkEncrypt";
        chkEncrypt.Size = new Size(96, 19);
        chkEncrypt.TabIndex = 1;
        chkEncrypt.Text = "Encrypt (TLS)";
        chkEncrypt.UseVisualStyleBackColor = true;
        // 
        // chkTrustCert
        // 
        chkTrustCert.AutoSize = true;
        chkTrustCert.Location = new Point(184, 5);
        chkTrustCert.Margin = new Padding(2, 5, 3, 3);
        chkTrustCert.Name = "chkTrustCert";
        chkTrustCert.Size = new Size(141, 19);
        chkTrustCert.TabIndex = 2;
        chkTrustCert.Text = "Trust server certificate";
        chkTrustCert.UseVisualStyleBackColor = true;
        // 
        // grpCliente
        // 
        grpCliente.BackColor = Color.FromArgb(248, 249, 250);
        tblSql.SetColumnSpan(grpCliente, 4);
        grpCliente.Controls.Add(tblCliente);
        grpCliente.Dock = DockStyle.Fill;
        grpCliente.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grpCliente.ForeColor = Color.FromArgb(22, 34, 45);
        grpCliente.Location = new Point(3, 167);
        grpCliente.Name = "grpCliente";
        grpCliente.Padding = new Padding(8, 6, 8, 6);
        grpCliente.Size = new Size(454, 218);
        grpCliente.TabIndex = 15;
        grpCliente.TabStop = false;
        grpCliente.Text = "  Cliente Central Cash  ";
        // 
        // tblCliente
        // 
        tblCliente.ColumnCount = 2;
        tblCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        tblCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tblCliente.Controls.Add(lblCodigoClienteCaption, 0, 0);
        tblCliente.Controls.Add(lblCodigoCliente, 1, 0);
        tblCliente.Controls.Add(lblNombreClienteCaption, 0, 1);
        tblCliente.Controls.Add(lblNombreCliente, 1, 1);
        tblCliente.Controls.Add(lblCodigosLocalCaption, 0, 2);
        tblCliente.Controls.Add(pnlLocalesScroll, 0, 3);
        tblCliente.Dock = DockStyle.Fill;
        tblCliente.Font = new Font("Segoe UI", 9F);
        tblCliente.Location = new Point(8, 22);
        tblCliente.Name = "tblCliente";
        tblCliente.RowCount = 4;
        tblCliente.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        tblCliente.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        tblCliente.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        tblCliente.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblCliente.Size = new Size(438, 190);
        tblCliente.TabIndex = 0;
        // 
        // lblCodigoClienteCaption
        // 
        lblCodigoClienteCaption.Anchor = AnchorStyles.Left;
        lblCodigoClienteCaption.AutoSize = true;
        lblCodigoClienteCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblCodigoClienteCaption.Location = new Point(3, 6);
        lblCodigoClienteCaption.Name = "lblCodigoClienteCaption";
        lblCodigoClienteCaption.Size = new Size(84, 15);
        lblCodigoClienteCaption.TabIndex = 0;
        lblCodigoClienteCaption.Text = "Código cliente";
        // 
        // lblCodigoCliente
        // 
        lblCodigoCliente.Anchor = AnchorStyles.Left;
        lblCodigoCliente.AutoSize = true;
        lblCodigoCliente.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblCodigoCliente.ForeColor = Color.FromArgb(22, 34, 45);
        lblCodigoCliente.Location = new Point(123, 4);
        lblCodigoCliente.Name = "lblCodigoCliente";
        lblCodigoCliente.Size = new Size(24, 20);
        lblCodigoCliente.TabIndex = 1;
        lblCodigoCliente.Text = "—";
        // 
        // lblNombreClienteCaption
        // 
        lblNombreClienteCaption.Anchor = AnchorStyles.Left;
        lblNombreClienteCaption.AutoSize = true;
        lblNombreClienteCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblNombreClienteCaption.Location = new Point(3, 34);
        lblNombreClienteCaption.Name = "lblNombreClienteCaption";
        lblNombreClienteCaption.Size = new Size(89, 15);
        lblNombreClienteCaption.TabIndex = 2;
        lblNombreClienteCaption.Text = "Nombre cliente";
        // 
        // lblNombreCliente
        // 
        lblNombreCliente.Anchor = AnchorStyles.Left;
        lblNombreCliente.AutoSize = true;
        lblNombreCliente.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblNombreCliente.ForeColor = Color.FromArgb(22, 34, 45);
        lblNombreCliente.Location = new Point(123, 32);
        lblNombreCliente.MaximumSize = new Size(300, 0);
        lblNombreCliente.Name = "lblNombreCliente";
        lblNombreCliente.Size = new Size(227, 20);
        lblNombreCliente.TabIndex = 3;
        lblNombreCliente.Text = "Pulse «Testear SQL» para cargar";
        // 
        // lblCodigosLocalCaption
        // 
        lblCodigosLocalCaption.Anchor = AnchorStyles.Left;
        lblCodigosLocalCaption.AutoSize = true;
        tblCliente.SetColumnSpan(lblCodigosLocalCaption, 2);
        lblCodigosLocalCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblCodigosLocalCaption.Location = new Point(3, 59);
        lblCodigosLocalCaption.Name = "lblCodigosLocalCaption";
        lblCodigosLocalCaption.Size = new Size(97, 15);
        lblCodigosLocalCaption.TabIndex = 4;
        lblCodigosLocalCaption.Text = "Códigos de local";
        // 
        // pnlLocalesScroll
        // 
        pnlLocalesScroll.AutoScroll = true;
        tblCliente.SetColumnSpan(pnlLocalesScroll, 2);
        pnlLocalesScroll.Controls.Add(flpLocales);
        pnlLocalesScroll.Dock = DockStyle.Fill;
        pnlLocalesScroll.Location = new Point(3, 81);
        pnlLocalesScroll.Name = "pnlLocalesScroll";
        pnlLocalesScroll.Size = new Size(432, 106);
        pnlLocalesScroll.TabIndex = 5;
        // 
        // flpLocales
        // 
        flpLocales.AutoSize = true;
        flpLocales.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpLocales.Controls.Add(lblLocalesPlaceholder);
        flpLocales.FlowDirection = FlowDirection.TopDown;
        flpLocales.Location = new Point(0, 0);
        flpLocales.Name = "flpLocales";
        flpLocales.Padding = new Padding(4, 2, 4, 2);
        flpLocales.Size = new Size(201, 25);
        flpLocales.TabIndex = 0;
        flpLocales.WrapContents = false;
        // 
        // lblLocalesPlaceholder
        // 
        lblLocalesPlaceholder.AutoSize = true;
        lblLocalesPlaceholder.ForeColor = Color.FromArgb(138, 144, 149);
        lblLocalesPlaceholder.Location = new Point(7, 5);
        lblLocalesPlaceholder.Margin = new Padding(3, 3, 3, 3);
        lblLocalesPlaceholder.Name = "lblLocalesPlaceholder";
        lblLocalesPlaceholder.Size = new Size(187, 15);
        lblLocalesPlaceholder.TabIndex = 0;
        lblLocalesPlaceholder.Text = "Pulse «Testear SQL» para cargar";
        // 
        // grpGartatro
        // 
        grpGartatro.BackColor = Color.White;
        grpGartatro.Controls.Add(tblGartatro);
        grpGartatro.Dock = DockStyle.Fill;
        grpGartatro.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grpGartatro.Location = new Point(489, 3);
        grpGartatro.Name = "grpGartatro";
        grpGartatro.Padding = new Padding(10, 8, 10, 8);
        grpGartatro.Size = new Size(480, 420);
        grpGartatro.TabIndex = 1;
        grpGartatro.TabStop = false;
        grpGartatro.Text = "  Gartatro Pro+  ";
        // 
        // tblGartatro
        // 
        tblGartatro.ColumnCount = 4;
        tblGartatro.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
        tblGartatro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblGartatro.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));
        tblGartatro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblGartatro.Controls.Add(lblGartatroUrl, 0, 0);
        tblGartatro.Controls.Add(txtGartatroUrl, 1, 0);
        tblGartatro.Controls.Add(lblApiKey, 0, 1);
        tblGartatro.Controls.Add(txtApiKey, 1, 1);
        tblGartatro.Controls.Add(lblEnvironment, 0, 2);
        tblGartatro.Controls.Add(cboEnvironment, 1, 2);
        tblGartatro.Controls.Add(pnlOptions, 0, 3);
        tblGartatro.Controls.Add(grpGartatroDestino, 0, 4);
        tblGartatro.Dock = DockStyle.Fill;
        tblGartatro.Font = new Font("Segoe UI", 9F);
        tblGartatro.Location = new Point(10, 24);
        tblGartatro.Name = "tblGartatro";
        tblGartatro.RowCount = 5;
        tblGartatro.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblGartatro.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblGartatro.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tblGartatro.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        tblGartatro.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tblGartatro.Size = new Size(460, 388);
        tblGartatro.TabIndex = 0;
        // 
        // lblGartatroUrl
        // 
        lblGartatroUrl.Anchor = AnchorStyles.Left;
        lblGartatroUrl.AutoSize = true;
        lblGartatroUrl.Location = new Point(3, 8);
        lblGartatroUrl.Name = "lblGartatroUrl";
        lblGartatroUrl.Size = new Size(28, 15);
        lblGartatroUrl.TabIndex = 0;
        lblGartatroUrl.Text = "URL";
        // 
        // txtGartatroUrl
        // 
        txtGartatroUrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        tblGartatro.SetColumnSpan(txtGartatroUrl, 3);
        txtGartatroUrl.Location = new Point(103, 4);
        txtGartatroUrl.Name = "txtGartatroUrl";
        txtGartatroUrl.Size = new Size(354, 23);
        txtGartatroUrl.TabIndex = 1;
        txtGartatroUrl.Text = "http://127.0.0.1:81/ViewOffice";
        // 
        // lblApiKey
        // 
        lblApiKey.Anchor = AnchorStyles.Left;
        lblApiKey.AutoSize = true;
        lblApiKey.Location = new Point(3, 40);
        lblApiKey.Name = "lblApiKey";
        lblApiKey.Size = new Size(47, 15);
        lblApiKey.TabIndex = 2;
        lblApiKey.Text = "API Key";
        // 
        // txtApiKey
        // 
        txtApiKey.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        tblGartatro.SetColumnSpan(txtApiKey, 3);
        txtApiKey.Location = new Point(103, 36);
        txtApiKey.Name = "txtApiKey";
        txtApiKey.Size = new Size(354, 23);
        txtApiKey.TabIndex = 3;
        txtApiKey.UseSystemPasswordChar = true;
        // 
        // lblEnvironment
        // 
        lblEnvironment.Anchor = AnchorStyles.Left;
        lblEnvironment.AutoSize = true;
        lblEnvironment.Location = new Point(3, 72);
        lblEnvironment.Name = "lblEnvironment";
        lblEnvironment.Size = new Size(49, 15);
        lblEnvironment.TabIndex = 4;
        lblEnvironment.Text = "Entorno";
        // 
        // cboEnvironment
        // 
        cboEnvironment.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        tblGartatro.SetColumnSpan(cboEnvironment, 3);
        cboEnvironment.DropDownStyle = ComboBoxStyle.DropDownList;
        cboEnvironment.FormattingEnabled = true;
        cboEnvironment.Items.AddRange(new object[] { "Production", "Test" });
        cboEnvironment.Location = new Point(103, 68);
        cboEnvironment.Name = "cboEnvironment";
        cboEnvironment.Size = new Size(354, 23);
        cboEnvironment.TabIndex = 5;
        // 
        // pnlOptions
        // 
        pnlOptions.AutoSize = true;
        pnlOptions.Controls.Add(chkSimulationMode);
        pnlOptions.Controls.Add(chkAllowWriteProbe);
        pnlOptions.Dock = DockStyle.Fill;
        pnlOptions.FlowDirection = FlowDirection.LeftToRight;
        pnlOptions.Location = new Point(3, 99);
        pnlOptions.Name = "pnlOptions";
        tblGartatro.SetColumnSpan(pnlOptions, 4);
        pnlOptions.Size = new Size(454, 46);
        pnlOptions.TabIndex = 6;
        pnlOptions.WrapContents = true;
        // 
        // chkSimulationMode
        // 
        chkSimulationMode.AutoSize = true;
        chkSimulationMode.Checked = true;
        chkSimulationMode.CheckState = CheckState.Checked;
        chkSimulationMode.Location = new Point(3, 3);
        chkSimulationMode.Margin = new Padding(3, 3, 12, 3);
        chkSimulationMode.Name = "chkSimulationMode";
        chkSimulationMode.Size = new Size(215, 19);
        chkSimulationMode.TabIndex = 0;
        chkSimulationMode.Text = "Modo simulación (predeterminado)";
        chkSimulationMode.UseVisualStyleBackColor = true;
        // 
        // chkAllowWriteProbe
        // 
        chkAllowWriteProbe.AutoSize = true;
        chkAllowWriteProbe.Location = new Point(233, 3);
        chkAllowWriteProbe.Name = "chkAllowWriteProbe";
        chkAllowWriteProbe.Size = new Size(231, 19);
        chkAllowWriteProbe.TabIndex = 1;
        chkAllowWriteProbe.Text = "Permitir sondeo de escritura (solo Test)";
        chkAllowWriteProbe.UseVisualStyleBackColor = true;
        // 
        // grpGartatroDestino
        // 
        grpGartatroDestino.BackColor = Color.FromArgb(248, 249, 250);
        tblGartatro.SetColumnSpan(grpGartatroDestino, 4);
        grpGartatroDestino.Controls.Add(pnlGartatroDestinoScroll);
        grpGartatroDestino.Dock = DockStyle.Fill;
        grpGartatroDestino.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grpGartatroDestino.ForeColor = Color.FromArgb(22, 34, 45);
        grpGartatroDestino.Location = new Point(3, 183);
        grpGartatroDestino.Name = "grpGartatroDestino";
        grpGartatroDestino.Padding = new Padding(10, 8, 10, 8);
        grpGartatroDestino.Size = new Size(454, 202);
        grpGartatroDestino.TabIndex = 13;
        grpGartatroDestino.TabStop = false;
        grpGartatroDestino.Text = "  Destino Gartatro  ";
        // 
        // pnlGartatroDestinoScroll
        // 
        pnlGartatroDestinoScroll.AutoScroll = true;
        pnlGartatroDestinoScroll.BackColor = Color.FromArgb(248, 249, 250);
        pnlGartatroDestinoScroll.Controls.Add(flpGartatroDestino);
        pnlGartatroDestinoScroll.Dock = DockStyle.Fill;
        pnlGartatroDestinoScroll.Location = new Point(10, 24);
        pnlGartatroDestinoScroll.Name = "pnlGartatroDestinoScroll";
        pnlGartatroDestinoScroll.Size = new Size(434, 170);
        pnlGartatroDestinoScroll.TabIndex = 0;
        // 
        // flpGartatroDestino
        // 
        flpGartatroDestino.AutoSize = true;
        flpGartatroDestino.Controls.Add(lblGartatroVersionCaption);
        flpGartatroDestino.Controls.Add(lblGartatroVersion);
        flpGartatroDestino.Controls.Add(lblGartatroEmpresasCaption);
        flpGartatroDestino.Controls.Add(lblGartatroEmpresas);
        flpGartatroDestino.Controls.Add(lblGartatroRestaurantesCaption);
        flpGartatroDestino.Controls.Add(lblGartatroRestaurantesPlaceholder);
        flpGartatroDestino.FlowDirection = FlowDirection.TopDown;
        flpGartatroDestino.Location = new Point(0, 0);
        flpGartatroDestino.Name = "flpGartatroDestino";
        flpGartatroDestino.Padding = new Padding(4, 2, 12, 8);
        flpGartatroDestino.Size = new Size(410, 200);
        flpGartatroDestino.TabIndex = 0;
        flpGartatroDestino.WrapContents = false;
        // 
        // lblGartatroVersionCaption
        // 
        lblGartatroVersionCaption.AutoSize = true;
        lblGartatroVersionCaption.Font = new Font("Segoe UI", 9F);
        lblGartatroVersionCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblGartatroVersionCaption.Location = new Point(7, 5);
        lblGartatroVersionCaption.Margin = new Padding(3, 3, 3, 0);
        lblGartatroVersionCaption.Name = "lblGartatroVersionCaption";
        lblGartatroVersionCaption.Size = new Size(45, 15);
        lblGartatroVersionCaption.TabIndex = 0;
        lblGartatroVersionCaption.Text = "Versión";
        // 
        // lblGartatroVersion
        // 
        lblGartatroVersion.AutoSize = true;
        lblGartatroVersion.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        lblGartatroVersion.ForeColor = Color.FromArgb(22, 34, 45);
        lblGartatroVersion.Location = new Point(7, 20);
        lblGartatroVersion.Margin = new Padding(3, 0, 3, 8);
        lblGartatroVersion.MaximumSize = new Size(390, 0);
        lblGartatroVersion.Name = "lblGartatroVersion";
        lblGartatroVersion.Size = new Size(17, 21);
        lblGartatroVersion.TabIndex = 1;
        lblGartatroVersion.Text = "—";
        // 
        // lblGartatroEmpresasCaption
        // 
        lblGartatroEmpresasCaption.AutoSize = true;
        lblGartatroEmpresasCaption.Font = new Font("Segoe UI", 9F);
        lblGartatroEmpresasCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblGartatroEmpresasCaption.Location = new Point(7, 49);
        lblGartatroEmpresasCaption.Margin = new Padding(3, 3, 3, 0);
        lblGartatroEmpresasCaption.Name = "lblGartatroEmpresasCaption";
        lblGartatroEmpresasCaption.Size = new Size(58, 15);
        lblGartatroEmpresasCaption.TabIndex = 2;
        lblGartatroEmpresasCaption.Text = "Empresas";
        // 
        // lblGartatroEmpresas
        // 
        lblGartatroEmpresas.AutoSize = true;
        lblGartatroEmpresas.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblGartatroEmpresas.ForeColor = Color.FromArgb(22, 34, 45);
        lblGartatroEmpresas.Location = new Point(7, 64);
        lblGartatroEmpresas.Margin = new Padding(3, 0, 3, 8);
        lblGartatroEmpresas.MaximumSize = new Size(390, 0);
        lblGartatroEmpresas.Name = "lblGartatroEmpresas";
        lblGartatroEmpresas.Size = new Size(210, 19);
        lblGartatroEmpresas.TabIndex = 3;
        lblGartatroEmpresas.Text = "Pulse «Testear API» para cargar";
        // 
        // lblGartatroRestaurantesCaption
        // 
        lblGartatroRestaurantesCaption.AutoSize = true;
        lblGartatroRestaurantesCaption.Font = new Font("Segoe UI", 9F);
        lblGartatroRestaurantesCaption.ForeColor = Color.FromArgb(138, 144, 149);
        lblGartatroRestaurantesCaption.Location = new Point(7, 91);
        lblGartatroRestaurantesCaption.Margin = new Padding(3, 3, 3, 0);
        lblGartatroRestaurantesCaption.Name = "lblGartatroRestaurantesCaption";
        lblGartatroRestaurantesCaption.Size = new Size(78, 15);
        lblGartatroRestaurantesCaption.TabIndex = 4;
        lblGartatroRestaurantesCaption.Text = "Restaurantes";
        // 
        // lblGartatroRestaurantesPlaceholder
        // 
        lblGartatroRestaurantesPlaceholder.AutoSize = true;
        lblGartatroRestaurantesPlaceholder.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblGartatroRestaurantesPlaceholder.ForeColor = Color.FromArgb(138, 144, 149);
        lblGartatroRestaurantesPlaceholder.Location = new Point(7, 106);
        lblGartatroRestaurantesPlaceholder.Margin = new Padding(3, 0, 3, 8);
        lblGartatroRestaurantesPlaceholder.MaximumSize = new Size(390, 0);
        lblGartatroRestaurantesPlaceholder.Name = "lblGartatroRestaurantesPlaceholder";
        lblGartatroRestaurantesPlaceholder.Size = new Size(17, 19);
        lblGartatroRestaurantesPlaceholder.TabIndex = 5;
        lblGartatroRestaurantesPlaceholder.Text = "—";
        // 
        // grpSeleccionTrabajo
        // 
        grpSeleccionTrabajo.BackColor = Color.White;
        grpSeleccionTrabajo.Controls.Add(tblSeleccion);
        grpSeleccionTrabajo.Dock = DockStyle.Bottom;
        grpSeleccionTrabajo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        grpSeleccionTrabajo.Location = new Point(8, 350);
        grpSeleccionTrabajo.Name = "grpSeleccionTrabajo";
        grpSeleccionTrabajo.Padding = new Padding(10, 6, 10, 6);
        grpSeleccionTrabajo.Size = new Size(972, 88);
        grpSeleccionTrabajo.TabIndex = 2;
        grpSeleccionTrabajo.TabStop = false;
        grpSeleccionTrabajo.Text = "  Configuración de trabajo  ";
        // 
        // tblSeleccion
        // 
        tblSeleccion.ColumnCount = 6;
        tblSeleccion.ColumnStyles.Add(new ColumnStyle());
        tblSeleccion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        tblSeleccion.ColumnStyles.Add(new ColumnStyle());
        tblSeleccion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        tblSeleccion.ColumnStyles.Add(new ColumnStyle());
        tblSeleccion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
        tblSeleccion.Controls.Add(lblSelCodigoLocal, 0, 0);
        tblSeleccion.Controls.Add(cboCodigoLocal, 1, 0);
        tblSeleccion.Controls.Add(lblSelEmpresa, 2, 0);
        tblSeleccion.Controls.Add(cboEmpresa, 3, 0);
        tblSeleccion.Controls.Add(lblSelRestaurante, 4, 0);
        tblSeleccion.Controls.Add(cboRestaurante, 5, 0);
        tblSeleccion.Controls.Add(lblSeleccionHint, 0, 1);
        tblSeleccion.Dock = DockStyle.Fill;
        tblSeleccion.Font = new Font("Segoe UI", 9F);
        tblSeleccion.Location = new Point(10, 22);
        tblSeleccion.Name = "tblSeleccion";
        tblSeleccion.RowCount = 2;
        tblSeleccion.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tblSeleccion.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        tblSeleccion.Size = new Size(952, 56);
        tblSeleccion.TabIndex = 0;
        // 
        // lblSelCodigoLocal
        // 
        lblSelCodigoLocal.Anchor = AnchorStyles.Left;
        lblSelCodigoLocal.AutoSize = true;
        lblSelCodigoLocal.Location = new Point(3, 6);
        lblSelCodigoLocal.Name = "lblSelCodigoLocal";
        lblSelCodigoLocal.Size = new Size(74, 15);
        lblSelCodigoLocal.TabIndex = 0;
        lblSelCodigoLocal.Text = "CodigoLocal";
        // 
        // cboCodigoLocal
        // 
        cboCodigoLocal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cboCodigoLocal.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCodigoLocal.FormattingEnabled = true;
        cboCodigoLocal.Location = new Point(83, 3);
        cboCodigoLocal.Name = "cboCodigoLocal";
        cboCodigoLocal.Size = new Size(200, 23);
        cboCodigoLocal.TabIndex = 1;
        // 
        // lblSelEmpresa
        // 
        lblSelEmpresa.Anchor = AnchorStyles.Left;
        lblSelEmpresa.AutoSize = true;
        lblSelEmpresa.Location = new Point(289, 6);
        lblSelEmpresa.Name = "lblSelEmpresa";
        lblSelEmpresa.Size = new Size(52, 15);
        lblSelEmpresa.TabIndex = 2;
        lblSelEmpresa.Text = "Empresa";
        // 
        // cboEmpresa
        // 
        cboEmpresa.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cboEmpresa.DropDownStyle = ComboBoxStyle.DropDownList;
        cboEmpresa.FormattingEnabled = true;
        cboEmpresa.Location = new Point(347, 3);
        cboEmpresa.Name = "cboEmpresa";
        cboEmpresa.Size = new Size(200, 23);
        cboEmpresa.TabIndex = 3;
        // 
        // lblSelRestaurante
        // 
        lblSelRestaurante.Anchor = AnchorStyles.Left;
        lblSelRestaurante.AutoSize = true;
        lblSelRestaurante.Location = new Point(553, 6);
        lblSelRestaurante.Name = "lblSelRestaurante";
        lblSelRestaurante.Size = new Size(69, 15);
        lblSelRestaurante.TabIndex = 4;
        lblSelRestaurante.Text = "Restaurante";
        // 
        // cboRestaurante
        // 
        cboRestaurante.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cboRestaurante.DropDownStyle = ComboBoxStyle.DropDownList;
        cboRestaurante.FormattingEnabled = true;
        cboRestaurante.Location = new Point(628, 3);
        cboRestaurante.Name = "cboRestaurante";
        cboRestaurante.Size = new Size(321, 23);
        cboRestaurante.TabIndex = 5;
        // 
        // lblSeleccionHint
        // 
        tblSeleccion.SetColumnSpan(lblSeleccionHint, 6);
        lblSeleccionHint.AutoSize = false;
        lblSeleccionHint.Dock = DockStyle.Fill;
        lblSeleccionHint.ForeColor = Color.FromArgb(138, 144, 149);
        lblSeleccionHint.Location = new Point(3, 30);
        lblSeleccionHint.Name = "lblSeleccionHint";
        lblSeleccionHint.Size = new Size(946, 24);
        lblSeleccionHint.TabIndex = 6;
        lblSeleccionHint.Text = "Testee SQL y API (OK) y seleccione con qué local / empresa / restaurante trabajar.";
        lblSeleccionHint.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // pnlFooter
        // 
        pnlFooter.Controls.Add(rtbResults);
        pnlFooter.Controls.Add(pnlButtons);
        pnlFooter.Dock = DockStyle.Bottom;
        pnlFooter.Location = new Point(8, 438);
        pnlFooter.Name = "pnlFooter";
        pnlFooter.Size = new Size(972, 132);
        pnlFooter.TabIndex = 1;
        // 
        // rtbResults
        // 
        rtbResults.BackColor = Color.White;
        rtbResults.BorderStyle = BorderStyle.FixedSingle;
        rtbResults.Dock = DockStyle.Fill;
        rtbResults.Font = new Font("Consolas", 9F);
        rtbResults.Location = new Point(0, 40);
        rtbResults.Name = "rtbResults";
        rtbResults.ReadOnly = true;
        rtbResults.ScrollBars = RichTextBoxScrollBars.Vertical;
        rtbResults.Size = new Size(972, 92);
        rtbResults.TabIndex = 1;
        rtbResults.Text = "";
        // 
        // pnlButtons
        // 
        pnlButtons.Controls.Add(btnTestSql);
        pnlButtons.Controls.Add(btnTestApi);
        pnlButtons.Controls.Add(btnTestAll);
        pnlButtons.Dock = DockStyle.Top;
        pnlButtons.Location = new Point(0, 0);
        pnlButtons.Name = "pnlButtons";
        pnlButtons.Padding = new Padding(0, 2, 0, 6);
        pnlButtons.Size = new Size(972, 40);
        pnlButtons.TabIndex = 0;
        // 
        // btnTestSql
        // 
        btnTestSql.Location = new Point(3, 5);
        btnTestSql.Name = "btnTestSql";
        btnTestSql.Size = new Size(108, 30);
        btnTestSql.TabIndex = 0;
        btnTestSql.Text = "Testear SQL";
        btnTestSql.UseVisualStyleBackColor = true;
        btnTestSql.Click += btnTestSql_Click;
        // 
        // btnTestApi
        // 
        btnTestApi.Location = new Point(117, 5);
        btnTestApi.Name = "btnTestApi";
        btnTestApi.Size = new Size(108, 30);
        btnTestApi.TabIndex = 1;
        btnTestApi.Text = "Testear API";
        btnTestApi.UseVisualStyleBackColor = true;
        btnTestApi.Click += btnTestApi_Click;
        // 
        // btnTestAll
        // 
        btnTestAll.Location = new Point(231, 5);
        btnTestAll.Name = "btnTestAll";
        btnTestAll.Size = new Size(120, 30);
        btnTestAll.TabIndex = 2;
        btnTestAll.Text = "Testear Todo";
        btnTestAll.UseVisualStyleBackColor = true;
        btnTestAll.Click += btnTestAll_Click;
        // 
        // ConnectionForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(244, 244, 244);
        Controls.Add(tblCards);
        Controls.Add(grpSeleccionTrabajo);
        Controls.Add(pnlFooter);
        Font = new Font("Segoe UI", 9F);
        Name = "ConnectionForm";
        Padding = new Padding(8);
        Size = new Size(988, 578);
        tblCards.ResumeLayout(false);
        grpSql.ResumeLayout(false);
        tblSql.ResumeLayout(false);
        tblSql.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)numSqlPort).EndInit();
        pnlSqlOptions.ResumeLayout(false);
        pnlSqlOptions.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)numSqlTimeout).EndInit();
        grpCliente.ResumeLayout(false);
        tblCliente.ResumeLayout(false);
        tblCliente.PerformLayout();
        pnlLocalesScroll.ResumeLayout(false);
        pnlLocalesScroll.PerformLayout();
        flpLocales.ResumeLayout(false);
        flpLocales.PerformLayout();
        grpGartatro.ResumeLayout(false);
        tblGartatro.ResumeLayout(false);
        tblGartatro.PerformLayout();
        pnlOptions.ResumeLayout(false);
        pnlOptions.PerformLayout();
        grpGartatroDestino.ResumeLayout(false);
        pnlGartatroDestinoScroll.ResumeLayout(false);
        pnlGartatroDestinoScroll.PerformLayout();
        flpGartatroDestino.ResumeLayout(false);
        flpGartatroDestino.PerformLayout();
        pnlFooter.ResumeLayout(false);
        pnlButtons.ResumeLayout(false);
        grpSeleccionTrabajo.ResumeLayout(false);
        tblSeleccion.ResumeLayout(false);
        tblSeleccion.PerformLayout();
        ResumeLayout(false);
    }
}

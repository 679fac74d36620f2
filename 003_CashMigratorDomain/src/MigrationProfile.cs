using System.Collections.Generic;

namespace CashMigrator.Domain;

/// <summary>
/// Configuracion de conexion y ejecucion de la migracion de catalogos.
/// </summary>
public sealed class MigrationProfile
{
    public string SqlServer { get; set; } = string.Empty;

    /// <summary>
    /// Default SQL Server port.
    /// </summary>
    public int SqlPort { get; set; } = 1433;

    public string SqlUser { get; set; } = string.Empty;

    public string SqlPassword { get; set; } = string.Empty;

    /// <summary>
    /// Names of the two source databases read from the same server.
    /// </summary>
    public string DatosDatabase { get; set; } = "Datos";

    public string ConfigDatabase { get; set; } = "Config";

    public bool EncryptConnection { get; set; } = false;

    public bool TrustServerCertificate { get; set; }

    /// <summary>Timeout SQL en segundos (comandos/consultas SqlCommand.CommandTimeout).</summary>
    public int SqlTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Local default address. It must be changed for any remote back-office.
    /// </summary>
    public string GartatroBaseUrl { get; set; } = "http://127.0.0.1:81/ViewOffice";

    public string JalvoTixKey { get; set; } = string.Empty;

    /// <summary>
    /// Códigos de empresa y restaurante de Gartatro; solo se carga el catálogo de esa empresa.
    /// </summary>
    public int GartatroEmpresa { get; set; } = 1;

    public int GartatroRestaurante { get; set; } = 1;

    /// <summary>
    /// Código numérico de la filial del POS Cash (<c>CodigoLocal</c>).
    /// </summary>
    public int CodigoLocal { get; set; }

    public int HttpTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Upper bound on parallel requests to the back-office.
    /// </summary>
    public int MaxConcurrency { get; set; } = 2;

    public bool AllowInvalidTlsCertificate { get; set; }

    /// <summary>True por defecto: se simulan POST/PUT salvo que el usuario quite el check.</summary>
    public bool SimulationMode { get; set; } = true;

    /// <summary>Test tenant: enables the low-risk Gartatro write probe.</summary>
    public bool AllowWriteProbe { get; set; }

    /// <summary>
    /// Defaults to Production, so the write probe stays off unless Test is chosen.
    /// </summary>
    public MigrationEnvironment Environment { get; set; } = MigrationEnvironment.Production;

    /// <summary>Perfiles ComboDefinicionProfile (<c>formatos_definidos</c>); valores por defecto en <see cref="FormatoDefinicionDefaults"/>.</summary>
    public List<FormatoDefinicionProfileRow> FormatosDefinidos { get; set; } = new();

    /// <summary>Etiqueta corta para mostrar (p. ej. logs).</summary>
    public string SessionLabel => $"Local-{CodigoLocal}";

    /// <summary>
    /// Nombres para pantallas de operación.
    /// </summary>
    public string? GartatroEmpresaNombre { get; set; }

    public string? GartatroRestauranteNombre { get; set; }
}

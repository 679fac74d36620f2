/*
 * Interfaces that the application services depend on, each implemented outside this code: a
 * journal of migration runs, an HTTP client for the back-office API, connection tests for the API
 * and the two source databases, readers for the source tables, and a protector for stored secrets.
 * A migration step reads rows through a reader, sends them through the API client, and records the
 * run and each item's outcome in the journal. Every read and send takes the session's
 * MigrationProfile as an argument. None of these interfaces keeps a profile of its own.
 */
using CashMigrator.Domain;

namespace CashMigrator.Application.Abstractions;

/// <summary>
/// Run journal. Every member of the SQLite implementation opens its own connection.
/// </summary>
public interface IMigrationJournal
{
    string DatabasePath { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a run and returns it. Callers keep its Id for the later Save and Complete calls. The
    /// mode is free text; the Mesa step passes "MesaSimulation" or "MesaWrite".
    /// </summary>
    Task<MigrationRun> CreateRunAsync(string profileName, int codigoLocal, string mode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The Mesa step calls this once with Failed when any item failed, otherwise with Completed. On
    /// an exception it calls it with Failed and CancellationToken.None.
    /// </summary>
    Task CompleteRunAsync(Guid runId, MigrationRunStatus status, CancellationToken cancellationToken = default);

    Task SaveApiCapabilitiesAsync(Guid runId, IEnumerable<ApiCapabilityEntry> entries, CancellationToken cancellationToken = default);

    Task SaveValidationIssuesAsync(Guid runId, IEnumerable<ValidationIssue> issues, CancellationToken cancellationToken = default);

    /// <summary>
    /// Receives one record per planned item, including Simulated and Failed ones.
    /// </summary>
    Task SaveKeyMappingsAsync(Guid runId, IEnumerable<KeyMappingRecord> mappings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most take runs, 200 unless the caller passes another number.
    /// </summary>
    Task<IReadOnlyList<MigrationRun>> GetRunsAsync(int take = 200, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<KeyMappingRecord>> GetKeyMappingsAsync(Guid runId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ValidationIssue>> GetValidationIssuesAsync(Guid runId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ApiCapabilityEntry>> GetApiCapabilitiesAsync(Guid runId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Back-office HTTP API. Non-success answers are returned, not thrown.
/// </summary>
public interface IJalvoTixClient
{
    /// <summary>
    /// The profile is passed on each call rather than held by the client. relativePath is a path
    /// such as "/api/ElementoGestion/Mesa/{empresa}/{restaurante}/{sala}/{mesa}". GET calls pass a
    /// null body. Callers branch on StatusCode and Body, because failures do not throw.
    /// </summary>
    Task<JalvoTixResponse> SendAsync(
        MigrationProfile profile,
        HttpMethod method,
        string relativePath,
        string? body = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Plain result of one API call: status code plus body text, with an empty body by default.
/// </summary>
public sealed class JalvoTixResponse
{
    public int StatusCode { get; init; }

    public string Body { get; init; } = string.Empty;

    /// <summary>
    /// Only 200 to 299 inclusive count as success. 204 is success; 404 and 401 are not.
    /// </summary>
    public bool IsSuccessStatusCode => StatusCode is >= 200 and <= 299;
}

/// <summary>
/// Connection test for the API, used by the Conexión screen's preflight.
/// </summary>
public interface IGartatroPreflightService
{
    Task<ConnectionTestResult> TestApiAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// Tests the two source databases: Datos lists the locales, Config gives the client.
/// </summary>
public interface ISqlPreflightService
{
    /// <summary>
    /// Tests the Datos database, which is where the list of locales comes from.
    /// </summary>
    Task<ConnectionTestResult> TestDatosAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<ConnectionTestResult> TestConfigAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// Registration marker only: the readers call the implementation's static factory methods.
/// </summary>
public interface ISqlConnectionFactory
{
}

/// <summary>
/// Source for the Preanálisis screen: row counts per module, plus integrity problems found in the
/// source data.
/// </summary>
public interface ISourceInventoryReader
{
    Task<IReadOnlyList<ModuleInventory>> GetModuleCountsAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ValidationIssue>> GetIntegrityIssuesAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// One read per source table or query, each returning finished rows for the profile's databases.
/// The Mesa step, for example, uses only ReadMesasPlanoAsync.
/// </summary>
public interface ICatalogSourceReader
{
    Task<IReadOnlyList<FamMayorSourceRow>> ReadFamMayorAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FamiliaSourceRow>> ReadFamiliasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticuloSourceRow>> ReadArticulosAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImpresoraSourceRow>> ReadImpresorasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EmpleadoSourceRow>> ReadEmpleadosAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EmpleadoPermiSourceRow>> ReadEmpleadoPermisAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GrupoTarifaSourceRow>> ReadGrupoTarifasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticuloCodigoBarrasSourceRow>> ReadArticuloCodigosBarrasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GrupoArticuloSourceRow>> ReadGruposArticuloAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GrupoArticuloDetalleSourceRow>> ReadGruposArticuloDetalleAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GrupoModificadorSourceRow>> ReadGruposModificadorAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GrupoModificadorDetalleSourceRow>> ReadGruposModificadorDetalleAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlanoSalaSourceRow>> ReadPlanosSalaAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImprePedidoPvSourceRow>> ReadImprePedidosPuntoVentaAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImprePedidoTipoPlatoImpresoraSourceRow>> ReadImprePedidosTipoPlatoImpresoraAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MesaPlanoSourceRow>> ReadMesasPlanoAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImpreFacturaRangoSourceRow>> ReadImpreFacturasPedirPersonasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ImpreFisicaSourceRow>> ReadImpreFisicasAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a nullable string, so callers handle the case with no name.
    /// </summary>
    Task<string?> ReadNombreClienteAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClienteTicketSourceRow>> ReadClientesTicketAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ClienteEnCuentaSourceRow>> ReadClientesEnCuentaAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeliveryClienteSourceRow>> ReadDeliveryClientesAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticuloComboSourceRow>> ReadArticuloCombosAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticuloComboGrupoCombinadoSourceRow>> ReadArticuloComboGruposCombinadoAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ArticuloMenuSourceRow>> ReadArticulosMenuAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<int> ReadMaxExtraCodigoAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MvtDescSourceRow>> ReadMvtDescAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a single nullable row, unlike the list reads.
    /// </summary>
    Task<CabPieFacturaSourceRow?> ReadCabPieFacturaCodigo1Async(MigrationProfile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable, unlike ReadMaxExtraCodigoAsync, so callers handle a missing value.
    /// </summary>
    Task<int?> ReadMaxClienteTicketCodigoAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads the sections that still need manual follow-up after a migration, plus the client code and
/// name, either of which may be null.
/// </summary>
public interface IManualFollowUpSourceReader
{
    Task<IReadOnlyList<ManualFollowUpSectionResult>> ReadAllAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    Task<(int? CodigoCliente, string? NombreCliente)> ReadClienteInfoAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// LastSessionStore calls Protect on the SQL password and the API key before every save, and
/// Unprotect after every load. Text written by Protect must therefore be readable by Unprotect on
/// the same machine and account.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plainText);

    string Unprotect(string protectedText);
}

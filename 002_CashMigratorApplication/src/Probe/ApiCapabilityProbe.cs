using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Reports;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Probe;

/// <summary>
/// Probes the back-office resources the migration steps write to. Reads list each resource
/// (<c>{recurso}/all?limit=0</c>, as the connection test does for Empresa and Restaurante); the
/// write probe creates, updates and deletes one client type, only in a Test environment that
/// allows it.
/// </summary>
public sealed class ApiCapabilityProbe
{
    /// <summary>
    /// Resources under <c>/api/ElementoGestion/</c> written by steps 1 to 21, in step order.
    /// </summary>
    public static IReadOnlyList<string> Resources { get; } = new[]
    {
        "IVA", "TipoCliente", "Restaurante", "TipoEmpleado", "Empleado", "SeccionVenta", "Familia", "Subfamilia",
        "TipoPlato", "GrupoTarifas", "Articulo", "Articulo/CodigoEAN", "FrontOffice/Grupo", "FrontOffice/Macrogrupo",
        "FrontOffice/Macrogrupo/Grupo", "FrontOffice/Desglose", "Modificador/Grupo", "Articulo/GrupoCombinado",
        "Modificador", "GrupoCombinado/Articulo", "Modificador/Grupo/Desglose", "Subfamilia/Modificador", "Formato",
        "Articulo/Formato", "Articulo/GrupoCombinado/Articulo", "Sala", "PuntoVenta", "Mesa", "FrontOffice/PosicionMesa",
        "Cliente", "ConceptoEntradaSalida", "FrontOffice/ConfiguracionCabeceraPieTicket", "Gestion/Impresora",
        "TipoPlato/Impresora",
    };

    /// <summary>
    /// Client type code used by the write probe; far above the fixed types 1 to 3 the migration writes.
    /// </summary>
    public const int WriteProbeCodigo = 999;

    private readonly IJalvoTixClient _apiClient;
    private readonly ILogger<ApiCapabilityProbe> _logger;

    public ApiCapabilityProbe(IJalvoTixClient apiClient, ILogger<ApiCapabilityProbe> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<ApiCapabilityReport> ProbeAsync(
        MigrationProfile profile,
        bool includeWriteProbe,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }

        var entries = new List<ApiCapabilityEntry>();
        foreach (var resource in Resources)
        {
            entries.Add(await ProbeAsync(profile, HttpMethod.Get, $"/api/ElementoGestion/{resource}/all?limit=0", null, cancellationToken));
        }

        var report = new ApiCapabilityReport { GeneratedAtUtc = DateTime.UtcNow };
        var writePath = $"/api/ElementoGestion/TipoCliente/{profile.GartatroEmpresa}/{WriteProbeCodigo}";
        if (includeWriteProbe)
        {
            // MigrationProfile: the write probe belongs to a test tenant, so both settings must allow it.
            if (profile.AllowWriteProbe && profile.Environment == MigrationEnvironment.Test)
            {
                report.WriteProbeExecuted = true;
                await ProbeWritesAsync(profile, writePath, entries, cancellationToken);
            }
            else
            {
                entries.Add(new ApiCapabilityEntry
                {
                    ResourcePath = writePath,
                    HttpMethod = HttpMethod.Post.Method,
                    Status = ApiCapabilityStatus.SemanticsUnknown,
                    Notes = "Sondeo de escritura no ejecutado: requiere entorno Test y permitir sondeo de escritura.",
                });
            }
        }

        report.Entries = entries;
        return report;
    }

    /// <summary>
    /// Writes the report as JSON to <see cref="CashMigratorPaths.ReportsDirectory"/> and returns its path.
    /// </summary>
    public static Task<string> ExportReportAsync(ApiCapabilityReport report) =>
        ReportExporter.WriteAsync(
            $"CapacidadesAPI_{DateTime.Now:yyyyMMdd_HHmmss}.json",
            JsonSerializer.Serialize(report, ReportExporter.JsonOptions),
            CancellationToken.None);

    /// <summary>
    /// POST, PUT and DELETE on a probe client type that must not exist beforehand, so no real data
    /// is touched. PUT and DELETE run only after the POST created it.
    /// </summary>
    private async Task ProbeWritesAsync(
        MigrationProfile profile,
        string path,
        List<ApiCapabilityEntry> entries,
        CancellationToken cancellationToken)
    {
        var existing = await ProbeAsync(profile, HttpMethod.Get, path, null, cancellationToken);
        if (existing.HttpStatus is not 404)
        {
            existing.Status = ApiCapabilityStatus.SemanticsUnknown;
            existing.Notes = $"Sondeo de escritura no ejecutado: {path} no está libre (HTTP {existing.HttpStatus?.ToString() ?? "sin respuesta"}).";
            entries.Add(existing);
            return;
        }

        var body = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = WriteProbeCodigo,
            ["situacion"] = "A",
            ["nombre"] = "CashMigrator sondeo",
            ["bloq"] = 1,
        };
        var created = await ProbeAsync(profile, HttpMethod.Post, path, JsonSerializer.Serialize(body), cancellationToken);
        entries.Add(created);
        if (created.Status != ApiCapabilityStatus.Supported)
        {
            return;
        }

        body["nombre"] = "CashMigrator sondeo (PUT)";
        entries.Add(await ProbeAsync(profile, HttpMethod.Put, path, JsonSerializer.Serialize(body), cancellationToken));
        var deleted = await ProbeAsync(profile, HttpMethod.Delete, path, null, cancellationToken);
        if (deleted.Status != ApiCapabilityStatus.Supported)
        {
            deleted.Notes += $" El tipo de cliente {WriteProbeCodigo} de sondeo queda en Gartatro; elimínelo a mano.";
        }

        entries.Add(deleted);
    }

    private async Task<ApiCapabilityEntry> ProbeAsync(
        MigrationProfile profile,
        HttpMethod method,
        string path,
        string? body,
        CancellationToken cancellationToken)
    {
        var entry = new ApiCapabilityEntry { ResourcePath = path, HttpMethod = method.Method };
        try
        {
            var response = await _apiClient.SendAsync(profile, method, path, body, cancellationToken);
            entry.HttpStatus = response.StatusCode;
            (entry.Status, entry.Notes) = response.StatusCode switch
            {
                >= 200 and <= 299 => (ApiCapabilityStatus.Supported, "Correcto."),
                404 => (ApiCapabilityStatus.Missing, "Recurso no encontrado."),
                401 or 403 => (ApiCapabilityStatus.Failed, "API key rechazada."),
                // A write refused by method on an existing resource marks it read-only.
                405 when method != HttpMethod.Get => (ApiCapabilityStatus.ReadOnly, "Método no admitido: solo lectura."),
                _ => (ApiCapabilityStatus.SemanticsUnknown, $"HTTP {response.StatusCode}: {Truncate(response.Body)}"),
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Sondeo API sin respuesta: {Method} {Path}", method.Method, path);
            entry.Status = ApiCapabilityStatus.Failed;
            entry.Notes = "Sin respuesta: " + exception.Message;
        }

        entry.ProbedAtUtc = DateTime.UtcNow;
        return entry;
    }

    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

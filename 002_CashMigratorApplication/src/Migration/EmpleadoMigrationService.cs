/*
 * Plans and sends one JSON payload per source employee to a REST resource keyed by company,
 * restaurant and employee code. PreviewAsync and ExecuteAsync both validate the profile and call
 * BuildPlanAsync. BuildPlanAsync reads employees and plan tables, derives one shared point-of-sale
 * id and builds one item per row. ExecuteAsync runs inside a journal run: it marks items skipped
 * in simulation mode or upserts them over HTTP, saves a key mapping with a payload hash for every
 * item, and closes the run. Items are changed in place, so the returned report shows their final
 * status and notes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migra empleados a /api/ElementoGestion/Empleado (GET → POST o PUT si ya existe).
/// Punto Venta por defecto: IdPVGartatro más bajo entre las mesas del plano (1 si no hay ninguno).
/// La dirección (población, provincia, CP, país) se envía en observ.
/// </summary>
public sealed class EmpleadoMigrationService
{
    /// <summary>
    /// PayloadHash is taken over this exact serialized text, so changing these options changes
    /// every stored hash even when the data is the same.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<EmpleadoMigrationService> _logger;

    public EmpleadoMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<EmpleadoMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the same items ExecuteAsync would send, but creates no journal run and makes no API
    /// call; the report carries Guid.Empty as its run id.
    /// </summary>
    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        return CreateReport(Guid.Empty, profile, items);
    }

    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the run is created, so a missing selection throws without leaving
        // a journal entry.
        EnsureSelection(profile);
        var jobName = profile.SimulationMode ? "EmpleadoSimulation" : "EmpleadoWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, jobName, cancellationToken);

        try
        {
            // The plan is built inside the try, so a failure while reading the source still closes
            // the run as Failed.
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Empleados");

                // Items with a Failed status are passed over here but still receive a key mapping
                // below.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

                // In simulation mode nothing is sent; the note built during planning is kept and
                // the simulation text is appended after it.
                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Skipped;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // For CodigoLocal 5, code 12, company 1 and restaurant 2, the keys are "5:12" and
            // "1:2:12". The Select is deferred, so hashes are computed only when the sequence is
            // enumerated.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = nameof(CatalogEntityKind.Empleado),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);
            // A single failed item marks the whole run Failed, while items that were only skipped
            // still allow Completed.
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the failure is the caller's
            // own cancellation; the exception is then rethrown unchanged.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        // Both reads finish before any item is built, and the one point-of-sale id derived from
        // the tables is applied to every employee.
        var empleados = await _sourceReader.ReadEmpleadosAsync(profile, cancellationToken);
        var mesas = await _sourceReader.ReadMesasPlanoAsync(profile, cancellationToken);
        var puntoVenta = ResolvePuntoVentaPorDefecto(mesas);

        return empleados
            .Select(row => BuildEmpleado(row, profile, puntoVenta))
            .ToList();
    }

    /// <summary>
    /// Returns the lowest positive IdPvGartatro among the plan's tables; null, zero and negative ids
    /// are ignored, and 1 is used when none remain. Example: ids {null, 0, 7, 3} give 3.
    /// </summary>
    public static int ResolvePuntoVentaPorDefecto(IEnumerable<MesaPlanoSourceRow> mesas)
    {
        var pvs = mesas
            .Where(m => m.IdPvGartatro is > 0)
            .Select(m => m.IdPvGartatro!.Value)
            .ToList();

        return pvs.Count == 0 ? 1 : pvs.Min();
    }

    private static CatalogMigrationItem BuildEmpleado(
        EmpleadoSourceRow row,
        MigrationProfile profile,
        int puntoVenta)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Empleado,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Nombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath =
                $"/api/ElementoGestion/Empleado/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Codigo}"
        };

        // Only an explicit false gives "B"; a null Activo counts as active.
        var situacion = row.Activo == false ? "B" : "A";
        // Blank parts are dropped before joining. Poblacion "Lugo", Provincia null, CPostal
        // "27001" and Pais "ES" give "Lugo, 27001, ES"; if every part is blank, the result is an
        // empty string.
        var address = string.Join(", ",
            new[] { row.Poblacion, row.Provincia, row.CPostal, row.Pais }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        // usuario repeats the name. A missing or non-positive ClaveAcceso or TarjetaId is sent as
        // an empty string, and tipo_emp falls back from Permisos to Cargo to 0.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["codigo"] = row.Codigo,
            ["situacion"] = situacion,
            ["nombre"] = row.Nombre,
            ["usuario"] = row.Nombre,
            ["password"] = row.ClaveAcceso is > 0 ? row.ClaveAcceso.Value.ToString() : "",
            ["dni"] = row.Nif ?? "",
            ["direccion"] = row.Direccion ?? "",
            ["telf"] = CompactPhone(row.Telefono),
            ["telfmovil"] = CompactPhone(row.Movil),
            ["observ"] = address,
            ["tipo_emp"] = row.Permisos ?? row.Cargo ?? 0,
            ["punto_venta"] = puntoVenta,
            ["mostrar_front"] = "S",
            ["numtarjeta"] = row.TarjetaId is > 0 ? row.TarjetaId.Value.ToString() : ""
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        // This note is the text that simulation mode appends to; any upsert outcome replaces it.
        item.Notes = $"punto_venta={puntoVenta} (PV Gartatro por defecto desde mesas).";
        return item;
    }

    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            // The GET decides the verb. A 401 or 403 stops here with no write. A successful GET
            // whose body does not look missing leads to PUT. Anything else, including a 404, leads
            // to POST.
            var get = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            if (get.StatusCode is 401 or 403)
            {
                item.HttpStatus = get.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar Empleado.";
                return;
            }

            if (get.IsSuccessStatusCode && !LooksLikeMissing(get.Body))
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                // HttpStatus takes the status of the write request, so a failed PUT is reported
                // with its own code rather than the GET's.
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = "Empleado ya existía; actualizado (PUT).";
                    return;
                }

                item.Status = MigrationItemStatus.Failed;
                // A failed PUT is final here; the item is not retried with POST.
                item.Notes = $"PUT falló HTTP {put.StatusCode}: {Truncate(put.Body)}";
                return;
            }

            var post = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = post.StatusCode;
            if (post.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "Empleado creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {post.StatusCode}: {Truncate(post.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any exception becomes an item failure with its message as the note. The only
            // exception is an OperationCanceledException raised while this token is cancelled: the
            // filter lets it propagate, so ExecuteAsync closes the run as Failed.
            _logger.LogWarning(ex, "Error migrando Empleado {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    private static bool LooksLikeMissing(string? body)
    {
        // A blank body counts as present, so a successful GET with no body leads to a PUT;
        // otherwise a case-insensitive "No existe" anywhere in the body means missing.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(Guid runId, MigrationProfile profile, IReadOnlyList<CatalogMigrationItem> items) =>
        new()
        {
            RunId = runId,
            GeneratedAtUtc = DateTime.UtcNow,
            SimulationMode = profile.SimulationMode,
            CodigoLocal = profile.CodigoLocal,
            GartatroEmpresa = profile.GartatroEmpresa,
            Items = items
        };

    private static void EnsureSelection(MigrationProfile profile)
    {
        // The checks run in order, and the first unmet one throws with a message that points to
        // the connection settings.
        if (profile.CodigoLocal <= 0)
        {
            throw new InvalidOperationException("Seleccione un CodigoLocal en la pestaña Conexión.");
        }

        if (profile.GartatroEmpresa <= 0)
        {
            throw new InvalidOperationException("Seleccione una Empresa Gartatro en la pestaña Conexión.");
        }

        if (profile.GartatroRestaurante <= 0)
        {
            throw new InvalidOperationException("Seleccione un Restaurante Gartatro en la pestaña Conexión.");
        }

        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters from the SHA-256 of the payload's UTF-8 bytes.
    /// </summary>
    private static string ComputeHash(string payload) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Removes every whitespace character, not only the ends, so "612 34 56" becomes "6123456";
    /// null or blank gives an empty string.
    /// </summary>
    private static string CompactPhone(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var clean = value.Trim();
        // The text is trimmed before it is measured; a 200-character body becomes its first 180
        // characters plus an ellipsis.
        return clean.Length <= max ? clean : clean[..max] + "…";
    }
}

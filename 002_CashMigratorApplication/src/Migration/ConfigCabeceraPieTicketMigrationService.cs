/*
 * Migrates the ticket header and footer texts of one configuration row (CfCabPieFactura Codigo=1)
 * to the Gartatro API, one API line per idOrden from 1 to 11. BuildPlanAsync reads the row through
 * the source reader and expands it into items, each with a resource path and a JSON payload.
 * PreviewAsync only returns that plan. ExecuteAsync opens a journal run, then marks each item
 * Planned (simulation) or upserts it through UpsertAsync with GET, then PUT or POST. It then
 * stores one key mapping per item, with a SHA-256 hash of the payload, and closes the run as
 * Completed or Failed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migración de ConfigCabeceraPieTicket: Config (CfCabPieFactura Codigo=1) → Gartatro (API).
/// </summary>
public sealed class ConfigCabeceraPieTicketMigrationService
{
    /// <summary>
    /// CodigoOrigenFijo is the only source row ever read and appears in keys and notes.
    /// IdiomaPorDefecto is the language segment of every path, payload and destination key.
    /// </summary>
    public const int CodigoOrigenFijo = 1;
    public const int IdiomaPorDefecto = 0;
    public const int CabeceraLineasApi = 6;
    public const int PieLineasApi = 5;
    public const int PieIdOrdenInicio = 7;

    /// <summary>
    /// Payload hashes are computed over this exact serialized text, so changing these options
    /// (indentation included) changes every stored PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ConfigCabeceraPieTicketMigrationService> _logger;

    public ConfigCabeceraPieTicketMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ConfigCabeceraPieTicketMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the same plan as ExecuteAsync but sends nothing and writes no journal entry.
    /// </summary>
    public async Task<CatalogMigrationReport> PreviewAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);

        // Guid.Empty marks the report as not tied to any journal run.
        return CreateReport(Guid.Empty, profile, items);
    }

    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before CreateRunAsync, so an incomplete profile throws without leaving a
        // run in the journal.
        EnsureSelection(profile);

        var operation = profile.SimulationMode
            ? "ConfigCabeceraPieTicketSimulation"
            : "ConfigCabeceraPieTicketWrite";

        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, operation, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // The counter advances for every item, skipped or failed ones included, so
                // progress always reaches total.
                MigrationProgressReporter.Report(progress, current, total, "Cabecera/pie ticket");

                // Only a missing source row produces a Skipped item. Such items keep their status
                // and are never sent.
                if (item.Status is MigrationItemStatus.Failed or MigrationItemStatus.Skipped)
                    continue;

                // Simulation overrides the status to Planned and stops before any HTTP call,
                // including the GET probe.
                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Planned;
                    item.Notes = AppendNote(item.Notes, "Simulación: no se envió a Gartatro.");
                    continue;
                }

                // UpsertAsync records its outcome on the item itself rather than throwing, except
                // on cancellation, so one failed line does not stop the others.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // Example: CodigoLocal 12, empresa 5, restaurante 7, idOrden 3 gives SourceKey
            // "12:cabpie:1:3" and DestinationKey "5:7:3:0". The skipped placeholder maps with
            // codigo 0 and the hash of "{}".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.ConfigCabeceraPieTicket.ToString(),
                SourceKey = $"{profile.CodigoLocal}:cabpie:{CodigoOrigenFijo}:{i.DestinationCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}:{IdiomaPorDefecto}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // One failed line is enough to close the whole run as Failed.
            var finalStatus = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, finalStatus, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // No token is passed here, so a cancelled run is still closed as Failed.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Returns either a single Skipped placeholder when the row is absent, or the eleven expanded
    /// lines.
    /// </summary>
    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        var row = await _sourceReader.ReadCabPieFacturaCodigo1Async(profile, cancellationToken);
        if (row is null)
        {
            return
            [
                new CatalogMigrationItem
                {
                    EntityKind = CatalogEntityKind.ConfigCabeceraPieTicket,
                    SourceCodigo = CodigoOrigenFijo,
                    SourceDescripcion = $"CfCabPieFactura Codigo={CodigoOrigenFijo}",
                    DestinationEmpresa = profile.GartatroEmpresa,
                    DestinationCodigo = IdiomaPorDefecto,
                    ResourcePath = string.Empty,
                    PayloadJson = "{}",
                    Status = MigrationItemStatus.Skipped,
                    Notes = $"No existe CfCabPieFactura con Codigo={CodigoOrigenFijo} en BD Config."
                }
            ];
        }

        // ToList materialises the iterator once, so later status changes stay on the same item
        // objects that go into the report and mappings.
        return ExpandLines(row, profile).ToList();
    }

    /// <summary>
    /// Fixed layout: Titulo and Cabecera1–4 fill idOrden 1–5, Pie1–4 fill 7–10. The two merged
    /// pairs (Cabecera5+6, Pie5+6) take 6 and 11, so 12 source fields become 11 API lines.
    /// </summary>
    private static IEnumerable<CatalogMigrationItem> ExpandLines(CabPieFacturaSourceRow row, MigrationProfile profile)
    {
        yield return BuildLineItem(profile, 1, NormalizeTextoLinea(row.Titulo), "Titulo → idOrden=1", row.Titulo);
        yield return BuildLineItem(profile, 2, NormalizeTextoLinea(row.Cabecera1), "Cabecera1 → idOrden=2", row.Cabecera1);
        yield return BuildLineItem(profile, 3, NormalizeTextoLinea(row.Cabecera2), "Cabecera2 → idOrden=3", row.Cabecera2);
        yield return BuildLineItem(profile, 4, NormalizeTextoLinea(row.Cabecera3), "Cabecera3 → idOrden=4", row.Cabecera3);
        yield return BuildLineItem(profile, 5, NormalizeTextoLinea(row.Cabecera4), "Cabecera4 → idOrden=5", row.Cabecera4);
        // Merged lines pass null as origenHash and give both raw parts instead, so the '#' note
        // can check each part.
        yield return BuildLineItem(
            profile,
            6,
            ConcatLineas(row.Cabecera5, row.Cabecera6),
            "Cabecera5+Cabecera6 → idOrden=6",
            null,
            [row.Cabecera5, row.Cabecera6]);

        yield return BuildLineItem(profile, 7, NormalizeTextoLinea(row.Pie1), "Pie1 → idOrden=7", row.Pie1);
        yield return BuildLineItem(profile, 8, NormalizeTextoLinea(row.Pie2), "Pie2 → idOrden=8", row.Pie2);
        yield return BuildLineItem(profile, 9, NormalizeTextoLinea(row.Pie3), "Pie3 → idOrden=9", row.Pie3);
        yield return BuildLineItem(profile, 10, NormalizeTextoLinea(row.Pie4), "Pie4 → idOrden=10", row.Pie4);
        yield return BuildLineItem(
            profile,
            11,
            ConcatLineas(row.Pie5, row.Pie6),
            "Pie5+Pie6 → idOrden=11",
            null,
            [row.Pie5, row.Pie6]);
    }

    /// <summary>
    /// Example: empresa 5, restaurante 7, idOrden 3 gives ResourcePath
    /// ".../ConfiguracionCabeceraPieTicket/5/7/3/0". ParentCodigo and DestinationCodigo both carry
    /// the idOrden.
    /// </summary>
    private static CatalogMigrationItem BuildLineItem(
        MigrationProfile profile,
        int idOrden,
        string textoNorm,
        string noteDetalle,
        string? origenHash,
        IReadOnlyList<string?>? hashParts = null)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ConfigCabeceraPieTicket,
            SourceCodigo = CodigoOrigenFijo,
            SourceDescripcion = string.IsNullOrEmpty(textoNorm) ? $"(idOrden {idOrden} vacía)" : textoNorm,
            ParentCodigo = idOrden,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = idOrden,
            ResourcePath = $"/api/ElementoGestion/FrontOffice/ConfiguracionCabeceraPieTicket/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{idOrden}/{IdiomaPorDefecto}",
            Notes = $"Origen=CfCabPieFactura.Codigo={CodigoOrigenFijo}. {noteDetalle}, idioma={IdiomaPorDefecto}."
        };

        // A '#' source value is already turned into empty text by NormalizeTextoLinea. These
        // checks only add a note explaining why the line is blank or shorter.
        if (hashParts is not null && hashParts.Any(p => string.Equals(p?.Trim(), "#", StringComparison.Ordinal)))
            item.Notes = AppendNote(item.Notes, "Parte '#' (salto Central Cash) omitida al concatenar.");
        else if (string.Equals(origenHash?.Trim(), "#", StringComparison.Ordinal))
            item.Notes = AppendNote(item.Notes, "Origen '#' (salto de línea Central Cash) → Texto vacío.");

        // Keys are written exactly as given here. Texto may be an empty string, which still sends
        // the line and clears it on the API.
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["idOrden"] = idOrden,
            ["idioma"] = IdiomaPorDefecto,
            ["Texto"] = textoNorm
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Example: (" Gracias ", "#") gives "Gracias", ("A", "B") gives "A B", and (null, "#") gives
    /// "".
    /// </summary>
    private static string ConcatLineas(params string?[] partes)
    {
        var normalizadas = partes
            .Select(NormalizeTextoLinea)
            .Where(p => p.Length > 0)
            .ToArray();

        return normalizadas.Length == 0 ? string.Empty : string.Join(' ', normalizadas);
    }

    /// <summary>
    /// Existence is probed with GET. A found line gets a PUT. A missing line, a failed probe, or a
    /// PUT that reports the line missing (404, 405, or a "not found" body) falls through to POST.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            var probe = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath!, null, cancellationToken);
            // Notes are replaced rather than appended here, so the origin details are lost for
            // auth failures.
            if (probe.StatusCode is 401 or 403)
            {
                item.HttpStatus = probe.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar ConfiguracionCabeceraPieTicket.";
                return;
            }

            // A 200 whose body contains a "No existe" marker counts as missing, so it goes
            // straight to POST.
            if (probe.IsSuccessStatusCode && !LooksLikeMissing(probe.Body, probe.StatusCode))
            {
                var updated = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath!, item.PayloadJson, cancellationToken);
                item.HttpStatus = updated.StatusCode;
                if (updated.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, "Línea actualizada (PUT).");
                    return;
                }

                // Any other PUT error is final. Only a missing answer is retried as a POST.
                if (!LooksLikeMissing(updated.Body, updated.StatusCode) && updated.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Failed;
                    item.Notes = AppendNote(item.Notes, $"PUT falló HTTP {updated.StatusCode}: {Truncate(updated.Body)}");
                    return;
                }
            }

            var created = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath!, item.PayloadJson, cancellationToken);
            item.HttpStatus = created.StatusCode;
            if (created.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, "Línea creada (POST).");
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = AppendNote(item.Notes, $"POST falló HTTP {created.StatusCode}: {Truncate(created.Body)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is excluded by the filter and propagates. Other exceptions,
            // including an OperationCanceledException not caused by this token, become a Failed
            // item whose notes hold only the exception message.
            _logger.LogWarning(ex, "Error migrando cabecera/pie idOrden {Orden}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// GeneratedAtUtc is taken when the report is built, after all calls in ExecuteAsync.
    /// </summary>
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

    /// <summary>
    /// All three ids must be positive and both URL and API key non-blank. Each message points the
    /// user to the Conexión tab.
    /// </summary>
    private static void EnsureSelection(MigrationProfile profile)
    {
        if (profile.CodigoLocal <= 0)
            throw new InvalidOperationException("Seleccione un CodigoLocal en la pestaña Conexión.");
        if (profile.GartatroEmpresa <= 0)
            throw new InvalidOperationException("Seleccione una Empresa Gartatro en la pestaña Conexión.");
        if (profile.GartatroRestaurante <= 0)
            throw new InvalidOperationException("Seleccione un Restaurante Gartatro en la pestaña Conexión.");
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
    }

    /// <summary>
    /// Trims, maps null to "", and maps a lone "#" to "". Example: " # " becomes "" and " Hola "
    /// becomes "Hola".
    /// </summary>
    private static string NormalizeTextoLinea(string? texto)
    {
        var raw = texto?.Trim() ?? string.Empty;
        return raw == "#" ? string.Empty : raw;
    }

    private static string AppendNote(string? notes, string value) =>
        string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    /// <summary>
    /// Status 404 or 405 alone means missing. Otherwise a blank body means present, and a non-blank
    /// body is checked for the two markers.
    /// </summary>
    private static bool LooksLikeMissing(string? body, int statusCode)
    {
        if (statusCode is 404 or 405)
            return true;

        if (string.IsNullOrWhiteSpace(body))
            return false;

        // Case-insensitive substring match, so any error text containing "no existe" anywhere
        // counts as missing.
        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
               || body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 over the UTF-8 payload text.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Example: a 200-character body is cut to its first 180 characters plus "…", while null or
    /// whitespace gives "".
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        value = value.Trim();
        return value.Length <= max ? value : value[..max] + "…";
    }
}

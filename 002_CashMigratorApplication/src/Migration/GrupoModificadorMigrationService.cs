/*
 * Migrates each source extra row into two destination records, a modifier group and a combined
 * article group, over the Gartatro API, or only plans them. PreviewAsync and ExecuteAsync both
 * validate the profile with EnsureSelection and build the item list through BuildPlanAsync.
 * ExecuteAsync then opens a journal run, sends each item through UpsertAsync or marks it DryRun in
 * simulation mode, saves one key mapping per item and closes the run. Each CatalogMigrationItem is
 * changed in place, so the returned report carries every item's final status, HTTP code and notes.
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
/// Grupos modificadores (Ca.Extra → ElementoGestion/Modificador/Grupo) y
/// grupos combinados (Articulo/GrupoCombinado cuyo código espejo lógico es Extra.Extra).
/// </summary>
public sealed class GrupoModificadorMigrationService
{
    /// <summary>
    /// Shared by both builders; the payload hash in ExecuteAsync is taken over the indented text
    /// these options produce, so changing them changes every stored PayloadHash even when no value
    /// differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<GrupoModificadorMigrationService> _logger;

    public GrupoModificadorMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<GrupoModificadorMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the plan without touching the journal or the API; Guid.Empty as RunId marks that no
    /// run exists for this report.
    /// </summary>
    public async Task<CatalogMigrationReport> PreviewAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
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
        EnsureSelection(profile);
        // The run type tells the journal whether this run wrote to the API or only simulated.
        var runType = profile.SimulationMode ? "GrupoModificadorSimulation" : "GrupoModificadorWrite";
        // The run is created before the try, so if this call throws there is no run to close and
        // the exception goes straight to the caller.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Grupos modificadores / combinados");

                // Items already in Error still count toward progress but are not sent.
                if (item.Status == MigrationItemStatus.Error)
                    continue;

                // Simulation makes no request; an existing note, such as the combined group's
                // origin note, is kept and the simulation text is appended.
                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.DryRun;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : $"{item.Notes} Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // One mapping per item; the entity kind is part of SourceKey because both items built
            // from a row share SourceCodigo. CodigoLocal 3, Extra 12 and empresa 5 give
            // 3:GruposModificadores:12 and 3:GrupoCombinado:12, both mapped to 5:12. Select is
            // lazy, so hashes are computed as the journal enumerates.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.EntityKind}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });
            // Mappings are saved for every item, DryRun and Error ones included, before the run
            // status is decided.
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // A single Error item marks the whole run Failed, though every other item was still
            // processed.
            var status = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, status, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Any exception, cancellation included, closes the run as Failed and is then rethrown
            // to the caller.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadGruposModificadorAsync(profile, cancellationToken);
        // Each row yields two items, modifier first then combined, so the list and the progress
        // total are twice the row count.
        var items = new List<CatalogMigrationItem>(rows.Count * 2);
        foreach (var row in rows)
        {
            items.Add(BuildGrupoModificador(row, profile));
            items.Add(BuildGrupoCombinado(row, profile));
        }
        return items;
    }

    private static CatalogMigrationItem BuildGrupoModificador(GrupoModificadorSourceRow row, MigrationProfile profile)
    {
        // Activo 0 maps to situacion B; any other value maps to A.
        var situacion = row.Activo is 0 ? "B" : "A";

        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GruposModificadores,
            SourceCodigo = row.Extra,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Extra,
            ResourcePath = $"/api/ElementoGestion/Modificador/Grupo/{profile.GartatroEmpresa}/{row.Extra}",
        };

        // Keys are written exactly as spelled; this is the body both PUT and POST send.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Extra,
            ["situacion"] = situacion,
            ["nombre"] = row.Descripcion,
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Same row as the modifier group, but addressed to the Articulo/GrupoCombinado path with a
    /// fixed combined-group shape; being internal, other code in the assembly can build it too.
    /// </summary>
    internal static CatalogMigrationItem BuildGrupoCombinado(GrupoModificadorSourceRow row, MigrationProfile profile)
    {
        var situacion = row.Activo is 0 ? "B" : "A";

        // The origin note set here survives a simulation or a successful upsert, since those
        // append to it, but an error replaces it.
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GrupoCombinado,
            SourceCodigo = row.Extra,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Extra,
            ResourcePath = $"/api/ElementoGestion/Articulo/GrupoCombinado/{profile.GartatroEmpresa}/{row.Extra}",
            Notes = $"Origen=Extra_Ca.Extra={row.Extra} → Articulo/GrupoCombinado.",
        };

        // tipo C and zero for min_articulos, max_articulos and bloq are the same for every row;
        // only empresa, codigo, situacion and nombre vary.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Extra,
            ["situacion"] = situacion,
            ["nombre"] = row.Descripcion,
            ["tipo"] = "C",
            ["min_articulos"] = 0,
            ["max_articulos"] = 0,
            ["bloq"] = 0,
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Probes with GET, then chooses PUT or POST; the outcome is written into the item's Status,
    /// HttpStatus and Notes rather than returned.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        var label = item.EntityLabel;
        try
        {
            var existsCheck = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                null,
                cancellationToken);

            // A rejected key ends the item as Error without attempting a write.
            if (existsCheck.StatusCode is 401 or 403)
            {
                item.HttpStatus = existsCheck.StatusCode;
                item.Status = MigrationItemStatus.Error;
                item.Notes = $"API key rechazada al consultar {label}.";
                return;
            }

            // A 2xx probe whose body does not read as missing means the record exists, so PUT; any
            // other probe result, a server error included, goes straight to POST. For a 2xx reply
            // only the body text decides, as the status check in LooksLikeMissing needs 404 or
            // 405.
            if (existsCheck.IsSuccessStatusCode && !LooksLikeMissing(existsCheck.Body, existsCheck.StatusCode))
            {
                var putResponse = await _apiClient.SendAsync(
                    profile,
                    HttpMethod.Put,
                    item.ResourcePath,
                    item.PayloadJson,
                    cancellationToken);

                item.HttpStatus = putResponse.StatusCode;
                if (putResponse.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, $"{label} actualizado (PUT).");
                    return;
                }

                // A PUT that reports the record missing falls through to POST; any other PUT
                // failure ends the item as Error with the truncated body.
                if (LooksLikeMissing(putResponse.Body, putResponse.StatusCode)
                    || putResponse.StatusCode is 404 or 405)
                {
                    // fall through to POST
                }
                else
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                    return;
                }
            }

            var postResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Post,
                item.ResourcePath,
                item.PayloadJson,
                cancellationToken);

            // Overwrites the PUT code, so after a fallback HttpStatus shows only the POST result.
            item.HttpStatus = postResponse.StatusCode;
            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, $"{label} creado (POST).");
            }
            else
            {
                item.Status = MigrationItemStatus.Error;
                item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A cancellation by the caller is not caught here and stops the run; a request that
            // times out is recorded as this item's error and the loop goes on.
            _logger.LogWarning(ex, "Error migrando {Label} {Codigo}", label, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// Joins with one space; a null or blank note yields just the new text.
    /// </summary>
    private static string AppendNote(string? notes, string value) =>
        string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    /// <summary>
    /// 404 or 405 counts as missing by itself; otherwise the body must contain No existe or
    /// ElementoNoExiste, ignoring case. A blank body with any other status is not missing.
    /// </summary>
    private static bool LooksLikeMissing(string? body, int statusCode)
    {
        if (statusCode is 404 or 405)
            return true;

        if (string.IsNullOrWhiteSpace(body))
            return false;

        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
            || body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items) =>
        new()
        {
            RunId = runId,
            GeneratedAtUtc = DateTime.UtcNow,
            SimulationMode = profile.SimulationMode,
            CodigoLocal = profile.CodigoLocal,
            GartatroEmpresa = profile.GartatroEmpresa,
            Items = items,
        };

    /// <summary>
    /// Runs before any read or journal call, so a profile lacking the local, empresa, restaurante,
    /// base URL or key throws InvalidOperationException and nothing is recorded.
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
    /// SHA-256 of the UTF-8 payload as 64 uppercase hex characters; identical payload text always
    /// gives the same hash.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Trims, then cuts to max characters plus an ellipsis: a 200-character body becomes its first
    /// 180 characters and …, and null or blank becomes empty.
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

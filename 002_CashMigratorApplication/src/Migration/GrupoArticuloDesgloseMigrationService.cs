/*
 * Links articles to groups by sending one breakdown record per source detail row to a REST
 * resource keyed by group, article, company and restaurant. The flow matches the employee service:
 * validate the profile, build items from detail rows, then, in ExecuteAsync, skip them for
 * simulation or upsert them over HTTP inside a journal run. It then saves a key mapping with a
 * payload hash per item and closes the run. Unlike the employee flow, rows whose article id does
 * not fit in an int are failed while planning, and a failed PUT that looks like a missing record
 * falls back to POST.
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
/// Asigna artículos a grupos vía API FrontOffice/Desglose (GET → POST o PUT si ya existe).
/// </summary>
public sealed class GrupoArticuloDesgloseMigrationService
{
    /// <summary>
    /// PayloadHash is computed over this serialized text, so these options determine every stored
    /// hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<GrupoArticuloDesgloseMigrationService> _logger;

    public GrupoArticuloDesgloseMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<GrupoArticuloDesgloseMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Builds the items without a journal run or HTTP calls and reports Guid.Empty as the run
        // id.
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
        var jobName = profile.SimulationMode ? "GrupoArticuloDesgloseSimulation" : "GrupoArticuloDesgloseWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, jobName, cancellationToken);

        try
        {
            // The plan is built inside the try, so a failed source read still closes the run as
            // Failed.
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Artículos en grupo");

                // Rows rejected in BuildDesglose keep their Failed status and error note; they
                // still get a key mapping and make the run Failed.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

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

            // For CodigoLocal 5, group 10, article 200, company 1 and restaurant 2, the keys are
            // "5:10:200" and "1:2:10:200", so the same article in two groups maps separately.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = nameof(CatalogEntityKind.GrupoArticuloDesglose),
                SourceKey = $"{profile.CodigoLocal}:{i.ParentCodigo}:{i.DestinationCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.ParentCodigo}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the failure be recorded even when the caller cancelled;
            // the exception is then rethrown.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        // Each detail row becomes exactly one item, in the order the reader returns them.
        var detalles = await _sourceReader.ReadGruposArticuloDetalleAsync(profile, cancellationToken);
        return detalles
            .Select(row => BuildDesglose(row, profile))
            .ToList();
    }

    private static CatalogMigrationItem BuildDesglose(
        GrupoArticuloDetalleSourceRow row,
        MigrationProfile profile)
    {
        // Integer division: Posi 35 gives orden 3 and Posi 9 gives 0. The same value serves as
        // SourceCodigo and as orden in the payload.
        var orden = row.Posi / 10;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GrupoArticuloDesglose,
            SourceCodigo = orden,
            SourceDescripcion = $"Grupo {row.Grupo} · Art {row.ArticuloId} (Posi {row.Posi})",
            ParentCodigo = row.Grupo,
            DestinationEmpresa = profile.GartatroEmpresa
        };

        // ArticuloId is range-checked before the cast, so 3000000000 fails here instead of
        // wrapping to a negative id. A failed row gets an empty path and "{}" as payload, whose
        // hash is still saved.
        if (row.ArticuloId is < 1 or > int.MaxValue)
        {
            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"ArticuloID {row.ArticuloId} no cabe en idArticulo Gartatro (int).";
            item.PayloadJson = "{}";
            item.ResourcePath = string.Empty;
            return item;
        }

        var idArticulo = (int)row.ArticuloId;
        item.DestinationCodigo = idArticulo;
        // Unlike the employee path, this one puts group and article before company and restaurant.
        item.ResourcePath =
            $"/api/ElementoGestion/FrontOffice/Desglose/{row.Grupo}/{idArticulo}/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}";

        // visible_en_tpv is "N" only for Activo 0 and "S" for any other value; online and kiosk
        // visibility are always "S".
        var visibleSn = row.Activo == 0 ? "N" : "S";
        var payload = new Dictionary<string, object?>
        {
            ["idGrupo"] = row.Grupo,
            ["idArticulo"] = idArticulo,
            ["orden"] = orden,
            ["ScanCode"] = 0,
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["visible_en_tpv"] = visibleSn,
            ["visible_en_canales_online"] = "S",
            ["visible_en_kioscos"] = "S"
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            // A 401 or 403 on the GET fails the item with no write. A successful GET that does not
            // look missing leads to PUT. A GET that fails or looks missing, such as a 404, goes
            // straight to POST.
            var get = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            if (get.StatusCode is 401 or 403)
            {
                item.HttpStatus = get.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar Desglose (artículo en grupo).";
                return;
            }

            if (get.IsSuccessStatusCode && !LooksLikeMissing(get.Body, get.StatusCode))
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                // If this PUT falls through to POST, the POST overwrites HttpStatus.
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = "Artículo en grupo ya existía; actualizado (PUT).";
                    return;
                }

                // A failed PUT is final unless its status or body says the record is missing; in
                // that case control leaves this block and reaches the POST below.
                if (!LooksLikeMissing(put.Body, put.StatusCode) && put.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Failed;
                    item.Notes = $"PUT falló HTTP {put.StatusCode}: {Truncate(put.Body)}";
                    return;
                }
            }

            var post = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            // This POST handles both records that were never found and PUTs that reported the
            // record missing.
            item.HttpStatus = post.StatusCode;
            if (post.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "Artículo en grupo creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {post.StatusCode}: {Truncate(post.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Exceptions other than this token's cancellation become an item failure with the
            // exception message as the note. Cancellation propagates, so ExecuteAsync closes the
            // run as Failed.
            _logger.LogWarning(ex, "Error migrando Desglose grupo {Grupo} art {Art}", item.ParentCodigo, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    private static bool LooksLikeMissing(string? body, int statusCode)
    {
        // 404 and 405 count as missing whatever the body says, which lets a failed PUT with those
        // codes fall back to POST.
        if (statusCode is 404 or 405)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // "ElementoNoExiste" is checked separately because it has no space and so does not contain
        // "No existe"; both matches ignore case.
        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase) ||
               body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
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
        // The checks run in order, and the first unmet one throws before any journal run is
        // created.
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
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string ComputeHash(string payload) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var clean = value.Trim();
        // Trims first, then cuts at 180 characters and appends an ellipsis.
        return clean.Length <= max ? clean : clean[..max] + "…";
    }
}

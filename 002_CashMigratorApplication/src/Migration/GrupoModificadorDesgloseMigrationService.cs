/*
 * Builds a migration plan from modifier-group detail rows and either returns it as a report
 * (preview) or sends it to the remote API (execute). Each row with a non-blank description yields
 * a modifier article item, and rows with a positive ArticuloId also yield combined-group link
 * items, one per (Extra, ArticuloId) pair. Execute opens a journal run, then marks each item
 * simulated or upserts it by GET followed by PUT or POST. It then stores a key mapping with a
 * payload hash for every item and closes the run as Failed if any item failed. Preview builds the
 * same plan but makes no journal or API calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Preview/execute de artículos modificador y vínculo en grupo combinado.
/// </summary>
public sealed class GrupoModificadorDesgloseMigrationService
{
    /// <summary>
    /// Used in the combined-group resource path, in the idDivisa payload field and in both journal
    /// keys, so changing it changes the remote identity and the recorded keys together.
    /// </summary>
    public const int DivisaPorDefecto = 2;

    /// <summary>
    /// Payloads are dictionaries, so their keys serialize exactly as written. The indented text is
    /// also what ComputeHash hashes, so changing the formatting changes every recorded PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<GrupoModificadorDesgloseMigrationService> _logger;

    public GrupoModificadorDesgloseMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<GrupoModificadorDesgloseMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Validates the profile and builds the plan, so items whose code cannot be composed already
    /// show as Failed. RunId is Guid.Empty because no journal run exists.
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
        // This label is the only thing that tells a simulation run apart from a write run in the
        // journal.
        var kind = profile.SimulationMode
            ? "GrupoModificadorDesgloseSimulation"
            : "GrupoModificadorDesgloseWrite";
        // The run is created before the plan is read, so a failure while reading source rows is
        // still recorded through the catch below.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, kind, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress counts every item, including ones skipped below, so current always
                // reaches total.
                MigrationProgressReporter.Report(progress, current, total, "Artículos modificador / combinado");

                // At this point the only Failed items are those where code composition failed.
                // They carry an empty ResourcePath and a "{}" payload, so they are never sent.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Simulated;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                // UpsertAsync records the outcome on the item itself and turns errors other than
                // caller cancellation into a Failed status, so one bad item does not stop the
                // loop.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // Combined-group items are keyed by family, article and currency, and modifier items
            // by Extra, Posi and composed code. For example, CodigoLocal 5, Extra 12 and
            // ArticuloId 450 give the source key "5:combinado:12:450:2". The Select is lazy and is
            // enumerated when the mappings are saved.
            var keyMappings = items.Select(item => new KeyMappingRecord
            {
                EntityType = item.EntityKind.ToString(),
                SourceKey = item.EntityKind == CatalogEntityKind.GrupoCombinadoArticulo
                    ? $"{profile.CodigoLocal}:combinado:{item.ParentCodigo}:{item.DestinationCodigo}:{DivisaPorDefecto}"
                    : $"{profile.CodigoLocal}:{item.ParentCodigo}:{item.SourceCodigo}:{item.DestinationCodigo}",
                DestinationKey = item.EntityKind == CatalogEntityKind.GrupoCombinadoArticulo
                    ? $"{item.DestinationEmpresa}:{item.ParentCodigo}:{item.DestinationCodigo}:{DivisaPorDefecto}"
                    : $"{item.DestinationEmpresa}:{item.DestinationCodigo}",
                PayloadHash = ComputeHash(item.PayloadJson),
                Status = item.Status,
                Notes = item.Notes,
            });

            // Mappings are saved for every item, including failed and simulated ones.
            await _journal.SaveKeyMappingsAsync(run.Id, keyMappings, cancellationToken);
            // Simulated items do not count as failures, so a simulation run completes unless
            // composition failed for some row.
            var hasFailures = items.Any(i => i.Status == MigrationItemStatus.Failed);
            await _journal.CompleteRunAsync(
                run.Id,
                hasFailures ? MigrationRunStatus.Failed : MigrationRunStatus.Completed,
                cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Uses CancellationToken.None so the run is still closed when the caller's token has
            // already been cancelled.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        // Rows with a blank description are dropped before either kind of item is built.
        var rows = (await _sourceReader.ReadGruposModificadorDetalleAsync(profile, cancellationToken))
            .Where(row => !string.IsNullOrWhiteSpace(row.Descripcion))
            .ToList();

        // Modifier items come first and combined-group links are appended after them, which is
        // also the order ExecuteAsync sends them in.
        var items = rows.Select(row => BuildArticuloModificador(row, profile)).ToList();
        items.AddRange(BuildGrupoCombinadoArticulos(rows, profile));
        return items;
    }

    /// <summary>
    /// Vínculo en grupo combinado (Extra_Cu), payload flat (no sub-objeto articulo).
    /// Origen: filas con ArticuloID no nulo. Familia=Extra; Orden=Posi/10.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildGrupoCombinadoArticulos(
        IEnumerable<GrupoModificadorDetalleSourceRow> rows,
        MigrationProfile profile)
    {
        // Maps (Extra, ArticuloId) to the row with the lowest Orden seen so far, so each article
        // is linked to a family only once.
        var seen = new Dictionary<(int Familia, int ArticuloId), (GrupoModificadorDetalleSourceRow Row, int Orden)>();

        foreach (var row in rows)
        {
            // Skips null, zero and negative ids, and ids too large to fit in an int.
            if (row.ArticuloId is not > 0 || row.ArticuloId.Value > int.MaxValue)
            {
                continue;
            }

            var articuloId = (int)row.ArticuloId.Value;
            // Integer division, so Posi 20 and Posi 25 both give Orden 2.
            var orden = row.Posi / 10;
            var key = (row.Extra, articuloId);
            // Only a strictly lower Orden replaces the stored row, so on a tie the first row wins.
            // For example, Posi 40 followed by Posi 20 stores Orden 4 and then replaces it with
            // Orden 2.
            if (!seen.TryGetValue(key, out var existing) || orden < existing.Orden)
            {
                seen[key] = (row, orden);
            }
        }

        // Output is sorted by family and then by Orden, whatever order the source rows arrived in.
        return seen.Values
            .OrderBy(v => v.Row.Extra)
            .ThenBy(v => v.Orden)
            .Select(v => BuildGrupoCombinadoArticulo(v.Row, v.Orden, profile))
            .ToList();
    }

    private static CatalogMigrationItem BuildGrupoCombinadoArticulo(
        GrupoModificadorDetalleSourceRow row,
        int orden,
        MigrationProfile profile)
    {
        // The caller has already filtered ArticuloId to a positive value within int range.
        var articuloId = (int)row.ArticuloId!.Value;
        // A missing base price becomes 0, and the same value goes to both AumentoPrecio fields.
        var aumento = row.PrecioTarifaBase ?? 0m;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GrupoCombinadoArticulo,
            SourceCodigo = row.Posi,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = row.Extra,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloId,
            ResourcePath = $"/api/ElementoGestion/GrupoCombinado/Articulo/{profile.GartatroEmpresa}/{row.Extra}/{articuloId}/{DivisaPorDefecto}",
            Notes = "Origen=Extra_Cu ArticuloID=" + articuloId + ". " +
                    "idFamilia(Extra)=" + row.Extra + ", Orden=" + orden + ", AumentoPrecio=" + aumento + ".",
        };

        // The fields sit at the top level of the payload rather than inside a nested article
        // object.
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idFamilia"] = row.Extra,
            ["idArticulo"] = articuloId,
            ["idDivisa"] = DivisaPorDefecto,
            ["AumentoPrecio"] = aumento,
            ["AumentoPrecio2"] = aumento,
            ["Orden"] = orden,
            ["Cantidad"] = 1d,
            ["bloq"] = "0",
            ["idTipoPlato"] = 0,
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Alta de artículo modificador desde Extra_Cu + asociación pendiente a grupo.
    /// </summary>
    private static CatalogMigrationItem BuildArticuloModificador(
        GrupoModificadorDetalleSourceRow row,
        MigrationProfile profile)
    {
        // This text only feeds the notes. The payload field art_asociado is derived separately
        // below.
        var articuloNote = row.ArticuloId is > 0
            ? $", ArticuloID={row.ArticuloId.Value}"
            : string.Empty;

        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ModificadorArticulo,
            SourceCodigo = row.Posi,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = row.Extra,
            DestinationEmpresa = profile.GartatroEmpresa,
            Notes = $"Extra_Cu Extra={row.Extra}, Posi={row.Posi}{articuloNote} (asociación a grupo pendiente).",
        };

        // On failure the item keeps no destination path and an empty JSON payload. ExecuteAsync
        // skips it, but it still gets a key mapping that hashes "{}".
        if (!GrupoModificadorDetalleSourceRow.TryComposeCodigo(row.Extra, row.Posi, out var codigo))
        {
            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"No se puede formar código Gartatro desde Extra={row.Extra}, Posi={row.Posi} " +
                         "(formato Extra*1000+(Posi/10); Posi debe ser múltiplo de 10 y Posi/10 ≤ 999).";
            item.PayloadJson = "{}";
            item.ResourcePath = string.Empty;
            return item;
        }

        item.DestinationCodigo = codigo;
        item.ResourcePath = $"/api/ElementoGestion/Modificador/{profile.GartatroEmpresa}/{codigo}";

        // Only an Activo value of exactly 0 gives "B". Any other value, including null, gives "A".
        var situacion = row.Activo is 0 ? "B" : "A";
        var body = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = codigo,
            ["situacion"] = situacion,
            ["nombre"] = row.Descripcion,
            ["art_asociado"] = row.ArticuloId is > 0 and <= int.MaxValue
                ? row.ArticuloId.Value.ToString()
                : "0",
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// Queries the resource with GET and then chooses PUT or POST. An existing resource gets PUT,
    /// and a PUT that reports the resource as missing falls through to POST. A non-success GET, or
    /// a success body that reads as missing, goes straight to POST.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        var label = item.EntityLabel;
        try
        {
            var getResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                body: null,
                cancellationToken);

            // Authentication errors stop the upsert before any write is attempted.
            if (getResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = getResponse.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar " + label + ".";
                return;
            }

            // A 2xx response whose body contains a "does not exist" marker is treated as absent,
            // so the item is created instead of updated.
            if (getResponse.IsSuccessStatusCode && !LooksLikeMissing(getResponse.Body, getResponse.StatusCode))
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
                    item.Notes = AppendNote(item.Notes, label + " actualizado (PUT).");
                    return;
                }

                // A PUT failure that looks like a missing resource (404, 405 or a marker in the
                // body) goes on to POST. Any other PUT failure is final.
                if (!LooksLikeMissing(putResponse.Body, putResponse.StatusCode) &&
                    putResponse.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Failed;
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

            item.HttpStatus = postResponse.StatusCode;
            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, label + " creado (POST).");
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets an exception through only when the caller's token was cancelled. Any
            // other exception, including an OperationCanceledException raised while that token is
            // not cancelled, becomes a Failed item whose notes hold the exception message.
            _logger.LogWarning(ex, "Error migrando {Label} {Codigo} (Extra {Extra})", label, item.DestinationCodigo, item.ParentCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    private static string AppendNote(string notes, string value) =>
        string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    /// <summary>
    /// Returns true for 404 and 405 regardless of the body, false for a blank body, and otherwise
    /// true only when the body contains one of the two markers, ignoring case.
    /// </summary>
    private static bool LooksLikeMissing(string body, int statusCode)
    {
        if (statusCode is 404 or 405)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase) ||
               body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The timestamp is taken when the report is built, after all items have been processed.
    /// </summary>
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
    /// Runs before any journal run is opened, so an incomplete profile leaves no trace in the
    /// journal.
    /// </summary>
    private static void EnsureSelection(MigrationProfile profile)
    {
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

        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) ||
            string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 payload text, so any change in serialization, whitespace
    /// included, changes the hash.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Blank input becomes empty. Otherwise the text is trimmed and cut to max characters plus an
    /// ellipsis, so a 200-character body becomes 180 characters followed by "…".
    /// </summary>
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

/*
 * Plans and migrates modifier-group breakdown entries and subfamily-to-modifier links from source
 * catalog rows to a remote REST API. BuildPlanAsync reads detail rows and articles through the
 * source reader and turns them into migration items. Each item carries a resource path and a JSON
 * payload, or a ReviewRequired status when no modifier code can be formed. PreviewAsync stops at
 * that plan. ExecuteAsync opens a journal run, then either marks items as simulated or sends each
 * one through UpsertAsync's GET, PUT and POST sequence, and finally saves key mappings and closes
 * the run. Items are mutated in place, so the returned report shows each item's final status and
 * notes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

public sealed class ModificadorGrupoDesgloseMigrationService
{
    /// <summary>
    /// Currency code placed in every resource path, payload and destination key, so changing it
    /// changes both the endpoint targeted and the journal keys.
    /// </summary>
    public const int DivisaPorDefecto = 2;
    /// <summary>
    /// Payloads are indented and dictionary keys are written exactly as spelled, so "Orden" keeps
    /// its capital. Because the journal hashes this text, changing the formatting changes every
    /// PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ModificadorGrupoDesgloseMigrationService> _logger;

    public ModificadorGrupoDesgloseMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ModificadorGrupoDesgloseMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>Calcula los destinos sin contactar Gartatro.</summary>
    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Runs the same connection checks as ExecuteAsync even though no request is sent. It
        // reports Guid.Empty as the run id because no journal run exists.
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        return CreateReport(Guid.Empty, profile, items);
    }

    /// <summary>Persiste el plan como diario y crea/actualiza los desgloses en Gartatro.</summary>
    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        // The run type stored in the journal tells simulated runs apart from write runs.
        var type = profile.SimulationMode
            ? "ModificadorGrupoDesgloseSimulation"
            : "ModificadorGrupoDesgloseWrite";
        // The run is created before planning, so a failure while reading the source still gets a
        // run that the catch below closes as Failed.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, type, cancellationToken);
        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;
            foreach (var item in items)
            {
                current++;
                // Progress is reported before the skip, so items needing review still advance the
                // counter from 1 up to total.
                MigrationProgressReporter.Report(progress, current, total, "Relación grupo-modificador");
                // Items flagged during planning are neither simulated nor sent. They keep their
                // ReviewRequired status and make the run Failed.
                if (item.Status == MigrationItemStatus.ReviewRequired)
                    continue;
                if (profile.SimulationMode)
                {
                    // Simulation marks every remaining item WouldCreate without checking whether
                    // it already exists remotely, and appends to any planning note rather than
                    // replacing it.
                    item.Status = MigrationItemStatus.WouldCreate;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }
                await UpsertAsync(profile, item, cancellationToken);
            }
            // Saves one mapping per item, skipped ones included. For example, local 7, parent 4,
            // source 20 and destination 99 give the source key "7:4:20:99", and with company 3 the
            // destination key is "3:4:99:2". For subfamily links the parent is the subfamily.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.ParentCodigo}:{i.SourceCodigo}:{i.DestinationCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.ParentCodigo}:{i.DestinationCodigo}:{DivisaPorDefecto}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);
            // Any item left in review, whether from planning or from a failed request, marks the
            // whole run Failed, while the report is still returned normally.
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.ReviewRequired) ? MigrationRunStatus.Failed : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Passes no token, so a cancelled run still records its Failed status.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }
    /// <summary>
    /// Reads detail rows and articles, then returns the group breakdown items for rows with a
    /// description, followed by the subfamily link items. Rows with a blank description produce
    /// neither kind.
    /// </summary>
    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadGruposModificadorDetalleAsync(profile, cancellationToken);
        var articulos = await _sourceReader.ReadArticulosAsync(profile, cancellationToken);

        // BuildEnlacesSubfamilia is an iterator, so its items are only produced when the combined
        // list is materialized here.
        return rows.Where(r => !string.IsNullOrWhiteSpace(r.Descripcion))
            .Select(r => BuildRelacion(r, profile))
            .ToList() is { } r1 ? r1.Concat(BuildEnlacesSubfamilia(rows, articulos, profile)).ToList() : [];
    }

    /// <summary>
    /// For each distinct subfamily and group pair taken from articles, emits one link item per
    /// described modifier row of that group, or a single review item when the group has no
    /// described rows.
    /// </summary>
    private static IEnumerable<CatalogMigrationItem> BuildEnlacesSubfamilia(
        IReadOnlyList<GrupoModificadorDetalleSourceRow> detalles,
        IReadOnlyList<ArticuloSourceRow> articulos,
        MigrationProfile profile)
    {
        // Groups the detail rows by Extra and sorts each list by Posi, so a subfamily receives its
        // modifiers in position order.
        var porGrupo = detalles
            .Where(r => !string.IsNullOrWhiteSpace(r.Descripcion))
            .GroupBy(r => r.Extra)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Posi).ToList());

        // Keeps only articles with a subfamily of at least 1 and a positive group. Duplicates
        // collapse, so each pair yields its links once, ordered by subfamily and then by group.
        var pares = articulos
            .Where(a => a.Familia is >= 1 && a.Extras is > 0)
            .Select(a => (Subfamilia: a.Familia!.Value, Grupo: a.Extras!.Value))
            .Distinct()
            .OrderBy(p => p.Subfamilia).ThenBy(p => p.Grupo)
            .ToList();

        foreach (var (subfamilia, grupo) in pares)
        {
            // A group that articles refer to but the described detail rows lack cannot be linked,
            // so it becomes a review item instead of being dropped.
            if (!porGrupo.TryGetValue(grupo, out var modificadores))
            {
                yield return new CatalogMigrationItem
                {
                    EntityKind = CatalogEntityKind.SubfamiliaModificadorLink,
                    SourceCodigo = grupo,
                    SourceDescripcion = $"Subfamilia {subfamilia}",
                    ParentCodigo = subfamilia,
                    DestinationEmpresa = profile.GartatroEmpresa,
                    DestinationCodigo = grupo,
                    Status = MigrationItemStatus.ReviewRequired,
                    PayloadJson = "{}",
                    ResourcePath = string.Empty,
                    Notes = $"Articulo.Extras={grupo} no tiene modificadores en Extra_Cu; no se asocia a la subfamilia {subfamilia}.",
                };
                continue;
            }

            foreach (var det in modificadores)
            {
                // When the modifier code cannot be composed, the row is recorded for review with
                // its position as the source code and no destination code set.
                if (!GrupoModificadorDetalleSourceRow.TryComposeCodigo(det.Extra, det.Posi, out var modificador))
                {
                    yield return new CatalogMigrationItem
                    {
                        EntityKind = CatalogEntityKind.SubfamiliaModificadorLink,
                        SourceCodigo = det.Posi,
                        SourceDescripcion = det.Descripcion,
                        ParentCodigo = subfamilia,
                        DestinationEmpresa = profile.GartatroEmpresa,
                        Status = MigrationItemStatus.ReviewRequired,
                        PayloadJson = "{}",
                        ResourcePath = string.Empty,
                        Notes = $"No se puede formar código modificador desde Extra={det.Extra}, Posi={det.Posi} para la subfamilia {subfamilia}.",
                    };
                    continue;
                }

                // Price is taken only when the row has a positive ArticuloId and a base tariff
                // price; otherwise the increment is 0.
                var precio = (det.ArticuloId is > 0 && det.PrecioTarifaBase.HasValue)
                    ? det.PrecioTarifaBase.Value
                    : 0m;
                // Orden is Posi divided by 10 in integer division, so Posi 35 gives 3. Both price
                // increments carry the same value, and bloq is always 0.
                var payload = new Dictionary<string, object?>
                {
                    ["empresa"] = profile.GartatroEmpresa,
                    ["subfamilia"] = subfamilia,
                    ["modificador"] = modificador.ToString(),
                    ["divisa"] = DivisaPorDefecto,
                    ["grupo"] = grupo,
                    ["Orden"] = det.Posi / 10,
                    ["inc_precio"] = precio,
                    ["inc_precio2"] = precio,
                    ["bloq"] = 0,
                };
                // The resource path names the link by company, subfamily, modifier and currency,
                // so the same modifier under two subfamilies targets two different paths.
                yield return new CatalogMigrationItem
                {
                    EntityKind = CatalogEntityKind.SubfamiliaModificadorLink,
                    SourceCodigo = modificador,
                    SourceDescripcion = det.Descripcion,
                    ParentCodigo = subfamilia,
                    DestinationEmpresa = profile.GartatroEmpresa,
                    DestinationCodigo = modificador,
                    ResourcePath = $"/api/ElementoGestion/Subfamilia/Modificador/{profile.GartatroEmpresa}/{subfamilia}/{modificador}/{DivisaPorDefecto}",
                    PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
                    Notes = $"Subfamilia {subfamilia} ← modificador {modificador} del grupo {grupo} ({det.Descripcion}).",
                };
            }
        }
    }

    /// <summary>
    /// Builds one breakdown item for a detail row. The group (Extra) becomes the parent, and Posi
    /// is both the source code and, divided by 10, the order.
    /// </summary>
    private static CatalogMigrationItem BuildRelacion(GrupoModificadorDetalleSourceRow row, MigrationProfile profile)
    {
        var orden = row.Posi / 10;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ModificadorGrupoDesglose,
            SourceCodigo = row.Posi,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = row.Extra,
            DestinationEmpresa = profile.GartatroEmpresa,
        };
        // Without a composable modifier code there is no resource to address, so the item gets an
        // empty path and a "{}" payload and is left for review.
        if (!GrupoModificadorDetalleSourceRow.TryComposeCodigo(row.Extra, row.Posi, out var destinoCodigo))
        {
            item.Status = MigrationItemStatus.ReviewRequired;
            item.Notes = $"No se puede formar código modificador desde Extra={row.Extra}, Posi={row.Posi}.";
            item.PayloadJson = "{}";
            item.ResourcePath = string.Empty;
            return item;
        }
        item.DestinationCodigo = destinoCodigo;
        item.ResourcePath =
            $"/api/ElementoGestion/Modificador/Grupo/Desglose/{profile.GartatroEmpresa}/{row.Extra}/{destinoCodigo}/{DivisaPorDefecto}";
        // Same price rule as the subfamily links: a row without a positive ArticuloId or without a
        // base price gets 0 for both increments.
        var precio = (row.ArticuloId is > 0 && row.PrecioTarifaBase.HasValue)
            ? row.PrecioTarifaBase.Value
            : 0m;
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["grupo"] = row.Extra,
            ["modificador"] = destinoCodigo.ToString(),
            ["divisa"] = DivisaPorDefecto,
            ["Orden"] = orden,
            ["inc_precio"] = precio,
            ["inc_precio2"] = precio,
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        // The note records the source row and its mapping. Later steps append to it on success but
        // overwrite it on failure.
        item.Notes = row.ArticuloId is > 0
            ? $"Extra_Cu Extra={row.Extra}, Posi={row.Posi}, ArticuloID={row.ArticuloId} → grupo={row.Extra}, modificador={destinoCodigo}, precio={precio}."
            : $"Extra_Cu Extra={row.Extra}, Posi={row.Posi} → grupo={row.Extra}, modificador={destinoCodigo} (sin art_asociado; precio=0).";
        return item;
    }
    /// <summary>
    /// Sends a GET to the item's path and tries a PUT if the resource exists. It falls back to POST
    /// when the GET or the PUT reports the resource as missing. HttpStatus keeps the code of the
    /// last request sent.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            var existing = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            // A 401 or 403 on the GET sends the item to review without trying a PUT or a POST.
            if (existing.StatusCode is 401 or 403)
            {
                item.HttpStatus = existing.StatusCode;
                item.Status = MigrationItemStatus.ReviewRequired;
                item.Notes = $"API key rechazada al consultar {item.EntityLabel}.";
                return;
            }
            // A successful GET whose body still reads as missing is treated like a 404 and goes
            // straight to POST.
            if (existing.IsSuccessStatusCode && !LooksLikeMissing(existing.Body, existing.StatusCode))
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Relación grupo-modificador ya existía; actualizada (PUT)."
                        : item.Notes + " Actualizada (PUT).";
                    return;
                }
                // A PUT failure that looks like a missing resource falls through to POST. Any
                // other PUT failure is recorded for review with no POST.
                if (!LooksLikeMissing(put.Body, put.StatusCode) && put.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.ReviewRequired;
                    item.Notes = $"PUT falló HTTP {put.StatusCode}: {Truncate(put.Body)}";
                    return;
                }
            }
            // Reached when the GET failed with a status other than 401 or 403, when the GET
            // reported the resource missing, or after a missing-style PUT failure.
            var create = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = create.StatusCode;
            if (create.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                    ? "Relación grupo-modificador creada (POST)."
                    : item.Notes + " Creada (POST).";
            }
            else
            {
                item.Status = MigrationItemStatus.ReviewRequired;
                item.Notes = $"POST falló HTTP {create.StatusCode}: {Truncate(create.Body)}";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a cancellation requested through this token propagate and abort the
            // run. Any other exception, including an OperationCanceledException raised without
            // that request, turns the item into a review item with the exception message as its
            // note.
            _logger.LogWarning(ex, "Error migrando Modificador/Grupo/Desglose grupo {Grupo} mod {Mod}", item.ParentCodigo, item.DestinationCodigo);
            item.Status = MigrationItemStatus.ReviewRequired;
            item.Notes = ex.Message;
        }
    }
    /// <summary>
    /// A 404 or 405 counts as missing whatever the body says. Otherwise a non-blank body counts as
    /// missing when it contains either marker text, ignoring case.
    /// </summary>
    private static bool LooksLikeMissing(string body, int statusCode)
    {
        if (statusCode is 404 or 405)
            return true;
        if (string.IsNullOrWhiteSpace(body))
            return false;
        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
               || body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns the same item list that was planned and mutated, stamped with the current UTC time.
    /// </summary>
    private static CatalogMigrationReport CreateReport(Guid runId, MigrationProfile profile, IReadOnlyList<CatalogMigrationItem> items) =>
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
    /// The checks run in this order, so the first missing setting decides the message. A zero or
    /// negative id counts as not selected.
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
    /// Returns the SHA-256 of the UTF-8 payload as 64 uppercase hex characters. Review items all
    /// hash the same "{}" payload.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }
    /// <summary>
    /// Keeps error bodies short for notes. Blank input gives an empty string, and longer text is
    /// trimmed, then cut to 180 characters plus an ellipsis, 181 characters in all.
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

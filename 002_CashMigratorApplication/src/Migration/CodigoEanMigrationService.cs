/*
 * Reads article barcode rows from the point-of-sale source and turns each into a Gartatro
 * CodigoEAN request, keyed by company, barcode and article, with a serialized JSON body.
 * PreviewAsync only builds and reports that plan. ExecuteAsync opens a journal run, then either
 * marks each item as a dry run or upserts it through the API. It then saves one key mapping per
 * item and closes the run. Each CatalogMigrationItem is created once by BuildCodigoEan and then
 * changed in place, so the report and the journal both see the final status and notes.
 */
using System.Net.Http;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migrates point-of-sale barcode rows into Gartatro CodigoEAN records, one record per article and
/// barcode pair, with preview, simulation and write modes.
/// </summary>
public sealed class CodigoEanMigrationService
{
    /// <summary>
    /// Injected collaborators; the source reader feeds the plan, the API client serves UpsertAsync,
    /// and the journal records runs and key mappings.
    /// </summary>
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<CodigoEanMigrationService> _logger;

    public CodigoEanMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<CodigoEanMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    public async Task<CatalogMigrationReport> PreviewAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        // Validation runs before anything else, so an incomplete profile throws without reading
        // the source.
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        // A preview never opens a journal run or calls the API, so its report carries Guid.Empty
        // as the run id.
        return CreateReport(Guid.Empty, profile, items);
    }

    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before CreateRunAsync, so a rejected profile leaves no run in the journal.
        EnsureSelection(profile);
        var runType = profile.SimulationMode ? "CodigoEanSimulation" : "CodigoEanWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress counts every item, including ones skipped below, so current reaches
                // total at the end of the loop.
                MigrationProgressReporter.Report(progress, current, total, "Códigos EAN");

                // Items marked Error while planning, such as out-of-range article IDs, are never
                // sent; they keep their status and later make the run CompletedWithWarnings.
                if (item.Status == MigrationItemStatus.Error)
                    continue;

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.DryRun;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // Error items from planning still get a mapping; their PayloadJson is "{}", so
            // ComputeHash always has a string to hash.
            var keys = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.CodigoEAN.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.DestinationCodigo}:{i.SourceDescripcion}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.SourceDescripcion}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, keys, cancellationToken);

            // One failed item is enough to downgrade the whole run; dry-run, created and updated
            // items all count as clean.
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.CompletedWithWarnings
                : MigrationRunStatus.Completed;

            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Any exception, cancellation included, closes the run with warnings before being
            // rethrown; it passes no token, so a cancelled run is still closed.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithWarnings, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadArticuloCodigosBarrasAsync(profile, cancellationToken);
        // ToList materializes the plan once, so the loop in ExecuteAsync mutates the same objects
        // that CreateReport later returns.
        return rows.Select(row => BuildCodigoEan(row, profile)).ToList();
    }

    private static CatalogMigrationItem BuildCodigoEan(ArticuloCodigoBarrasSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.CodigoEAN,
            SourceDescripcion = row.CodigoBarras,
            DestinationEmpresa = profile.GartatroEmpresa,
            ParentCodigo = null
        };

        // cod_art in Gartatro is an int; IDs below 1 or above int.MaxValue become Error items so the
        // cast below cannot overflow. For example, 2147483648 is rejected.
        if (row.ArticuloId is < 1 or > int.MaxValue)
        {
            item.Status = MigrationItemStatus.Error;
            item.Notes = $"ArticuloID {row.ArticuloId} no cabe en cod_art Gartatro (int).";
            // Set so that ComputeHash and the report never see a null payload for a rejected row.
            item.PayloadJson = "{}";
            item.ResourcePath = string.Empty;
            return item;
        }

        var codArt = (int)row.ArticuloId;
        var ean = row.CodigoBarras;
        item.SourceCodigo = codArt;
        item.DestinationCodigo = codArt;
        item.ParentCodigo = codArt;
        // The barcode is a path segment, so reserved characters are escaped; for example "12/34"
        // becomes "12%2F34" and does not split the route.
        var eanEscaped = Uri.EscapeDataString(ean);
        item.ResourcePath =
            $"/api/ElementoGestion/Articulo/CodigoEAN/{profile.GartatroEmpresa}/{eanEscaped}/{codArt}";

        // Each barcode is sent as one unit of its article; the body repeats the company, barcode
        // and article that the path carries.
        var body = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["cod_ean"] = ean,
            ["cod_art"] = codArt,
            ["unidades"] = 1
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);

        return item;
    }

    /// <summary>
    /// Decides between PUT and POST from a GET on the same path. Every outcome is written to the
    /// item instead of being thrown, except cancellation of the caller's token.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            var getResponse = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            // A rejected key ends here without trying PUT or POST, since the write calls would use
            // the same key.
            if (getResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = getResponse.StatusCode;
                item.Status = MigrationItemStatus.Error;
                item.Notes = "API key rechazada al consultar Código EAN.";
                return;
            }

            // A GET that succeeds but whose body says the record does not exist, such as 200 with
            // "No existe", skips PUT and goes straight to POST. Any other non-success GET also
            // falls through to POST.
            if (getResponse.IsSuccessStatusCode && !LooksLikeMissing(getResponse.Body, getResponse.StatusCode))
            {
                var putResponse = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = putResponse.StatusCode;
                if (putResponse.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = "Código EAN ya existía; actualizado (PUT).";
                    return;
                }

                // A PUT answered with 404, 405 or a "does not exist" body falls through to POST.
                // Any other failure stops with Error.
                if (!LooksLikeMissing(putResponse.Body, putResponse.StatusCode) &&
                    putResponse.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                    return;
                }
            }

            var postResponse = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = postResponse.StatusCode;

            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "Código EAN creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Error;
            item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Error migrando Código EAN {Ean} art {Art}", item.SourceDescripcion, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// Treats 404 and 405 as missing. Otherwise it looks for either text marker in the body,
    /// ignoring case; an empty or whitespace body never counts as missing.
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
        // Each missing setting throws with a message meant for the user, checked in this order:
        // local, company, then URL and key together.
        if (profile.CodigoLocal <= 0)
            throw new InvalidOperationException("Seleccione un CodigoLocal en la pestaña Conexión.");
        if (profile.GartatroEmpresa <= 0)
            throw new InvalidOperationException("Seleccione una Empresa Gartatro en la pestaña Conexión.");
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 JSON; because the JSON is indented, the hash depends on
    /// formatting as well as on the values.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Keeps error notes short; a 200-character body yields its first 180 trimmed characters plus
    /// "…", and a null or blank body yields an empty string.
    /// </summary>
    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    /// <summary>
    /// Indented output feeds both the request body and the hash. Dictionary keys are written
    /// exactly as spelled, because no key policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };
}

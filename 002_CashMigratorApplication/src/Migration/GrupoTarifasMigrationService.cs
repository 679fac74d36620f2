/*
 * Migrates tariff-group source rows to the Gartatro GrupoTarifas API, one item per row, or only
 * plans them. PreviewAsync and ExecuteAsync share the same validation and plan building.
 * ExecuteAsync wraps the work in a journal run, sends each item through UpsertAsync unless
 * simulation mode marks it DryRun, stores one key mapping per item and closes the run as Completed
 * or Failed. Items are changed in place, so the returned report reflects every item's final status
 * and notes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>Grupos de tarifa (TarifasCondiciones → ElementoGestion/GrupoTarifas).</summary>
public sealed class GrupoTarifasMigrationService
{
    /// <summary>
    /// The stored PayloadHash is computed over the indented text these options produce, so changing
    /// them changes every hash even when no value differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<GrupoTarifasMigrationService> _logger;

    public GrupoTarifasMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<GrupoTarifasMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// No run is created; Guid.Empty as RunId marks a preview report.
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
        var runType = profile.SimulationMode ? "GrupoTarifasSimulation" : "GrupoTarifasWrite";
        // Opened outside the try, so a failure here leaves no run to close.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Grupos tarifas");

                if (item.Status == MigrationItemStatus.Error)
                    continue;

                // Simulation sends nothing and only marks the item DryRun with a note.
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

            // EntityType is fixed and SourceKey carries no entity kind, since each row yields one
            // item: CodigoLocal 3, Codigo 12 and empresa 5 give 3:12 mapped to 5:12. Select is
            // lazy, so hashes are computed as the journal enumerates.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = nameof(CatalogEntityKind.GrupoTarifas),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // Any Error item fails the run even though the remaining items were processed.
            var status = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, status, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Any exception, a caller's cancellation included, closes the run as Failed;
            // CancellationToken.None keeps this close from being cancelled by the same token
            // before it is rethrown.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadGrupoTarifasAsync(profile, cancellationToken);
        // One item per row, in the order the reader returned them.
        return rows.Select(row => BuildGrupoTarifa(row, profile)).ToList();
    }

    private static CatalogMigrationItem BuildGrupoTarifa(GrupoTarifaSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GrupoTarifas,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Nombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath = BuildItemPath(profile.GartatroEmpresa, row.Codigo),
        };

        // Only codigo and nombre come from the row; situacion A and the remaining flags are the
        // same for every tariff group.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Codigo,
            ["situacion"] = "A",
            ["nombre"] = row.Nombre,
            ["iva_incluido"] = "S",
            ["calcular"] = "N",
            ["aplicar_ofertas"] = "S",
            ["es_tarifa_simulacion"] = "N",
            ["tipo_incremento"] = 1,
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Used both as the GET probe and as the PUT or POST target.
    /// </summary>
    private static string BuildItemPath(int empresa, int codigo) =>
        $"/api/ElementoGestion/GrupoTarifas/{empresa}/{codigo}";

    /// <summary>
    /// Same GET-then-PUT-or-POST flow as the modifier service, but every outcome replaces Notes
    /// instead of appending.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        var itemPath = item.ResourcePath;
        try
        {
            var existsCheck = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                itemPath,
                null,
                cancellationToken);

            // 401 or 403 on the probe ends the item as Error without a write.
            if (existsCheck.StatusCode is 401 or 403)
            {
                item.HttpStatus = existsCheck.StatusCode;
                item.Status = MigrationItemStatus.Error;
                item.Notes = "API key rechazada al consultar GrupoTarifas.";
                return;
            }

            // A 2xx probe whose body does not read as missing takes PUT; any other probe result,
            // including a 500, goes directly to POST.
            if (existsCheck.IsSuccessStatusCode && !LooksLikeMissing(existsCheck.Body, existsCheck.StatusCode))
            {
                var putResponse = await _apiClient.SendAsync(
                    profile,
                    HttpMethod.Put,
                    itemPath,
                    item.PayloadJson,
                    cancellationToken);

                item.HttpStatus = putResponse.StatusCode;
                if (putResponse.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = "GrupoTarifas ya existía; actualizado (PUT).";
                    return;
                }

                // Only a PUT failure that does not signal a missing record stops here as Error; a
                // missing one falls through to POST.
                if (!LooksLikeMissing(putResponse.Body, putResponse.StatusCode)
                    && !putResponse.StatusCode.Equals(404)
                    && !putResponse.StatusCode.Equals(405))
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                    return;
                }
            }

            var postResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Post,
                itemPath,
                item.PayloadJson,
                cancellationToken);

            // Overwrites any PUT status, so HttpStatus holds the last request's code.
            item.HttpStatus = postResponse.StatusCode;
            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "GrupoTarifas creado (POST).";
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
            // times out is recorded as this item's error while the loop continues.
            _logger.LogWarning(ex, "Error migrando GrupoTarifas {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// 404 or 405 is missing outright; otherwise the body must contain one of the two markers,
    /// ignoring case, and a blank body is not missing.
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
    /// Unlike the modifier service, no Restaurante is required; a missing local, empresa, URL or
    /// key throws before anything is read or journaled.
    /// </summary>
    private static void EnsureSelection(MigrationProfile profile)
    {
        if (profile.CodigoLocal <= 0)
            throw new InvalidOperationException("Seleccione un CodigoLocal en la pestaña Conexión.");
        if (profile.GartatroEmpresa <= 0)
            throw new InvalidOperationException("Seleccione una Empresa Gartatro en la pestaña Conexión.");
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
    }

    /// <summary>
    /// SHA-256 of the UTF-8 payload as 64 uppercase hex characters; the same text always gives the
    /// same hash.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Blank becomes empty; otherwise trimmed text over 180 characters keeps its first 180 plus …,
    /// so error notes stay short.
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

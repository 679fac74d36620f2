/*
 * Plans a three-level catalogue (one fixed section, families from the source FamMayor rows,
 * subfamilies from the source Familia rows), then either previews it or upserts every item into
 * the destination REST API. BuildPlanAsync reads the source rows and turns them into items that
 * carry a resource path and a JSON payload. PreviewAsync only returns that plan. ExecuteAsync
 * opens a journal run, sends the items one by one in plan order, saves a key mapping with a
 * payload hash for each item and closes the run. Items that fail during planning are never sent,
 * and simulation mode makes no HTTP calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Sección General, Familias (Articulo_FamMayor) y Subfamilias (Articulo_Familia).
/// </summary>
public sealed class CatalogHierarchyMigrationService
{
    /// <summary>
    /// Code of the single destination section, which every family payload names as its parent.
    /// </summary>
    public const int SeccionGeneralCodigo = 1;
    public const string SeccionGeneralNombre = "General";
    /// <summary>
    /// Destination family used for source Familia rows whose FamMayor is null or below 1.
    /// </summary>
    public const int FamiliaSinClasificarCodigo = 9999;
    public const string FamiliaSinClasificarNombre = "Varios";

    /// <summary>
    /// A null naming policy keeps the dictionary keys exactly as written. Because the indented text
    /// is also what ComputeHash digests, any change to these options changes every stored
    /// PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<CatalogHierarchyMigrationService> _logger;

    public CatalogHierarchyMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<CatalogHierarchyMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds and returns the plan without opening a journal run or calling the API. Guid.Empty in
    /// the report means no run exists.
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
        EnsureSelection(profile);
        // The session kind lets the journal tell simulated runs apart from real writes.
        var sessionKind = profile.SimulationMode ? "CatalogSimulation" : "CatalogWrite";
        var run = await _journal.CreateRunAsync(
            profile.SessionLabel,
            profile.CodigoLocal,
            sessionKind,
            cancellationToken);

        // Any exception after the run is created still closes it as CompletedWithErrors before
        // being rethrown, so no run is left open.
        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress is reported before items are skipped, so the counter still reaches the
                // total when items fail or are simulated.
                MigrationProgressReporter.Report(progress, current, total, "Catálogo");

                // Items that failed during planning, such as a subfamily with an unknown parent,
                // keep their planning note and are not sent.
                if (item.Status == MigrationItemStatus.Failed)
                    continue;

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Simulated;
                    // The simulation note is appended, so an earlier planning note, such as the
                    // fallback-family one, is kept.
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                // Items are sent one at a time in plan order, so the section exists before
                // families and families exist before subfamilies. UpsertAsync records failures on
                // the item and does not throw them, except for requested cancellation.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // Source keys are built from the local code and the source code, e.g. local 3 with
            // family 12 gives "3:12". Synthetic items have no source code, so the section gives
            // "synthetic:1" and the fallback family gives "synthetic:9999". The Select is
            // deferred, so it runs only when the journal enumerates it.
            var mappings = items.Select(item => new KeyMappingRecord
            {
                EntityType = item.EntityKind.ToString(),
                SourceKey = item.SourceCodigo is { } code
                    ? $"{profile.CodigoLocal}:{code}"
                    : $"synthetic:{item.DestinationCodigo}",
                DestinationKey = $"{item.DestinationEmpresa}:{item.DestinationCodigo}",
                PayloadHash = ComputeHash(item.PayloadJson),
                Status = item.Status,
                Notes = item.Notes
            });
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // Planning failures count here as well, so a run with no failed HTTP call can still
            // end as CompletedWithErrors.
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.CompletedWithErrors
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the caller's token has
            // already been cancelled.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithErrors, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var famMayor = await _sourceReader.ReadFamMayorAsync(profile, cancellationToken);
        var familias = await _sourceReader.ReadFamiliasAsync(profile, cancellationToken);
        var articulos = await _sourceReader.ReadArticulosAsync(profile, cancellationToken);

        // Collects the subfamily codes that have at least one article with Extras above 0. For
        // example, an article with Familia 5 and Extras 2 puts 5 in the set. Articles whose
        // Familia is null or below 1 are ignored.
        var subfamiliasPedirModificadores = articulos
            .Where(a => a.Familia is >= 1 && a.Extras > 0)
            .Select(a => a.Familia!.Value)
            .ToHashSet();

        // The section goes first because every family refers to it.
        var plan = new List<CatalogMigrationItem>
        {
            BuildSeccionGeneral(profile)
        };

        // Holds the family codes the plan will create. Subfamilies use it to check that their
        // parent exists.
        var knownFamilias = new HashSet<int>(famMayor.Select(f => f.Codigo));
        var needsFallbackFamilia = familias.Any(f => f.FamMayor is null || f.FamMayor < 1);

        foreach (var fm in famMayor)
            plan.Add(BuildFamilia(fm, profile));

        // When a source FamMayor row already has code 9999, that row acts as the fallback family
        // and no synthetic one is added.
        if (needsFallbackFamilia && !knownFamilias.Contains(FamiliaSinClasificarCodigo))
        {
            plan.Add(BuildFamiliaFallback(profile));
            knownFamilias.Add(FamiliaSinClasificarCodigo);
        }

        // Subfamilies are added last, after every family they may reference.
        foreach (var fam in familias)
        {
            plan.Add(BuildSubfamilia(
                fam,
                profile,
                knownFamilias,
                subfamiliasPedirModificadores.Contains(fam.Codigo)));
        }

        return plan;
    }

    /// <summary>
    /// The section has no source row, so SourceCodigo is null and its mapping key becomes
    /// synthetic.
    /// </summary>
    private static CatalogMigrationItem BuildSeccionGeneral(MigrationProfile profile)
    {
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = SeccionGeneralCodigo,
            ["situacion"] = "A",
            ["nombre"] = SeccionGeneralNombre,
            ["descripcion"] = SeccionGeneralNombre,
            ["observ"] = SeccionGeneralNombre
        };

        return new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Seccion,
            SourceCodigo = null,
            SourceDescripcion = SeccionGeneralNombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = SeccionGeneralCodigo,
            ResourcePath = $"/api/ElementoGestion/SeccionVenta/{profile.GartatroEmpresa}/{SeccionGeneralCodigo}",
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions)
        };
    }

    /// <summary>
    /// Each source FamMayor row becomes one family under section 1, and the destination code is the
    /// same as the source code.
    /// </summary>
    private static CatalogMigrationItem BuildFamilia(FamMayorSourceRow row, MigrationProfile profile)
    {
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Codigo,
            ["situacion"] = "A",
            ["seccion"] = SeccionGeneralCodigo,
            ["nombre"] = row.Descripcion,
            ["descripcion"] = row.Descripcion,
            ["observ"] = row.Descripcion
        };

        return new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Familia,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = SeccionGeneralCodigo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath = $"/api/ElementoGestion/Familia/{profile.GartatroEmpresa}/{row.Codigo}",
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions)
        };
    }

    /// <summary>
    /// The synthetic family has the same payload shape as a real one. Its note explains why it
    /// exists.
    /// </summary>
    private static CatalogMigrationItem BuildFamiliaFallback(MigrationProfile profile)
    {
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = FamiliaSinClasificarCodigo,
            ["situacion"] = "A",
            ["seccion"] = SeccionGeneralCodigo,
            ["nombre"] = FamiliaSinClasificarNombre,
            ["descripcion"] = FamiliaSinClasificarNombre,
            ["observ"] = FamiliaSinClasificarNombre
        };

        return new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Familia,
            SourceCodigo = null,
            SourceDescripcion = FamiliaSinClasificarNombre,
            ParentCodigo = SeccionGeneralCodigo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = FamiliaSinClasificarCodigo,
            ResourcePath = $"/api/ElementoGestion/Familia/{profile.GartatroEmpresa}/{FamiliaSinClasificarCodigo}",
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
            Notes = "Familia destino sintética para Articulo_Familia con FamMayor < 1."
        };
    }

    private static CatalogMigrationItem BuildSubfamilia(
        FamiliaSourceRow row,
        MigrationProfile profile,
        HashSet<int> knownFamilias,
        bool pedirModificadores)
    {
        // For example, FamMayor 4 maps to family 4, while FamMayor 0 or null maps to 9999. The
        // pattern `is >= 1` is false for null.
        var familiaDestino = row.FamMayor is >= 1 ? row.FamMayor.Value : FamiliaSinClasificarCodigo;
        var usaFallbackFamMayor = row.FamMayor is null or < 1;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Subfamilia,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = familiaDestino,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath = $"/api/ElementoGestion/Subfamilia/{profile.GartatroEmpresa}/{row.Codigo}"
        };

        // A parent that is not in the plan marks the item Failed with an empty-object payload.
        // ExecuteAsync skips such items, and their mapping hash is taken from "{}".
        if (!knownFamilias.Contains(familiaDestino))
        {
            item.Status = MigrationItemStatus.Failed;
            item.Notes = usaFallbackFamMayor
                ? $"No se pudo asegurar Familia {FamiliaSinClasificarCodigo} para FamMayor < 1."
                : $"FamMayor {row.FamMayor} no existe en Articulo_FamMayor.";
            item.PayloadJson = "{}";
            return item;
        }

        // obligatorio_modificador is "A" when any article of this subfamily has extras, and "N"
        // otherwise.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Codigo,
            ["situacion"] = "A",
            ["familia"] = familiaDestino,
            ["nombre"] = row.Descripcion,
            ["descripcion"] = row.Descripcion,
            ["observ"] = row.Descripcion,
            ["obligatorio_modificador"] = pedirModificadores ? "A" : "N"
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);

        // Notes are joined with spaces, and only when at least one applies. This leaves Notes
        // unset for plain subfamilies.
        var notes = new List<string>();
        if (usaFallbackFamMayor)
            notes.Add($"FamMayor < 1 → familia Gartatro {FamiliaSinClasificarCodigo} ({FamiliaSinClasificarNombre}).");
        if (pedirModificadores)
            notes.Add("Algún artículo con Articulo.Extras > 0 → obligatorio_modificador=A (salta según el artículo).");
        if (notes.Count > 0)
            item.Notes = string.Join(" ", notes);

        return item;
    }

    /// <summary>
    /// Issues a GET on the resource path. Success leads to a PUT; 401 or 403 fails the item without
    /// writing; any other status, such as 404 or 500, leads to a POST. HttpStatus holds the status
    /// of the write call, or of the GET when authorization failed.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            var existsResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                null,
                cancellationToken);

            if (existsResponse.IsSuccessStatusCode)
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
                    item.Notes = $"{item.EntityLabel} ya existía; actualizada (PUT).";
                    return;
                }

                item.Status = MigrationItemStatus.Failed;
                item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                return;
            }

            if (existsResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = existsResponse.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar " + item.EntityLabel + ".";
                return;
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
                item.Notes = item.EntityKind == CatalogEntityKind.Seccion
                    ? "Sección General creada (POST)."
                    : $"{item.EntityLabel} creada (POST).";
            }
            else
            {
                item.Status = MigrationItemStatus.Failed;
                item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Error migrando {Entity} {Codigo}", item.EntityKind, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// GeneratedAtUtc is stamped when the report is built, so a preview and an execution of the
    /// same plan get different times.
    /// </summary>
    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items)
        => new()
        {
            RunId = runId,
            GeneratedAtUtc = DateTime.UtcNow,
            SimulationMode = profile.SimulationMode,
            CodigoLocal = profile.CodigoLocal,
            GartatroEmpresa = profile.GartatroEmpresa,
            Items = items
        };

    /// <summary>
    /// Both entry points call this before any source read or journal write. The
    /// InvalidOperationException messages are meant to be shown to the user as they are.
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
    /// SHA-256 of the UTF-8 payload, given as 64 uppercase hex characters. Equal payload text
    /// always gives an equal hash.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A blank body becomes empty. Otherwise the body is trimmed and cut to max characters plus an
    /// ellipsis, so a 200-character body becomes 181 characters.
    /// </summary>
    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

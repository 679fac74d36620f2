/*
 * Migrates one fixed general macrogroup, plus one macrogroup-group link per source article group,
 * to the destination REST API. The migration can run as a preview or as a journaled run.
 * PreviewAsync and ExecuteAsync both validate the profile first. Then BuildPlanAsync creates an
 * item list: the macrogroup comes first, followed by one item per source group, each with its
 * resource path and serialized JSON payload. ExecuteAsync opens a journal run, then upserts each
 * item, or marks it Skipped in simulation mode. It then saves key mappings with a payload hash and
 * completes the run, marking it Failed if any item failed or any exception escaped.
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
/// Macrogrupo general fijo (idMacrogrupo=1) y grupos en macrogrupo (orden = grupo/10).
/// </summary>
public sealed class MacrogrupoGeneralMigrationService
{
    /// <summary>
    /// Fixed destination id. It is the macrogroup's idMacrogrupo, the parent of every group item,
    /// and part of their resource paths and mapping keys.
    /// </summary>
    public const int MacrogrupoGeneralCodigo = 1;
    public const string MacrogrupoGeneralNombre = "General";

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<MacrogrupoGeneralMigrationService> _logger;

    /// <summary>
    /// The indented JSON produced here is both the request body and the input to ComputeHash, so
    /// changing these options changes every stored PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    public MacrogrupoGeneralMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<MacrogrupoGeneralMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Reads the source and builds the same plan as ExecuteAsync, but sends nothing to the API and
    /// opens no journal run. RunId is Guid.Empty because no run exists.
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
        // The operation name stored with the run records whether the run was a simulation.
        var operation = profile.SimulationMode ? "MacrogrupoGeneralSimulation" : "MacrogrupoGeneralWrite";
        var run = await _journal.CreateRunAsync(
            profile.SessionLabel,
            profile.CodigoLocal,
            operation,
            cancellationToken);

        // Any exception after the run is created is handled here: source read errors, journal
        // errors or a requested cancellation. The run is completed as Failed, and the exception is
        // then rethrown.
        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                // The counter advances for every item, including skipped ones, so the last report
                // always reaches total.
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Macrogrupo");

                // Items already marked Failed are neither sent nor relabelled.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Skipped;
                    // Appends to any existing note, so the macrogroup item keeps its fixed note
                    // followed by the simulation text.
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // One mapping is saved per item whatever its status. Example: with CodigoLocal 5,
            // empresa 2, restaurante 7 and group 30, the source key is "5:Macrogrupo:1:Grupo:30"
            // and the destination key is "2:7:1:30". For the macrogroup, the keys are
            // "5:Macrogrupo:1" and "2:7:1".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = i.EntityKind == CatalogEntityKind.Macrogrupo
                    ? $"{profile.CodigoLocal}:Macrogrupo:{i.DestinationCodigo}"
                    : $"{profile.CodigoLocal}:Macrogrupo:{MacrogrupoGeneralCodigo}:Grupo:{i.DestinationCodigo}",
                DestinationKey = i.EntityKind == CatalogEntityKind.Macrogrupo
                    ? $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}"
                    : $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{MacrogrupoGeneralCodigo}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);
            // A single failed item marks the whole run Failed, even if every other item was
            // created or updated.
            var success = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Succeeded;
            await _journal.CompleteRunAsync(run.Id, success, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the failure was the caller's
            // cancellation.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        // The macrogroup is placed first, so it is upserted before the groups that reference it.
        var items = new List<CatalogMigrationItem> { BuildMacrogrupoGeneral(profile) };
        var grupos = await _sourceReader.ReadGruposArticuloAsync(profile, cancellationToken);
        foreach (var row in grupos)
        {
            // Integer division: group 35 gives order 3, group 5 gives 0, and groups 30 to 39 all
            // share order 3.
            var orden = row.Grupo / 10;
            items.Add(BuildMacrogrupoGrupo(row, profile, orden));
        }

        return items;
    }

    private static CatalogMigrationItem BuildMacrogrupoGeneral(MigrationProfile profile)
    {
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["idMacrogrupo"] = MacrogrupoGeneralCodigo,
            ["Descripcion"] = MacrogrupoGeneralNombre,
            ["Orden"] = 1,
            ["situacion"] = "A"
        };

        return new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Macrogrupo,
            SourceCodigo = MacrogrupoGeneralCodigo,
            SourceDescripcion = MacrogrupoGeneralNombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = MacrogrupoGeneralCodigo,
            ResourcePath =
                $"/api/ElementoGestion/FrontOffice/Macrogrupo/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{MacrogrupoGeneralCodigo}",
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
            Notes = "Macrogrupo fijo (como Sección General)."
        };
    }

    private static CatalogMigrationItem BuildMacrogrupoGrupo(
        GrupoArticuloSourceRow row,
        MigrationProfile profile,
        int orden)
    {
        // Only an Activo of exactly 0 hides the group on the terminal. Any other value gives "S".
        var visibleTpv = row.Activo is 0 ? "N" : "S";
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["idMacrogrupo"] = MacrogrupoGeneralCodigo,
            ["idGrupo"] = row.Grupo,
            ["Orden"] = orden,
            ["visible_en_tpv"] = visibleTpv,
            ["visible_en_canales_online"] = "S",
            ["visible_en_kioscos"] = "S"
        };

        return new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.MacrogrupoGrupo,
            SourceCodigo = row.Grupo,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = MacrogrupoGeneralCodigo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Grupo,
            ResourcePath =
                $"/api/ElementoGestion/FrontOffice/Macrogrupo/Grupo/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{MacrogrupoGeneralCodigo}/{row.Grupo}",
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions)
        };
    }

    /// <summary>
    /// Upserts one item and records its outcome on the item. A GET returning 401 or 403 fails the
    /// item immediately. If the GET succeeds and the body does not look missing, a PUT is tried. A
    /// successful PUT gives Updated. A failed PUT that looks missing, or returns 404 or 405, falls
    /// through to POST. Any other failed PUT fails the item. A failed or missing-looking GET goes
    /// straight to POST. Example: GET 200 with a body containing "ElementoNoExiste" leads to POST.
    /// </summary>
    private async Task UpsertAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        CancellationToken cancellationToken)
    {
        var label = item.EntityKind == CatalogEntityKind.Macrogrupo ? "Macrogrupo" : "Grupo en macrogrupo";
        try
        {
            var getResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                body: null,
                cancellationToken);
            if (getResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = getResponse.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = $"API key rechazada al consultar {label}.";
                return;
            }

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
                    item.Notes = $"{label} ya existía; actualizado (PUT).";
                    return;
                }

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
                item.Notes = $"{label} creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter rethrows an OperationCanceledException only when this token requested it,
            // and ExecuteAsync then fails the run. Any other exception, including a cancellation
            // not requested by this token, becomes a Failed item with the exception message.
            _logger.LogWarning(ex, "Error migrando {Kind} {Codigo}", item.EntityKind, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// A 404 or 405 status counts as missing whatever the body says. Otherwise a null or blank body
    /// counts as present, and any other body counts as missing only if it contains either marker
    /// text, compared case-insensitively.
    /// </summary>
    private static bool LooksLikeMissing(string? body, int statusCode)
    {
        if (statusCode is 404 or 405)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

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
            Items = items
        };

    /// <summary>
    /// Checks the settings in order and throws on the first missing one, before any source read or
    /// journal write.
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

        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, the SHA-256 of the payload's UTF-8 bytes. Identical
    /// payloads give identical hashes.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Null or blank input becomes an empty string. A 200-character trimmed body becomes its first
    /// 180 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

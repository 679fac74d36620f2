/*
 * Migrates article groups from a catalog source to a remote REST API, or only plans the migration
 * without writing. PreviewAsync and ExecuteAsync both validate the profile first, then turn each
 * source row into an item with a resource path and a JSON payload. ExecuteAsync opens a journal
 * run and walks the items. In simulation mode it only marks them Planned; otherwise it upserts
 * them through GET, then PUT or POST. It then saves key mappings with payload hashes and closes
 * the run. Items are changed in place, and the same list feeds both the mappings and the returned
 * report.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

public sealed class GrupoArticuloMigrationService
{
    /// <summary>
    /// With a null naming policy, the dictionary keys are serialized exactly as written, in mixed
    /// case. The indented text is what gets hashed into the journal, so changing these options
    /// changes every stored hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = null };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<GrupoArticuloMigrationService> _logger;

    public GrupoArticuloMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<GrupoArticuloMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// No journal run is created and no API call is made here, so the report carries Guid.Empty as
    /// its run id.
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
        var runType = profile.SimulationMode ? "GrupoArticuloSimulation" : "GrupoArticuloWrite";
        // The run is created outside the try block, so if this call fails, CompleteRunAsync is
        // never called for it.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress is reported before invalid items are skipped, so the count includes
                // them. For example, the third of ten items reports 3 of 10.
                MigrationProgressReporter.Report(progress, current, total, "Grupos");
                if (item.Status == MigrationItemStatus.Invalid)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    // The simulation note is appended after any existing note, separated by a
                    // space.
                    item.Status = MigrationItemStatus.Planned;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                // UpsertAsync records the outcome on the item itself and turns most exceptions
                // into an Invalid item, so one failing group does not stop the loop.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // The projection is lazy and is enumerated by SaveKeyMappingsAsync. For example,
            // CodigoLocal 5, Grupo 12, empresa 1 and restaurante 3 give the source key "5:12" and
            // the destination key "1:3:12".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.GrupoArticulo.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // A single Invalid item marks the whole run Failed, although all mappings have already
            // been saved.
            var hadInvalid = items.Any(i => i.Status == MigrationItemStatus.Invalid);
            var finalStatus = hadInvalid ? MigrationRunStatus.Failed : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, finalStatus, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the failure was itself a
            // cancellation.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadGruposArticuloAsync(profile, cancellationToken);
        return rows.Select(row => BuildGrupo(row, profile)).ToList();
    }

    private static CatalogMigrationItem BuildGrupo(GrupoArticuloSourceRow row, MigrationProfile profile)
    {
        // Activo 0 maps to "B"; any other value maps to "A".
        var situacion = row.Activo == 0 ? "B" : "A";
        // Integer division: Grupo 37 gives idPosicion 3, and Grupo 5 gives 0.
        var idPosicion = row.Grupo / 10;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.GrupoArticulo,
            SourceCodigo = row.Grupo,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Grupo,
            ResourcePath = $"/api/ElementoGestion/FrontOffice/Grupo/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Grupo}"
        };

        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["idGrupo"] = row.Grupo,
            ["Descripcion"] = row.Descripcion,
            ["nombre"] = row.Descripcion,
            ["situacion"] = situacion,
            ["OrdenGrupos"] = 0,
            ["idPosicion"] = idPosicion,
            ["font_bold"] = "S"
        };

        var color = Win32ColorConverter.ToRgbCsv(row.ColorValor);
        if (!string.IsNullOrWhiteSpace(color))
        {
            payload["font_color"] = color;
        }

        // This writes to the same "font_color" key as the background color. When both convert to a
        // non-blank value, the text color wins.
        var textColor = Win32ColorConverter.ToRgbCsv(row.ColorTextoValor);
        if (!string.IsNullOrWhiteSpace(textColor))
        {
            payload["font_color"] = textColor;
        }

        // The pattern is false for null, so only positive codes add "Fichero". For example, code 7
        // gives "COL7".
        if (row.ColorCodigo is > 0)
        {
            payload["Fichero"] = $"COL{row.ColorCodigo.Value}";
        }

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            // The GET result decides whether an update (PUT) is attempted before falling back to
            // creation (POST).
            var getResponse = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, cancellationToken: cancellationToken);
            // A rejected key ends the item immediately, with no write attempted.
            if (getResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = getResponse.StatusCode;
                item.Status = MigrationItemStatus.Invalid;
                item.Notes = "API key rechazada al consultar Grupo de artículos.";
                return;
            }

            // A 2xx response whose body says the element does not exist is treated as missing and
            // goes straight to POST.
            if (getResponse.IsSuccessStatusCode && !LooksLikeMissing(getResponse.Body, getResponse.StatusCode))
            {
                var putResponse = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = putResponse.StatusCode;
                if (putResponse.IsSuccessStatusCode)
                {
                    // An existing group that was updated is counted as Skipped, not Created.
                    item.Status = MigrationItemStatus.Skipped;
                    item.Notes = "Grupo de artículos ya existía; actualizado (PUT).";
                    return;
                }

                // A PUT failure that looks like a missing element (404, 405 or matching body text)
                // falls through to POST; any other failure marks the item Invalid.
                if (!LooksLikeMissing(putResponse.Body, putResponse.StatusCode) && putResponse.StatusCode != 404 && putResponse.StatusCode != 405)
                {
                    item.Status = MigrationItemStatus.Invalid;
                    item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                    return;
                }
            }

            var postResponse = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = postResponse.StatusCode;
            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "Grupo de artículos creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Invalid;
            item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when this token was
            // cancelled. Any other exception, including a cancellation caused by something else,
            // is logged and stored as the item's note.
            _logger.LogWarning(ex, "Error migrando GrupoArticulo {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Invalid;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// 404 and 405 count as missing whatever the body says. A blank body never counts as missing.
    /// Otherwise, a case-insensitive match on either marker text decides.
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

    /// <summary>
    /// The items list is the same mutated plan, and GeneratedAtUtc is taken at the moment the
    /// report is built.
    /// </summary>
    private static CatalogMigrationReport CreateReport(Guid runId, MigrationProfile profile, IReadOnlyList<CatalogMigrationItem> items)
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
    /// The checks run in order and the first failing one throws. ExecuteAsync calls this before
    /// creating a journal run, so an invalid profile leaves no run behind.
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
    /// Convert.ToHexString produces 64 uppercase hex characters for the SHA-256 digest of the UTF-8
    /// bytes.
    /// </summary>
    private static string ComputeHash(string payload)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Null or blank input returns an empty string. Otherwise the text is trimmed and cut to max
    /// characters plus "…", so a 200-character body becomes its first 180 characters followed by
    /// the ellipsis.
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        return normalized.Length <= max ? normalized : normalized[..max] + "…";
    }
}

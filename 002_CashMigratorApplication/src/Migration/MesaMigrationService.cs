/*
 * Migrates the floor-plan tables of one local. Each source row becomes a Mesa item, and each row
 * that has both Fila and Columna also becomes a PosicionMesa item. PreviewAsync only builds this
 * plan. ExecuteAsync builds the same plan inside a journal run, then sends each item with a GET
 * followed by PUT or POST (or simulates it), journals one key mapping per item, and closes the
 * run. All Mesa items come before all position items in the plan, so a table is sent before its
 * position.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Step 17: one Mesa per floor-plan table and one PosicionMesa per table that has a position. The
/// salas and puntos de venta of step 16 must already exist.
/// </summary>
public sealed class MesaMigrationService
{
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<MesaMigrationService> _logger;

    public MesaMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<MesaMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Needs no journal and makes no HTTP calls. The report carries Guid.Empty as its run id,
    /// because no run exists.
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
        // Checked before the run is created, so an incomplete selection throws without leaving a
        // journal entry.
        EnsureSelection(profile);

        var runType = profile.SimulationMode ? "MesaSimulation" : "MesaWrite";
        // The run is opened before the source read, so a failing read still reaches the catch
        // below and the run is closed as Failed.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            // Counts both kinds of item. For example, 10 tables of which 8 have a position give a
            // total of 18.
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Reported before the item is handled, skipped items included, so Current runs
                // from 1 to total.
                MigrationProgressReporter.Report(progress, current, total, "Mesas");
                // Items already Failed during planning (no punto de venta) keep their note and are
                // still journaled below.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

                // Simulation makes no API calls at all. The item is marked Simulated and the
                // simulation note is appended to any note already there.
                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Simulated;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                // UpsertAsync records its own errors on the item, so one failing table does not
                // stop the loop. Only a requested cancellation escapes to the catch below.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // A table and its position share the source key (sala, mesa); the entity type tells
            // them apart.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = $"Datos:Mesas:{i.ParentCodigo}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.ParentCodigo}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });

            // Journals every item, whether Created, Updated, Simulated or Failed, with a hash of
            // the exact payload that was or would have been sent.
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // One failed item is enough to mark the whole run Failed, even when every other item
            // succeeded.
            await _journal.CompleteRunAsync(
                run.Id,
                items.Any(i => i.Status == MigrationItemStatus.Failed) ? MigrationRunStatus.Failed : MigrationRunStatus.Completed,
                cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Uses CancellationToken.None so the run is still closed when cancellation caused the
            // exception. The exception is then rethrown to the caller.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Dictionary keys are written exactly as spelled in the payloads, which mix "idEmpresa" and
    /// "Fila". The indented text is also what ComputeHash hashes, so changing these options changes
    /// every journaled hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var mesas = await _sourceReader.ReadMesasPlanoAsync(profile, cancellationToken);
        // Sorted once and used for both halves, so Mesa items and position items share the same
        // order by sala and then mesa.
        var ordenadas = mesas.OrderBy(m => m.Sala).ThenBy(m => m.Mesa).ToList();

        var items = new List<CatalogMigrationItem>();
        items.AddRange(ordenadas.Select(row => BuildMesa(row, profile)));
        // A row with Fila but no Columna, or the other way round, gets a Mesa item but no position
        // item.
        items.AddRange(ordenadas
            .Where(row => row.Fila.HasValue && row.Columna.HasValue)
            .Select(row => BuildPosicion(row, profile)));
        return items;
    }

    private static CatalogMigrationItem BuildMesa(MesaPlanoSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Mesa,
            SourceCodigo = row.Mesa,
            ParentCodigo = row.Sala,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Mesa,
            ResourcePath = $"/api/ElementoGestion/Mesa/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Sala}/{row.Mesa}",
        };

        // The punto_venta entry may be null. MarkWithoutPuntoVenta then fails the item, so such a
        // payload is journaled but never sent.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["sala"] = row.Sala,
            ["mesa"] = row.Mesa,
            ["situacion"] = "A",
            ["nombre"] = row.BuildNombre(),
            ["punto_venta"] = row.IdPvGartatro,
            ["personas"] = row.Personas ?? 0,
            ["bloq"] = row.Bloqueada ?? 0,
            ["tipo_mesa"] = row.TipoMesa ?? 0,
        };

        // Serialized at planning time, so Preview and Execute journal or send identical text for
        // the same row.
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        MarkWithoutPuntoVenta(row, item);
        return item;
    }

    private static CatalogMigrationItem BuildPosicion(MesaPlanoSourceRow row, MigrationProfile profile)
    {
        // Notes start out holding the cell coordinates, which is why the later notes are appended
        // to them rather than replacing them.
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.PosicionMesa,
            SourceCodigo = row.Mesa,
            ParentCodigo = row.Sala,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Mesa,
            ResourcePath = $"/api/ElementoGestion/FrontOffice/PosicionMesa/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Sala}/{row.Mesa}",
            Notes = $"Fila={row.Fila}, Columna={row.Columna}.",
        };

        // A table takes at least one cell when its size is not stored.
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idRestaurante"] = profile.GartatroRestaurante,
            ["idSala"] = row.Sala,
            ["idMesa"] = row.Mesa,
            ["Fila"] = row.Fila,
            ["Columna"] = row.Columna,
            ["Alto"] = row.Alto ?? 1,
            ["Ancho"] = row.Ancho ?? 1,
        };

        // A row that reaches this point has both Fila and Columna, so those two values are never
        // null in this payload.
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        MarkWithoutPuntoVenta(row, item);
        return item;
    }

    /// <summary>
    /// A table belongs to the punto de venta composed from its sala and print code. Without one it
    /// cannot be placed, so the item fails at planning and is never sent.
    /// </summary>
    private static void MarkWithoutPuntoVenta(MesaPlanoSourceRow row, CatalogMigrationItem item)
    {
        // The check is made for both items of a row, so a table without a punto de venta fails
        // twice: once as Mesa and once as PosicionMesa.
        if (row.IdPvGartatro is not null)
        {
            return;
        }

        item.Status = MigrationItemStatus.Failed;
        // The source IdPv is shown as the text NULL when it has no value, so the note always names
        // what was read.
        item.Notes = $"Mesa {row.Mesa} sala {row.Sala} sin punto de venta Gartatro (IdPv={row.IdPv?.ToString() ?? "NULL"}, máx. 99/99).";
    }

    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        var label = item.EntityKind == CatalogEntityKind.PosicionMesa ? "Posición de mesa" : "Mesa";

        try
        {
            // The GET result decides between PUT and POST. A 200 reply whose body carries a
            // missing marker is treated the same as a 404.
            var existing = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                body: null,
                cancellationToken);

            // A rejected key stops the item at the GET. No write is attempted.
            if (existing.StatusCode is 401 or 403)
            {
                item.HttpStatus = existing.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar " + label + ".";
                return;
            }

            // Any other GET outcome that is not a success falls through to the POST. For example,
            // a GET answering 500 leads to a POST attempt.
            if (existing.IsSuccessStatusCode && !LooksLikeMissing(existing.Body, existing.StatusCode))
            {
                var updated = await _apiClient.SendAsync(
                    profile,
                    HttpMethod.Put,
                    item.ResourcePath,
                    item.PayloadJson,
                    cancellationToken);

                item.HttpStatus = updated.StatusCode;
                if (updated.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? label + " ya existía; actualizada (PUT)."
                        : item.Notes + " Actualizada (PUT).";
                    return;
                }

                // A "not found" PUT reply falls through to the POST below; any other failure is final.
                if (!LooksLikeMissing(updated.Body, updated.StatusCode))
                {
                    item.Status = MigrationItemStatus.Failed;
                    item.Notes = $"PUT falló HTTP {updated.StatusCode}: {Truncate(updated.Body)}";
                    return;
                }
            }

            var created = await _apiClient.SendAsync(
                profile,
                HttpMethod.Post,
                item.ResourcePath,
                item.PayloadJson,
                cancellationToken);

            // Overwrites any status from the PUT, so the journal keeps the status of the last call
            // made.
            item.HttpStatus = created.StatusCode;
            if (created.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                    ? label + " creada (POST)."
                    : item.Notes + " Creada (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {created.StatusCode}: {Truncate(created.Body)}";
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Error migrando {Label} {Sala}/{Mesa}", label, item.ParentCodigo, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = exception.Message;
        }
    }

    /// <summary>
    /// 404/405, or a body with one of the two known markers (ignoring case), counts as missing.
    /// </summary>
    private static bool LooksLikeMissing(string body, int statusCode)
    {
        // 405 counts as missing as well as 404, so either one sends the item to POST.
        if (statusCode is 404 or 405)
        {
            return true;
        }

        // An empty body that is not a 404 or 405 does not count as missing.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // The check is a substring match ignoring case, so a body containing "no existe" anywhere
        // counts as missing.
        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
               || body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items)
    {
        // GeneratedAtUtc is the time the report is built, not the time the run was created.
        return new CatalogMigrationReport
        {
            RunId = runId,
            GeneratedAtUtc = DateTime.UtcNow,
            SimulationMode = profile.SimulationMode,
            CodigoLocal = profile.CodigoLocal,
            GartatroEmpresa = profile.GartatroEmpresa,
            Items = items,
        };
    }

    /// <summary>
    /// Checked in this order, so only the first missing value is reported. A zero or negative code
    /// counts as not selected.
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

        // Whitespace-only text counts as missing, for both the URL and the API key.
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }
    }

    private static string ComputeHash(string payload)
    {
        // SHA-256 of the UTF-8 bytes, returned as 64 uppercase hexadecimal characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Null, empty or whitespace text gives an empty string. Text is trimmed first; for example a
    /// 200-character body becomes its first 180 characters followed by "…".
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

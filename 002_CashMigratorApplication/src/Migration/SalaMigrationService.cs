/*
 * Turns hall rows and point-of-sale entries derived from table plans, read through
 * ICatalogSourceReader, into a list of CatalogMigrationItem objects, and can push that list to a
 * remote API. PreviewAsync and ExecuteAsync both validate the profile and then rebuild the plan
 * with BuildPlanAsync. ExecuteAsync opens a journal run and either marks items Planned
 * (simulation) or upserts each one with GET, then PUT or POST. It then saves key mappings with
 * SHA-256 payload hashes and closes the run. Items are mutated in place, so the returned report
 * shows the status, HTTP code and notes set during upsert.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Holds no state between calls beyond its injected collaborators, and each call rebuilds the plan
/// from the source. A preview and a later execute can therefore differ if the source data changes
/// in between.
/// </summary>
public sealed class SalaMigrationService
{
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<SalaMigrationService> _logger;

    public SalaMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<SalaMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the same plan as ExecuteAsync, but sends nothing and opens no journal run, so the
    /// report carries Guid.Empty as its run id.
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

        // The journal run is created before the plan is built, so a failure while reading the
        // source is still recorded as a failed run by the catch below.
        var runType = profile.SimulationMode ? "SalaSimulation" : "SalaWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                // The counter advances for every item, including skipped ones, so current reaches
                // total even when some items are not sent.
                current++;
                MigrationProgressReporter.Report(progress, current, total, "Planos / PV");
                // Items that failed during planning (PV codes that could not be composed) are
                // never sent and keep their planning note.
                if (item.Status == MigrationItemStatus.Failed)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Planned;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // Select is deferred, so the mappings are built only when SaveKeyMappingsAsync
            // enumerates them, after every status is final. For example, a PV with sala 3,
            // printing code 12, empresa 5 and restaurante 7 gets the source key
            // "Config:CfImpreFacturas:PV:3:12" and the destination key "5:7:PV:" followed by its
            // composed code. Items that failed composition have no DestinationCodigo set and a
            // "{}" payload hash.
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = i.EntityKind == CatalogEntityKind.PuntoVenta
                    ? $"Config:CfImpreFacturas:PV:{i.ParentCodigo}:{i.SourceCodigo}"
                    : $"Config:Sala:{i.SourceCodigo}",
                DestinationKey = i.EntityKind == CatalogEntityKind.PuntoVenta
                    ? $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:PV:{i.DestinationCodigo}"
                    : $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // One failed item is enough to mark the whole run Failed, even if every other item was
            // created or updated.
            await _journal.CompleteRunAsync(
                run.Id,
                items.Any(i => i.Status == MigrationItemStatus.Failed) ? MigrationRunStatus.Failed : MigrationRunStatus.Succeeded,
                cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Any exception, including cancellation, closes the run as Failed.
            // CancellationToken.None lets that journal write go through even when the caller's
            // token is already cancelled, and the original exception is then rethrown.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Payloads are hashed as serialized text, so changing these options (such as indentation)
    /// changes every PayloadHash even when the data is the same. No naming policy is applied, so
    /// property names are written as given.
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
        // The four reads run one after another. ToDictionary throws if two rows share a
        // CodigoImpresion.
        var salas = await _sourceReader.ReadPlanosSalaAsync(profile, cancellationToken);
        var mesas = await _sourceReader.ReadMesasPlanoAsync(profile, cancellationToken);
        var nombresPv = (await _sourceReader.ReadImprePedidosPuntoVentaAsync(profile, cancellationToken))
            .ToDictionary(r => r.CodigoImpresion, r => r.Descripcion);
        var rangosPedirPersonas = await _sourceReader.ReadImpreFacturasPedirPersonasAsync(profile, cancellationToken);

        var items = new List<CatalogMigrationItem>();

        // Halls come before points of sale in the plan, so during execution every hall is upserted
        // before the PVs that reference it by sala.
        items.AddRange(salas.Select(row => BuildSala(row, profile)));
        items.AddRange(BuildPuntosVentaDesdeMesas(mesas, nombresPv, profile, rangosPedirPersonas));

        return items;
    }

    /// <summary>
    /// Produces one PV per distinct (sala, IdPv) pair among tables whose IdPv is positive, ordered
    /// by sala and then by code; tables with a null or non-positive IdPv are ignored. For example,
    /// tables (1, IdPv 4), (1, 4), (2, 4) and (1, null) give the pairs (1,4) and (2,4), so one
    /// printing code used in two halls yields two PVs.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildPuntosVentaDesdeMesas(
        IEnumerable<MesaPlanoSourceRow> mesas,
        IReadOnlyDictionary<int, string> nombresPorCodigoImpresion,
        MigrationProfile profile,
        IEnumerable<ImpreFacturaRangoSourceRow>? rangosPedirPersonas = null)
    {
        var listaMesas = mesas.ToList();
        // A null range list is treated as empty, so every PV then resolves pedir_pax to "N".
        var rangos = rangosPedirPersonas?.ToList() ?? new List<ImpreFacturaRangoSourceRow>();
        var duplas = listaMesas
            .Where(m => m.IdPv is > 0)
            .Select(m => (Sala: m.Sala, CodigoImpresion: m.IdPv!.Value))
            .Distinct()
            .OrderBy(p => p.Sala)
            .ThenBy(p => p.CodigoImpresion)
            .ToList();

        var items = new List<CatalogMigrationItem>();

        foreach (var (sala, codigoImpresion) in duplas)
        {
            // When composition fails, a Failed item is still emitted so that the report and
            // journal show it. It has an empty resource path, a "{}" payload and no destination
            // code.
            if (!PuntoVentaCodigo.TryCompose(sala, codigoImpresion, out var codigoGartatro))
            {
                items.Add(new CatalogMigrationItem
                {
                    EntityKind = CatalogEntityKind.PuntoVenta,
                    SourceCodigo = codigoImpresion,
                    ParentCodigo = sala,
                    SourceDescripcion = $"PV {codigoImpresion} sala {sala}",
                    DestinationEmpresa = profile.GartatroEmpresa,
                    Status = MigrationItemStatus.Failed,
                    PayloadJson = "{}",
                    ResourcePath = string.Empty,
                    Notes = $"No se puede componer código PV: Sala={sala}, CodigoImpresion={codigoImpresion} " +
                            "(máx. 99/99).",
                });
                continue;
            }

            // A code with no name leaves nombreOrigen null, and BuildPuntoVenta then falls back to
            // "PV {code}".
            nombresPorCodigoImpresion.TryGetValue(codigoImpresion, out var nombreOrigen);

            // The full table list is passed, not only the filtered pairs, because the anchor table
            // is chosen among all tables of that hall.
            var pedir = ResolvePedirPax(sala, codigoImpresion, listaMesas, rangos);
            items.Add(BuildPuntoVenta(sala, codigoImpresion, codigoGartatro, nombreOrigen, pedir, profile));
        }

        return items;
    }

    /// <summary>
    /// The source sala number serves as destination code, as the payload "sala" and as the "orden"
    /// value. The same resource path is used for GET, PUT and POST. Status is left at its default
    /// until execution sets it.
    /// </summary>
    private static CatalogMigrationItem BuildSala(PlanoSalaSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Sala,
            SourceCodigo = row.Sala,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Sala,
            ResourcePath = $"/api/ElementoGestion/Sala/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Sala}",
        };

        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["sala"] = row.Sala,
            ["situacion"] = "A",
            ["nombre"] = row.Descripcion,
            ["orden"] = row.Sala,
        };

        // A blank photo leaves the "foto" key out of the payload instead of sending an empty
        // value.
        if (!string.IsNullOrWhiteSpace(row.Foto))
        {
            payload["foto"] = row.Foto;
        }

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Returns "S" or "N" together with a note explaining the choice. The anchor is the lowest
    /// positive table number in the hall that uses this printing code. Ranges are then matched on
    /// printing code and table number only, not on sala. When several ranges contain the anchor,
    /// the one with the largest DesdeMesa wins, and ties go to the smallest HastaMesa. For example,
    /// with anchor 15 and ranges 1–50 and 10–20, the range 10–20 is chosen.
    /// </summary>
    public static (string Valor, string Nota) ResolvePedirPax(
        int sala,
        int codigoImpresion,
        IEnumerable<MesaPlanoSourceRow> mesas,
        IEnumerable<ImpreFacturaRangoSourceRow> rangos)
    {
        var mesaAncla = mesas
            .Where(m => m.Sala == sala && m.IdPv == codigoImpresion && m.Mesa > 0)
            .OrderBy(m => m.Mesa)
            .FirstOrDefault();

        if (mesaAncla is null)
        {
            return ("N", "Sin mesa de plano para resolver pedir_pax; pedir_pax=N.");
        }

        var rango = rangos
            .Where(r => r.CodigoImpresion == codigoImpresion
                        && r.DesdeMesa <= mesaAncla.Mesa
                        && r.HastaMesa >= mesaAncla.Mesa)
            .OrderByDescending(r => r.DesdeMesa)
            .ThenBy(r => r.HastaMesa)
            .FirstOrDefault();

        if (rango is null)
        {
            return ("N", $"Sin rango CfImpreFacturas para mesa {mesaAncla.Mesa}; pedir_pax=N.");
        }

        if (rango.Mesa is null)
        {
            return ("N", $"Rango {rango.DesdeMesa}-{rango.HastaMesa} sin mesa en dbo.Mesas; pedir_pax=N.");
        }

        // A null or zero PedirPersonas gives "N"; any other value gives "S".
        var personas = rango.PedirPersonas.GetValueOrDefault() != 0;
        var valor = personas ? "S" : "N";
        return (
            valor,
            $"Mesas.Mesa={rango.Mesa} rango {rango.DesdeMesa}-{rango.HastaMesa} " +
            $"PedirPersonas={rango.PedirPersonas?.ToString() ?? "NULL"} → pedir_pax={valor}.");
    }

    /// <summary>
    /// Trims the source name, sends external_id as the printing code in invariant-culture text and
    /// fills the remaining payload fields with fixed values. The notes record how the code was
    /// derived, and the upsert later appends to them on success.
    /// </summary>
    private static CatalogMigrationItem BuildPuntoVenta(
        int sala,
        int codigoImpresion,
        int codigoGartatro,
        string? nombreOrigen,
        (string Valor, string Nota) pedir,
        MigrationProfile profile)
    {
        var descripcion = string.IsNullOrWhiteSpace(nombreOrigen)
            ? $"PV {codigoImpresion}"
            : nombreOrigen.Trim();

        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.PuntoVenta,
            SourceCodigo = codigoImpresion,
            ParentCodigo = sala,
            SourceDescripcion = descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = codigoGartatro,
            ResourcePath = $"/api/ElementoGestion/PuntoVenta/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{codigoGartatro}",
            Notes = $"Origen=mesa+CfImpreFacturas. Sala={sala}, CodigoImpresion={codigoImpresion} → " +
                    $"codigo={codigoGartatro}, external_id={codigoImpresion}. {pedir.Nota}",
        };

        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["codigo"] = codigoGartatro,
            ["situacion"] = "A",
            ["nombre"] = descripcion,
            ["sala"] = sala,
            ["external_id"] = codigoImpresion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["VaPorMesa"] = 1,
            ["volver_mapa"] = "S",
            ["pedir_pax"] = pedir.Valor,
            ["clase_pv"] = 1,
            ["tarifa_pvp"] = 1,
            ["almacen"] = 1,
            ["imprimir_ticket"] = "S",
            ["idCanal"] = 0,
            ["color_fondo_kitchen_control"] = "FFFFFD",
            ["mostrar_comandas_en_your_order_is_ready"] = "S",
            ["color_mesas_seating_no_interactivo"] = "#000000",
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// A GET decides between update and create. A 401 or 403 on the GET fails the item at once. An
    /// existing resource gets a PUT. If that PUT answers 404 or 405, or its body looks like
    /// "missing", the code falls through to POST, while any other PUT error fails the item. A GET
    /// that fails or looks like missing (including 500) goes straight to POST. HttpStatus ends up
    /// as the status of the last call made. Success appends to the notes, whereas failure replaces
    /// them, dropping the pedir_pax explanation.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        var label = item.EntityKind == CatalogEntityKind.PuntoVenta ? "Punto de venta" : "Sala";

        try
        {
            var existing = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                item.ResourcePath,
                body: null,
                cancellationToken);

            if (existing.StatusCode is 401 or 403)
            {
                item.HttpStatus = existing.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = "API key rechazada al consultar " + label + ".";
                return;
            }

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
                        ? label + " ya existía; actualizado (PUT)."
                        : item.Notes + " Actualizado (PUT).";
                    return;
                }

                if (LooksLikeMissing(updated.Body, updated.StatusCode)
                    || updated.StatusCode is 404 or 405)
                {
                    // Continuar con POST.
                }
                else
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

            item.HttpStatus = created.StatusCode;
            if (created.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                    ? label + " creado (POST)."
                    : item.Notes + " Creado (POST).";
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = $"POST falló HTTP {created.StatusCode}: {Truncate(created.Body)}";
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Error migrando {Label} {Codigo}", label, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = exception.Message;
        }
    }

    /// <summary>
    /// A 404 or 405 counts as missing whatever the body says. Otherwise a non-blank body is
    /// searched case-insensitively for two markers, so a 200 whose body says "No existe" still
    /// leads to a POST. A blank body with any other status counts as present.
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

        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
               || body.Contains("ElementoNoExiste", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items)
    {
        // GeneratedAtUtc is the time the report object is created, which comes after all API calls
        // have finished.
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
    /// The checks run in order and throw on the first one that fails. Because ExecuteAsync calls
    /// this before creating a journal run, an invalid profile leaves no run behind.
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

    private static string ComputeHash(string payload)
    {
        // Convert.ToHexString produces uppercase hex, so each hash is 64 characters.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// The text is trimmed before its length is measured. A result longer than max keeps its first
    /// 180 characters plus "…", for 181 characters in total. A null or blank value returns an empty
    /// string.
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

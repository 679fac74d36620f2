/*
 * Migrates physical printers and dish-type printer assignments from a source catalog to the
 * Gartatro API. BuildPlanAsync reads three source row sets and turns them into
 * CatalogMigrationItem records, each carrying a resource path and a JSON payload. PreviewAsync
 * returns that plan without opening a journal run or calling the API. ExecuteAsync opens a journal
 * run and walks the plan in order, reporting progress. It either marks each eligible item
 * simulated or upserts it through a GET probe followed by PUT or POST, then journals key mappings
 * and closes the run on both the success and the exception paths.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CashMigrator.Application.Migration;

/// <summary>
/// §12.3 Impresoras físicas — pestaña <b>Impresoras físicas</b> (CfImpreFisicas).
/// </summary>
public sealed class ImpresoraFisicaMigrationService
{
    /// <summary>
    /// Shared by both payload builders; PayloadHash in the journal is computed over the serialized
    /// text, so changing this formatting changes every stored hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// The reader supplies printers, table-plan rows and CfImprePedidos rows; the client performs
    /// the HTTP calls; the journal records runs and key mappings.
    /// </summary>
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ImpresoraFisicaMigrationService> _logger;

    public ImpresoraFisicaMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ImpresoraFisicaMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the same plan as ExecuteAsync but sends nothing, so items keep their planning status
    /// and the report carries Guid.Empty because no run exists.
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
        // Validation runs before CreateRunAsync, so an incomplete profile throws without leaving
        // an open journal run behind.
        EnsureSelection(profile);
        var scope = profile.SimulationMode
            ? "ImpresoraFisicaSimulation"
            : "ImpresoraFisicaWrite";
        // The scope string separates simulation runs from write runs in the journal.
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, scope, cancellationToken);

        // Plan building sits inside the try, so a failing source read still closes the run as
        // CompletedWithErrors.
        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress counts every item, skipped ones included, so current reaches total even
                // when some items are passed over.
                MigrationProgressReporter.Report(progress, current, total, "Impresoras / TipoPlato");

                // Items rejected during planning, such as printers with an unsupported
                // TipoConexion, keep their status and notes and are never sent.
                if (item.Status is MigrationItemStatus.Failed or MigrationItemStatus.Skipped)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Simulated;
                    item.Notes = AppendNote(item.Notes, "Simulación: no se envió a Gartatro.");
                    continue;
                }

                // UpsertAsync records its outcome on the item itself and swallows HTTP and other
                // errors; only cancellation of this token escapes to the catch below.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // For TipoPlatoImpresora items, SourceCodigo holds pvGartatro, ParentCodigo the dish
            // type and DestinationCodigo the printer, so both keys are built from those fields.
            // Skipped printers are journaled too, and their hash is that of "{}".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = i.EntityKind == CatalogEntityKind.TipoPlatoImpresora
                    ? $"Config:CfImprePedidos:{i.SourceCodigo}:{i.ParentCodigo}:{i.DestinationCodigo}"
                    : $"{profile.CodigoLocal}:imprefisica:{i.SourceCodigo}",
                DestinationKey = i.EntityKind == CatalogEntityKind.TipoPlatoImpresora
                    ? $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.SourceCodigo}:{i.DestinationCodigo}:{i.ParentCodigo}"
                    : $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });
            // Every planned item is mapped, whatever its final status, so the journal holds one
            // mapping per item.
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // Only Failed items downgrade the run; Skipped and Simulated items still yield
            // Completed.
            var hasErrors = items.Any(i => i.Status == MigrationItemStatus.Failed);
            await _journal.CompleteRunAsync(
                run.Id,
                hasErrors ? MigrationRunStatus.CompletedWithErrors : MigrationRunStatus.Completed,
                cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the failure was the caller's
            // own cancellation, and the bare throw then rethrows the original exception.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithErrors, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Printer items come first and dish-type assignments are appended after them, so ExecuteAsync
    /// sends the printers before the assignments that name them.
    /// </summary>
    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var impresoras = await _sourceReader.ReadImpreFisicasAsync(profile, cancellationToken);
        var items = impresoras.Select(row => BuildItem(row, profile)).ToList();

        var mesas = await _sourceReader.ReadMesasPlanoAsync(profile, cancellationToken);
        // Keys are source IdPv values, which CfImprePedidos rows match through CodigoImpresion.
        var pvGartatroPorCodigoImpresion = BuildPvGartatroPorCodigoImpresion(mesas);

        var tipoPlatoImpresora = await _sourceReader.ReadImprePedidosTipoPlatoImpresoraAsync(profile, cancellationToken);
        items.AddRange(BuildTipoPlatoImpresoraItems(tipoPlatoImpresora, profile, pvGartatroPorCodigoImpresion));

        return items;
    }

    /// <summary>
    /// CfMesasPlano.CodigoImpresion → PV nativo; el destino Gartatro es Mesas.IdPvGartatro (múltiples PVs por impresión).
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<int>> BuildPvGartatroPorCodigoImpresion(
        IEnumerable<MesaPlanoSourceRow> mesas)
    {
        // Rows lacking a positive IdPv or IdPvGartatro are dropped. For example, IdPv 5 on tables
        // with IdPvGartatro 12, 3 and 12 gives 5 → [3, 12], distinct and ascending.
        return mesas
            .Where(m => m.IdPvGartatro is > 0 && m.IdPv is > 0)
            .GroupBy(m => m.IdPv!.Value)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<int>)g.Select(m => m.IdPvGartatro!.Value).Distinct().OrderBy(c => c).ToList());
    }

    /// <summary>
    /// Deriva impresoras por tipo plato desde CfImprePedidos conectada por código de impresión nativo.
    /// pv_gartatro viene de Mesas.IdPvGartatro; si no se proporciona el mapa, usa CodigoImpresion como PV.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildTipoPlatoImpresoraItems(
        IEnumerable<ImprePedidoTipoPlatoImpresoraSourceRow> rows,
        MigrationProfile profile,
        IReadOnlyDictionary<int, IReadOnlyList<int>>? pvGartatroPorCodigoImpresion = null)
    {
        // The dedup key omits CodigoImpresion, so two impression codes resolving to the same PV,
        // printer and dish type produce one item, and the first one keeps its Notes and origin
        // field.
        var seen = new HashSet<(int PvGartatro, int Impresora, int TipoPlato)>();
        var items = new List<CatalogMigrationItem>();

        void TryAdd(int pvGartatro, int codigoImpresion, int impresora, int tipoPlato, string origenCampo)
        {
            if (!seen.Add((pvGartatro, impresora, tipoPlato)))
            {
                return;
            }

            items.Add(BuildTipoPlatoImpresora(pvGartatro, codigoImpresion, impresora, tipoPlato, origenCampo, profile));
        }

        foreach (var row in rows)
        {
            // A row needs a dish type (Logica ≥ 1), a non-zero main printer and a non-zero copy
            // count, with a null CantCopias counted as zero.
            if (row.Logica < 1 || row.Fisica == 0 || row.CantCopias.GetValueOrDefault() == 0)
            {
                continue;
            }

            // With a map, an impression code absent from it resolves to no PVs and the row adds
            // nothing. For example, code 5 mapped to [3, 12] with Fisica 2, FisicaCopia 7 and
            // Logica 3 yields (3,2,3), (3,7,3), (12,2,3) and (12,7,3), in that order.
            foreach (var pvGartatro in ResolvePvGartatroDestinos(row.CodigoImpresion, pvGartatroPorCodigoImpresion))
            {
                TryAdd(pvGartatro, row.CodigoImpresion, row.Fisica, row.Logica, "Fisica");

                // The copy printer is added only when it is positive, has a non-zero copy count
                // and differs from the main printer.
                if (row.FisicaCopia is > 0 && row.CantCopiasCopia.GetValueOrDefault() != 0 && row.FisicaCopia != row.Fisica)
                {
                    TryAdd(pvGartatro, row.CodigoImpresion, row.FisicaCopia!.Value, row.Logica, "FisicaCopia");
                }
            }
        }

        return items;
    }

    private static IReadOnlyList<int> ResolvePvGartatroDestinos(
        int codigoImpresion,
        IReadOnlyDictionary<int, IReadOnlyList<int>>? pvGartatroPorCodigoImpresion)
    {
        // Without a map the impression code itself is taken as the PV, which is the fallback
        // described in the summary above.
        if (pvGartatroPorCodigoImpresion is null)
        {
            return [codigoImpresion];
        }

        // A map entry that exists but is empty is treated the same as a missing entry.
        return pvGartatroPorCodigoImpresion.TryGetValue(codigoImpresion, out var pvs) && pvs.Count > 0
            ? pvs
            : [];
    }

    /// <summary>
    /// Unlike BuildItem, this never marks an item Skipped; the PV, printer and dish type appear
    /// identically in the path and in the payload.
    /// </summary>
    public static CatalogMigrationItem BuildTipoPlatoImpresora(
        int pvGartatro,
        int codigoImpresion,
        int impresora,
        int tipoPlato,
        string origenCampo,
        MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoPlatoImpresora,
            SourceCodigo = pvGartatro,
            ParentCodigo = tipoPlato,
            SourceDescripcion = $"PV {pvGartatro} · TipoPlato {tipoPlato} · Imp {impresora}",
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = impresora,
            ResourcePath =
                $"/api/ElementoGestion/TipoPlato/Impresora/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{pvGartatro}/{impresora}/{tipoPlato}",
            Notes =
                $"Origen=CfImprePedidos.{origenCampo}. " +
                $"CodigoImpresion={codigoImpresion} → pvGartatro={pvGartatro}, " +
                $"Logica(TipoPlato)={tipoPlato}, impresora={impresora}.",
        };

        // The payload repeats empresa and restaurante from the profile, so both must already be
        // validated by EnsureSelection.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["pv"] = pvGartatro,
            ["impresora"] = impresora,
            ["tipo_plato"] = tipoPlato,
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// The legacy overload reuses the PV as the impression code, so its Notes show CodigoImpresion
    /// equal to pvGartatro.
    /// </summary>
    [Obsolete("Use BuildTipoPlatoImpresora(pvGartatro, codigoImpresion, ...)")]
    public static CatalogMigrationItem BuildTipoPlatoImpresora(
        int pv,
        int impresora,
        int tipoPlato,
        string origenCampo,
        MigrationProfile profile)
        => BuildTipoPlatoImpresora(pv, pv, impresora, tipoPlato, origenCampo, profile);

    /// <summary>
    /// Printers are keyed by Fisica for both source and destination code; a blank description falls
    /// back to a name such as "Impresora 4" for Fisica 4.
    /// </summary>
    internal static CatalogMigrationItem BuildItem(ImpreFisicaSourceRow row, MigrationProfile profile)
    {
        var nombre = string.IsNullOrWhiteSpace(row.Descripcion) ? $"Impresora {row.Fisica}" : row.Descripcion.Trim();
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ImpresoraFisica,
            SourceCodigo = row.Fisica,
            SourceDescripcion = nombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Fisica,
            ResourcePath =
                $"/api/ElementoGestion/Gestion/Impresora/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.Fisica}",
        };

        // Unsupported connection types are planned but marked Skipped with a "{}" payload, so
        // ExecuteAsync never sends them yet they still appear in the report.
        if (!TryMapTipoImpresora(row.TipoConexion, out var tipoImpresora))
        {
            item.Status = MigrationItemStatus.Skipped;
            item.PayloadJson = "{}";
            item.Notes = $"TipoConexion={row.TipoConexion?.ToString() ?? "null"} no soportado (esperado 1, 2 o 3).";
            return item;
        }

        var direccionIp = MapDireccionIp(row);

        // nombre and nom_imp carry the same name, and a null FisicaAuxiliar becomes 0 as the
        // fallback printer.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["codigo"] = row.Fisica,
            ["situacion"] = "A",
            ["nombre"] = nombre,
            ["nom_imp"] = nombre,
            ["observ"] = "",
            ["bloq"] = 0,
            ["num_tickets"] = 1,
            ["TipoImpresora"] = tipoImpresora,
            ["direccion_ip"] = direccionIp,
            ["impresora_fallback_sin_conexion"] = row.FisicaAuxiliar ?? 0,
            ["impresora_off"] = 0,
        };

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        item.Notes =
            $"Origen=CfImpreFisicas.Fisica={row.Fisica}. TipoConexion={row.TipoConexion} → TipoImpresora={tipoImpresora}; " +
            $"direccion_ip='{direccionIp}'.";
        return item;
    }

    /// <summary>
    /// Types 1 and 2 both map to 0 and type 3 maps to 1; null or any other value fails and leaves
    /// the out value at 0.
    /// </summary>
    public static bool TryMapTipoImpresora(int? tipoConexion, out int tipoImpresora)
    {
        switch (tipoConexion)
        {
            case 1:
            case 2:
                tipoImpresora = 0;
                return true;
            case 3:
                tipoImpresora = 1;
                return true;
            default:
                tipoImpresora = 0;
                return false;
        }
    }

    /// <summary>TipoConexión 1→NombreConexion, 2→'COM'+PuertoConexion, 3→''.</summary>
    public static string MapDireccionIp(ImpreFisicaSourceRow row)
    {
        // For example, type 2 with PuertoConexion 3 gives "COM3", with a null port it gives
        // "COM0", and type 1 with a null name gives an empty string.
        return row.TipoConexion switch
        {
            1 => row.NombreConexion?.Trim() ?? string.Empty,
            2 => $"COM{row.PuertoConexion ?? 0}",
            3 => string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Probes with GET, updates with PUT when the resource exists, and otherwise creates it with
    /// POST; a PUT that reports not-found also falls through to POST.
    /// </summary>
    private async Task UpsertAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        CancellationToken cancellationToken)
    {
        var label = item.EntityLabel;
        try
        {
            var exists = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            // A rejected key fails the item immediately, so no write is attempted with credentials
            // the API refuses.
            if (exists.StatusCode is 401 or 403)
            {
                item.HttpStatus = exists.StatusCode;
                item.Status = MigrationItemStatus.Failed;
                item.Notes = AppendNote(item.Notes, $"API key rechazada al consultar {label}.");
                return;
            }

            // A successful GET whose body says the element is missing, for instance containing
            // "ElementoNoExiste", counts as not found. Any non-success GET status other than 401
            // or 403 also leads to POST.
            var found = exists.IsSuccessStatusCode && !LooksLikeMissing(exists.Body, exists.StatusCode);
            if (found)
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, $"{label} actualizado (PUT).");
                    return;
                }

                // Failures other than 404, 410 or a missing-element body stop here as Failed and
                // skip the POST.
                if (!LooksLikeMissing(put.Body, put.StatusCode) && put.StatusCode is not (404 or 410))
                {
                    item.Status = MigrationItemStatus.Failed;
                    item.Notes = AppendNote(item.Notes, $"PUT falló HTTP {put.StatusCode}: {Truncate(put.Body)}");
                    return;
                }
            }

            var post = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = post.StatusCode;
            if (post.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, $"{label} creado (POST).");
                return;
            }

            item.Status = MigrationItemStatus.Failed;
            item.Notes = AppendNote(item.Notes, $"POST falló HTTP {post.StatusCode}: {Truncate(post.Body)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any exception except cancellation of this token is recorded on the item, so one bad
            // item does not abort the run; the catch filter lets real cancellation propagate.
            _logger.LogWarning(ex, "Error migrando {Label} {Codigo}", label, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = AppendNote(item.Notes, ex.Message);
        }
    }

    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items)
    {
        // GeneratedAtUtc is taken when the report is built, after all upserts in ExecuteAsync.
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
    /// Checks run in this order, so the first missing setting decides which message the user sees.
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

    private static string AppendNote(string notes, string value)
        => string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    private static bool LooksLikeMissing(string body, int statusCode)
    {
        // Status alone decides for 404 and 410; otherwise the body is matched case-insensitively,
        // and an empty body never counts as missing.
        if (statusCode is 404 or 410)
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

    private static string ComputeHash(string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // For example, a 200-character body becomes its first 180 characters plus "…", while a
        // blank body becomes an empty string.
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

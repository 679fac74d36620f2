/*
 * For one profile, reads printer rows from the catalog source, turns each row into a TipoPlato
 * payload, and then previews, simulates or writes the payloads to Gartatro. PreviewAsync only
 * builds the plan. ExecuteAsync also opens a journal run, walks the items while reporting
 * progress, upserts each one unless simulating, saves one key mapping per item, and closes the run
 * as Failed if any item failed. UpsertAsync chooses between PUT and POST from a preceding GET and
 * records the outcome on the item instead of throwing, so one bad row does not stop the rest.
 * Cancellation is the exception: it marks the run Failed and then aborts it.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Builds one TipoPlato per source printer row and, unless simulating, upserts each into Gartatro
/// by GET, then PUT or POST.
/// </summary>
public sealed class TipoPlatoMigrationService
{
    /// <summary>
    /// Used both as the key of the single entry in "descripciones", serialized as the string "1",
    /// and as that entry's numeric "idioma" field.
    /// </summary>
    public const int IdiomaPorDefecto = 1;

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<TipoPlatoMigrationService> _logger;

    public TipoPlatoMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<TipoPlatoMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Makes no journal run and no API call; the report carries Guid.Empty as its run id.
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
        // Validation happens before the journal run is created, so an incomplete profile leaves no
        // run record.
        EnsureSelection(profile);
        var operation = profile.SimulationMode ? "TipoPlatoSimulation" : "TipoPlatoWrite";
        MigrationRun run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, operation, cancellationToken);

        try
        {
            List<CatalogMigrationItem> items = await BuildPlanAsync(profile, cancellationToken);
            int total = items.Count;
            int current = 0;

            foreach (CatalogMigrationItem item in items)
            {
                current++;
                // Progress is reported before each item is handled and counts from 1: three items
                // produce 1/3, 2/3 and 3/3.
                MigrationProgressReporter.Report(progress, current, total, "Tipos de plato");

                // Items already marked Failure during planning are left as they are, but they
                // still appear in the mappings and count toward the final status.
                if (item.Status == MigrationItemStatus.Failure)
                {
                    continue;
                }

                // Any existing note is kept, and the simulation notice is appended after it.
                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Simulated;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // Builds one mapping per item, simulated and failed items included. With CodigoLocal
            // 5, empresa 2 and codigo 12, the keys are "5:12" and "2:12".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.TipoPlato.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // A single failed item marks the whole run Failed; otherwise the run is Completed,
            // simulations included.
            MigrationRunStatus finalStatus = items.Any(i => i.Status == MigrationItemStatus.Failure)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, finalStatus, cancellationToken);

            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // This passes no token, so a cancelled run still records its Failed status here
            // before the cancellation propagates.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        IReadOnlyList<ImpresoraSourceRow> rows = await _sourceReader.ReadImpresorasAsync(profile, cancellationToken);
        return rows.Select(row => BuildTipoPlato(row, profile)).ToList();
    }

    /// <summary>
    /// The destination code, the "orden" field and the resource path all reuse the source printer
    /// code, so running this again targets the same Gartatro record.
    /// </summary>
    private static CatalogMigrationItem BuildTipoPlato(ImpresoraSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoPlato,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath = $"/api/ElementoGestion/TipoPlato/{profile.GartatroEmpresa}/{row.Codigo}"
        };

        string descripcion = row.Descripcion;
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = row.Codigo,
            ["situacion"] = "A",
            ["observ"] = "",
            ["bloq"] = 0,
            ["control"] = "0",
            ["foto"] = "",
            ["color_boton"] = 0,
            ["imp_en_definicion"] = "S",
            ["orden"] = row.Codigo,
            ["color_impresion"] = 0,
            ["GrupoCocina"] = 1,
            ["tipo_letra_tipo_plato"] = 0,
            ["color_pantalla_cocina"] = "FFFFFD",
            ["imprimir_negrita_por_pv"] = "N",
            ["imprimir_ticket_cocina_por_articulo"] = "N",
            ["cantar_automaticamente_al_vender"] = "G",
            ["descripcion_principal"] = descripcion,
            ["descripciones"] = new Dictionary<string, object?>
            {
                [IdiomaPorDefecto.ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object?>
                {
                    ["empresa"] = profile.GartatroEmpresa,
                    ["codigo"] = row.Codigo,
                    ["nombre"] = descripcion,
                    ["bloq"] = 0,
                    ["control"] = "",
                    ["idioma"] = IdiomaPorDefecto,
                    ["nombre_marcado"] = descripcion,
                    ["nombre_cocina"] = descripcion
                }
            }
        };

        // Dictionary keys, including mixed-case ones such as GrupoCocina, are written as given.
        // This indented output is also what ComputeHash hashes, so changing these options changes
        // every stored hash.
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            JalvoTixResponse head = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            // A 401 or 403 on the lookup stops this item without attempting any write.
            if (head.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden)
            {
                item.HttpStatus = head.StatusCode;
                item.Status = MigrationItemStatus.Failure;
                item.Notes = "API key rechazada al consultar TipoPlato.";
                return;
            }

            // A success status whose body contains "No existe" is treated as not found, so the
            // record is created with POST.
            bool exists = head.IsSuccessStatusCode && !LooksLikeMissing(head.Body);
            if (exists)
            {
                JalvoTixResponse update = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = update.StatusCode;
                if (update.IsSuccessStatusCode)
                {
                    // An update through PUT is recorded as Skipped, so Created is reserved for new
                    // records.
                    item.Status = MigrationItemStatus.Skipped;
                    item.Notes = "TipoPlato ya existía; actualizado (PUT).";
                }
                else
                {
                    item.Status = MigrationItemStatus.Failure;
                    item.Notes = $"PUT falló HTTP {update.StatusCode}: {Truncate(update.Body)}";
                }
                return;
            }

            JalvoTixResponse create = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = create.StatusCode;
            if (create.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = "TipoPlato creado (POST).";
            }
            else
            {
                item.Status = MigrationItemStatus.Failure;
                item.Notes = $"POST falló HTTP {create.StatusCode}: {Truncate(create.Body)}";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Every error becomes an item failure carrying its message, except an
            // OperationCanceledException raised while this token is cancelled. That one propagates
            // to ExecuteAsync, which marks the run Failed. A cancellation that this token did not
            // cause is still recorded here as an item failure.
            _logger.LogWarning(ex, "Error migrando TipoPlato {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failure;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// The check ignores case; an empty or whitespace body never counts as missing.
    /// </summary>
    private static bool LooksLikeMissing(string? body) =>
        !string.IsNullOrWhiteSpace(body)
        && body.Contains("No existe", StringComparison.OrdinalIgnoreCase);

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

    /// <summary>
    /// Throws InvalidOperationException with a message naming the field to fill in on the Conexión
    /// tab. A zero or negative code counts as not selected.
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

        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl) || string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            throw new InvalidOperationException("Configure URL y API Key de Gartatro en Conexión.");
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 payload as 64 uppercase hex characters.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Null or whitespace gives an empty string. Otherwise the value is trimmed and cut to at most
    /// max characters plus an ellipsis; for example, a 200-character body becomes its first 180
    /// characters followed by "…".
    /// </summary>
    private static string Truncate(string? value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };
}

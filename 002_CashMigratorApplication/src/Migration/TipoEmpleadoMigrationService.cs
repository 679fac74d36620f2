/*
 * Migrates employee permission rows from the source catalogue into TipoEmpleado records on the
 * destination API, one record per row. BuildPlanAsync turns each row into a CatalogMigrationItem
 * that carries a resource path scoped to the restaurant and an indented JSON body. PreviewAsync
 * only returns that plan. ExecuteAsync opens a journal run, then sends or simulates each item,
 * saves one key mapping per item and closes the run. UpsertAsync uses a first GET to choose
 * between PUT and POST, and records the outcome on the item instead of throwing.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

public sealed class TipoEmpleadoMigrationService
{
    /// <summary>
    /// Output is indented and dictionary keys are written exactly as given. The stored payload hash
    /// is taken over this exact text, so changing these options changes every hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<TipoEmpleadoMigrationService> _logger;

    public TipoEmpleadoMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<TipoEmpleadoMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Validates the profile and builds the plan without calling the journal or the API. Guid.Empty
    /// marks the report as not tied to any run.
    /// </summary>
    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        return CreateReport(Guid.Empty, profile, items);
    }

    /// <summary>
    /// The journal run is created before the plan is built, so a failure while reading the source
    /// still leaves a run, which the catch block closes as CompletedWithErrors. Simulation differs
    /// from writing only in the operation name sent to the journal and in skipping the API calls.
    /// </summary>
    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);

        var operation = profile.SimulationMode
            ? "TipoEmpleadoSimulation"
            : "TipoEmpleadoWrite";

        var run = await _journal.CreateRunAsync(
            profile.SessionLabel,
            profile.CodigoLocal,
            operation,
            cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress is reported before any item is skipped, so current still reaches total.
                // With three rows the reports are 1/3, 2/3 and 3/3.
                MigrationProgressReporter.Report(progress, current, total, "Tipos de empleado");

                // Items already marked Error in the plan keep that state and are never sent.
                if (item.Status == MigrationItemStatus.Error)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Prepared;
                    // Adds the simulation note after any existing note, separated by a space,
                    // rather than replacing it.
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // One mapping is saved per item, whatever its status. Example: CodigoLocal 7, CodPermi
            // 3, empresa 2 and restaurante 5 give source key "7:3" and destination key "2:5:3".
            var records = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.TipoEmpleado.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{profile.GartatroRestaurante}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, records, cancellationToken);

            // Only Error items make the run CompletedWithErrors. Prepared, Created and Updated
            // items all count as success.
            var finalStatus = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.CompletedWithErrors
                : MigrationRunStatus.Completed;

            await _journal.CompleteRunAsync(run.Id, finalStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // CancellationToken.None lets the run be closed even when the failure came from the
            // caller's cancelled token. The exception is then rethrown.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithErrors, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadEmpleadoPermisAsync(profile, cancellationToken);
        return rows.Select(row => BuildTipoEmpleado(row, profile)).ToList();
    }

    /// <summary>
    /// Reuses the source code unchanged as the destination code. Example: empresa 2, restaurante 5
    /// and CodPermi 3 give /api/ElementoGestion/TipoEmpleado/2/5/3. The item's status is not set
    /// here.
    /// </summary>
    private static CatalogMigrationItem BuildTipoEmpleado(EmpleadoPermiSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoEmpleado,
            SourceCodigo = row.CodPermi,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.CodPermi,
            ResourcePath = $"/api/ElementoGestion/TipoEmpleado/{profile.GartatroEmpresa}/{profile.GartatroRestaurante}/{row.CodPermi}"
        };

        var body = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["restaurante"] = profile.GartatroRestaurante,
            ["codigo"] = row.CodPermi,
            ["situacion"] = "A",
            ["nombre"] = row.Descripcion,
            ["mostrar_front"] = "S"
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// A 401 or 403 on the GET stops with an error. A successful GET whose body does not look like
    /// a not-found message leads to a PUT of the full payload. Anything else leads to a POST to the
    /// same path. Each branch stores the HTTP status and a note on the item.
    /// </summary>
    private async Task UpsertAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        CancellationToken cancellationToken)
    {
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
                item.Status = MigrationItemStatus.Error;
                item.Notes = "API key rechazada al consultar TipoEmpleado.";
                return;
            }

            // A successful response whose body contains "No existe" is treated as absent, so the
            // record is created with POST instead of being updated.
            if (getResponse.IsSuccessStatusCode && !LooksLikeMissing(getResponse.Body))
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
                    item.Notes = "TipoEmpleado ya existía; actualizado (PUT).";
                }
                else
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}";
                }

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
                item.Notes = "TipoEmpleado creado (POST).";
            }
            else
            {
                item.Status = MigrationItemStatus.Error;
                item.Notes = $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation of this call's own token escape to ExecuteAsync. Any
            // other exception is logged and turned into an item error so the loop moves on, and
            // that includes an OperationCanceledException not caused by that token.
            _logger.LogWarning(ex, "Error migrando TipoEmpleado {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// Only a non-blank body is inspected, and the status code plays no part here. A GET that is
    /// not successful reaches POST whatever this returns.
    /// </summary>
    private static bool LooksLikeMissing(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(
        Guid runId,
        MigrationProfile profile,
        IReadOnlyList<CatalogMigrationItem> items)
    {
        return new CatalogMigrationReport
        {
            RunId = runId,
            GeneratedAtUtc = DateTime.UtcNow,
            SimulationMode = profile.SimulationMode,
            CodigoLocal = profile.CodigoLocal,
            GartatroEmpresa = profile.GartatroEmpresa,
            Items = items
        };
    }

    /// <summary>
    /// Throws on the first missing selection, checking in this order: local code, company,
    /// restaurant, then base URL or API key. Zero or negative codes count as missing.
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
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Null or blank input gives an empty string. Otherwise the trimmed text is cut to max
    /// characters plus an ellipsis, so a 200-character body becomes 180 characters followed by "…".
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

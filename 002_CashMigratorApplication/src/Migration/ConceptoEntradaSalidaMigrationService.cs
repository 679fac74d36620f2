/*
 * Reads MvtDesc stock movement reasons from the source and maps each one to a Gartatro
 * ConceptoEntradaSalida request. The request path uses the source Codigo, and the body derives
 * tipo and situacion from the source flags. PreviewAsync returns that plan without side effects.
 * ExecuteAsync records a journal run, then dry-runs or upserts each item through GET, then PUT or
 * POST. It stores a key mapping and payload hash per item and closes the run with a status based
 * on whether any item failed. Notes begin with a description of the source mapping, and AppendNote
 * adds later outcomes to it.
 */
using System.Net.Http;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migrates MvtDesc stock in/out reasons into Gartatro ConceptoEntradaSalida records, keyed by the
/// source Codigo.
/// </summary>
public sealed class ConceptoEntradaSalidaMigrationService
{
    /// <summary>
    /// Collaborators used by the plan, the upsert calls and the run journal, respectively.
    /// </summary>
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ConceptoEntradaSalidaMigrationService> _logger;

    public ConceptoEntradaSalidaMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ConceptoEntradaSalidaMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    public async Task<CatalogMigrationReport> PreviewAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        // Nothing is read from the source until the profile names a local, a company, a URL and a
        // key.
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        // Preview reports carry Guid.Empty because no journal run exists for them.
        return CreateReport(Guid.Empty, profile, items);
    }

    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        // The run type tells simulated runs apart from real writes in the journal.
        var runType = profile.SimulationMode
            ? "ConceptoEntradaSalidaSimulation"
            : "ConceptoEntradaSalidaWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, runType, cancellationToken);

        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Reported before any skip, so the counter advances for every planned item.
                MigrationProgressReporter.Report(progress, current, total, "Conceptos entrada/salida");

                // Planning here never sets Error, so this only skips items whose status already
                // arrives as Error.
                if (item.Status == MigrationItemStatus.Error)
                    continue;

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.DryRun;
                    // Keeps the origin note from BuildConcepto and adds the simulation marker
                    // after it.
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // The source key combines the local, a fixed entity tag and the MvtDesc Codigo. The
            // destination key pairs the company with the same Codigo, since the code is carried
            // over unchanged.
            var keys = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.ConceptoEntradaSalida.ToString(),
                SourceKey = $"{profile.CodigoLocal}:concepto-es:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, keys, cancellationToken);

            // Any Error item downgrades the run to CompletedWithWarnings; otherwise it is
            // Completed.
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
        var rows = await _sourceReader.ReadMvtDescAsync(profile, cancellationToken);
        // The list is built in full before any API call, so the progress total is known from the
        // start.
        return rows.Select(row => BuildConcepto(row, profile)).ToList();
    }

    private static CatalogMigrationItem BuildConcepto(MvtDescSourceRow row, MigrationProfile profile)
    {
        // Only an explicit true makes an entry reason "E"; any other value, including false, maps
        // to "S".
        var tipo = row.Entrada == true ? "E" : "S";
        // Only an explicit false marks the reason as "B". For example, Activo null gives "A", and
        // mostrar_front then becomes "S".
        var situacion = row.Activo == false ? "B" : "A";

        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ConceptoEntradaSalida,
            SourceCodigo = row.Codigo,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = row.Codigo,
            ResourcePath = $"/api/ElementoGestion/ConceptoEntradaSalida/{row.Codigo}",
            Notes = $"Origen=MvtDesc. Entrada={(row.Entrada == true ? "S" : "N")} → tipo={tipo}."
        };

        var body = new Dictionary<string, object?>
        {
            ["codigo"] = row.Codigo,
            ["empresa"] = profile.GartatroEmpresa,
            ["situacion"] = situacion,
            ["nombre"] = row.Descripcion,
            ["tipo"] = tipo,
            ["mostrar_front"] = situacion == "A" ? "S" : "N"
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// GET decides the method: a record that exists is updated with PUT, and a missing one is
    /// created with POST. A PUT that reports the record as missing also falls back to POST.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            var getResponse = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
            // A key rejected on the lookup ends the item as Error without any write attempt.
            if (getResponse.StatusCode is 401 or 403)
            {
                item.HttpStatus = getResponse.StatusCode;
                item.Status = MigrationItemStatus.Error;
                item.Notes = "API key rechazada al consultar ConceptoEntradaSalida.";
                return;
            }

            // A successful GET whose body holds a "does not exist" marker is treated like a 404
            // and goes to POST.
            if (getResponse.IsSuccessStatusCode && !LooksLikeMissing(getResponse.Body, getResponse.StatusCode))
            {
                var putResponse = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = putResponse.StatusCode;
                if (putResponse.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, "ConceptoEntradaSalida actualizado (PUT).");
                    return;
                }

                // Any PUT failure other than a "missing" response ends as Error; missing responses
                // drop through to the POST below.
                if (!LooksLikeMissing(putResponse.Body, putResponse.StatusCode) &&
                    putResponse.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = AppendNote(item.Notes, $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}");
                    return;
                }
            }

            var postResponse = await _apiClient.SendAsync(profile, HttpMethod.Post, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = postResponse.StatusCode;

            if (postResponse.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, "ConceptoEntradaSalida creado (POST).");
                return;
            }

            item.Status = MigrationItemStatus.Error;
            item.Notes = AppendNote(item.Notes, $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Error migrando ConceptoEntradaSalida {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = ex.Message;
        }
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

    /// <summary>
    /// Throws InvalidOperationException on the first missing setting; the company and local must
    /// both be positive.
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
    /// Joins with a single space; when notes are blank, the new value stands alone.
    /// </summary>
    private static string AppendNote(string notes, string value) =>
        string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    /// <summary>
    /// 404 and 405 mean missing. Otherwise the body must contain either marker, in any case; a
    /// blank body is never missing.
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

    /// <summary>
    /// The hash is taken over the indented JSON, so changing JsonOptions changes every stored hash,
    /// even for the same data.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// A body of 300 characters becomes its first 180 trimmed characters followed by "…".
    /// </summary>
    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    /// <summary>
    /// Shared by every item; dictionary keys keep their spelling, and the indentation is part of
    /// what ComputeHash sees.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };
}

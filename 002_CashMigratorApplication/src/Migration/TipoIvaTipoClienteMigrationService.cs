/*
 * Creates or updates a fixed set of seven reference records on the destination API. These are
 * three VAT rates, three client types under the profile's company, and the name of business centre
 * 1, taken from the source's client name. BuildPlan produces the items and their JSON bodies, and
 * PreviewAsync returns them without sending anything. ExecuteAsync opens a journal run, sends or
 * simulates each Pending item through UpsertAsync, stores one key mapping per item and closes the
 * run. UpsertAsync chooses PUT, POST or no write from a first GET plus a fallback when the PUT
 * fails, and adds each outcome to the item's existing notes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

public sealed class TipoIvaTipoClienteMigrationService
{
    /// <summary>
    /// Destination code of the only business centre this service writes. It sets the centre's
    /// resource path, its body code and its destination key.
    /// </summary>
    public const int CentroNegocioCodigo = 1;

    /// <summary>
    /// Indented output with dictionary keys written as given. Payload hashes are taken over this
    /// exact text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<TipoIvaTipoClienteMigrationService> _logger;

    public TipoIvaTipoClienteMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<TipoIvaTipoClienteMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        return CreateReport(Guid.Empty, profile, items);
    }

    /// <summary>
    /// The journal run starts before the client name is read, so a read failure still yields a run,
    /// which the catch block closes as CompletedWithErrors before rethrowing.
    /// </summary>
    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSelection(profile);

        var operation = profile.SimulationMode
            ? "TipoIvaTipoClienteSimulation"
            : "TipoIvaTipoClienteWrite";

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
                MigrationProgressReporter.Report(progress, current, total, "IVA / Tipo cliente / Centro");

                // Only Pending items are sent or simulated. A business centre already marked
                // Skipped keeps that status and note, and it still gets a mapping record without
                // any API call.
                if (item.Status != MigrationItemStatus.Pending)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    item.Status = MigrationItemStatus.Prepared;
                    item.Notes = AppendNote(item.Notes, "Simulación: no se envió a Gartatro.");
                    continue;
                }

                await UpsertAsync(profile, item, cancellationToken);
            }

            // Keys come from BuildSourceKey and BuildDestinationKey according to entity kind. A
            // skipped centre hashes the literal "{}".
            var records = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = BuildSourceKey(profile.CodigoLocal, i),
                DestinationKey = BuildDestinationKey(i),
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });

            await _journal.SaveKeyMappingsAsync(run.Id, records, cancellationToken);

            // Only Error items turn the run into CompletedWithErrors. Skipped and Prepared items
            // do not.
            var finalStatus = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.CompletedWithErrors
                : MigrationRunStatus.Completed;

            await _journal.CompleteRunAsync(run.Id, finalStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithErrors, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Builds the same seven items for every profile, in this order: VAT codes 1 to 3 at 4, 10 and
    /// 21 percent, client types 1 to 3, then the business centre. It needs no reader, API client or
    /// journal, only a profile and a client name.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildPlan(
        MigrationProfile profile,
        string? nombreCliente)
    {
        return new[]
        {
            BuildTipoIva(1, 4m, "4 %"),
            BuildTipoIva(2, 10m, "10 %"),
            BuildTipoIva(3, 21m, "21 %"),
            BuildTipoCliente(profile, 1, "Facturas"),
            BuildTipoCliente(profile, 2, "En Cuenta"),
            BuildTipoCliente(profile, 3, "Delivery"),
            BuildCentroNegocio(profile, nombreCliente)
        };
    }

    private async Task<IReadOnlyList<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        var nombreCliente = await _sourceReader.ReadNombreClienteAsync(profile, cancellationToken);
        return BuildPlan(profile, nombreCliente);
    }

    /// <summary>
    /// VAT records ignore the company: DestinationEmpresa is 0 and the path carries only the code.
    /// The same percentage goes into iva_antes and iva_despues, and the rec, fecha and bloq fields
    /// are sent as 0. Example: code 2 gives path /api/ElementoGestion/IVA/2 and the note "Maestro
    /// fijo: codigo=2, iva=10%.", which stays at the front of Notes as later outcomes are appended.
    /// </summary>
    private static CatalogMigrationItem BuildTipoIva(int codigo, decimal porcentaje, string nombre)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoIva,
            SourceCodigo = codigo,
            SourceDescripcion = nombre,
            DestinationEmpresa = 0,
            DestinationCodigo = codigo,
            ResourcePath = $"/api/ElementoGestion/IVA/{codigo}",
            Notes = $"Maestro fijo: codigo={codigo}, iva={porcentaje}%."
        };

        var body = new Dictionary<string, object?>
        {
            ["codigo"] = codigo,
            ["situacion"] = "A",
            ["nombre"] = nombre,
            ["iva_antes"] = porcentaje,
            ["iva_despues"] = porcentaje,
            ["rec_antes"] = 0,
            ["rec_despues"] = 0,
            ["fecha"] = 0,
            ["bloq"] = 0
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// Client types are scoped by company in both the path and the body. Example: empresa 4 and
    /// code 3 give /api/ElementoGestion/TipoCliente/4/3.
    /// </summary>
    private static CatalogMigrationItem BuildTipoCliente(MigrationProfile profile, int codigo, string nombre)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoCliente,
            SourceCodigo = codigo,
            SourceDescripcion = nombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = codigo,
            ResourcePath = $"/api/ElementoGestion/TipoCliente/{profile.GartatroEmpresa}/{codigo}",
            Notes = $"Maestro fijo: codigo={codigo}, nombre={nombre}."
        };

        var body = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = codigo,
            ["situacion"] = "A",
            ["nombre"] = nombre,
            ["bloq"] = 0
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// The source code is the local code, while the destination code is always CentroNegocioCodigo.
    /// A null, empty or whitespace name makes the item Skipped, with payload "{}" and description
    /// "Sin NombreCliente". Otherwise the body holds only the code and the trimmed name.
    /// </summary>
    private static CatalogMigrationItem BuildCentroNegocio(
        MigrationProfile profile,
        string? nombreCliente)
    {
        var trimmed = nombreCliente?.Trim();
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.CentroNegocio,
            SourceCodigo = profile.CodigoLocal,
            SourceDescripcion = string.IsNullOrWhiteSpace(trimmed) ? "Sin NombreCliente" : trimmed,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = CentroNegocioCodigo,
            ResourcePath = $"/api/ElementoGestion/Restaurante/{CentroNegocioCodigo}"
        };

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            item.Status = MigrationItemStatus.Skipped;
            item.PayloadJson = "{}";
            item.Notes = "CfConfig sin NombreCliente para el local; no se actualiza el Centro de negocio 1.";
            return item;
        }

        item.Notes = $"Origen=CfConfig.NombreCliente. PUT nombre del Centro de negocio {CentroNegocioCodigo}.";
        var body = new Dictionary<string, object?>
        {
            ["codigo"] = CentroNegocioCodigo,
            ["nombre"] = trimmed
        };

        item.PayloadJson = JsonSerializer.Serialize(body, JsonOptions);
        return item;
    }

    /// <summary>
    /// The GET comes first, and a 401 or 403 ends in Error. A successful GET that does not look
    /// missing triggers a PUT, which ends Updated on success. The flow falls through to creation
    /// when the PUT looks missing and ends in Error on any other failure. Creation is refused for
    /// the business centre. Every other kind is POSTed and ends Created or Error.
    /// </summary>
    private async Task UpsertAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        CancellationToken cancellationToken)
    {
        var label = item.EntityLabel;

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
                item.Notes = AppendNote(item.Notes, $"API key rechazada al consultar {label}.");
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
                    item.Notes = AppendNote(item.Notes, $"{label} actualizado (PUT).");
                    return;
                }

                // The empty branch lets a PUT answered as missing drop through to the creation
                // steps below instead of recording an error. Missing here means 404, 405 or a
                // not-found message.
                if (LooksLikeMissing(putResponse.Body, putResponse.StatusCode)
                    || putResponse.StatusCode is 404 or 405)
                {
                    // Tratar como alta.
                }
                else
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = AppendNote(item.Notes, $"PUT falló HTTP {putResponse.StatusCode}: {Truncate(putResponse.Body)}");
                    return;
                }
            }

            // Reached when the GET failed, the GET looked missing, or the PUT looked missing. The
            // business centre is only ever updated, so here it becomes an error without a POST.
            if (item.EntityKind == CatalogEntityKind.CentroNegocio)
            {
                item.Status = MigrationItemStatus.Error;
                item.Notes = AppendNote(item.Notes, "Centro de negocio 1 no existe en Gartatro; no se crea.");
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
                item.Notes = AppendNote(item.Notes, $"{label} creado (POST).");
                return;
            }

            item.Status = MigrationItemStatus.Error;
            item.Notes = AppendNote(item.Notes, $"POST falló HTTP {postResponse.StatusCode}: {Truncate(postResponse.Body)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation of this call's own token escape to ExecuteAsync. Any
            // other exception is logged with the item's label and code and appended to its notes
            // as an error.
            _logger.LogWarning(ex, "Error migrando {Label} {Codigo}", label, item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = AppendNote(item.Notes, ex.Message);
        }
    }

    /// <summary>
    /// 404 and 405 count as missing whatever the body says. Otherwise a non-blank body containing
    /// "No existe" or "ElementoNoExiste", ignoring case, counts as missing.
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
    /// There is no restaurant check because none of this service's paths or bodies use the
    /// profile's restaurant. Zero or negative codes count as missing.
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
    /// Client types reach the default arm. Examples: VAT 2 gives "fijo:IVA:2", the centre with
    /// CodigoLocal 7 gives "7:centro-negocio:1", and client type 3 gives "fijo:TipoCliente:3".
    /// </summary>
    private static string BuildSourceKey(int codigoLocal, CatalogMigrationItem item)
    {
        return item.EntityKind switch
        {
            CatalogEntityKind.TipoIva => $"fijo:IVA:{item.SourceCodigo}",
            CatalogEntityKind.CentroNegocio => $"{codigoLocal}:centro-negocio:{item.DestinationCodigo}",
            _ => $"fijo:TipoCliente:{item.SourceCodigo}"
        };
    }

    /// <summary>
    /// Only client types carry the company. Example: empresa 4 and code 3 give "4:TipoCliente:3",
    /// while VAT 2 gives "IVA:2".
    /// </summary>
    private static string BuildDestinationKey(CatalogMigrationItem item)
    {
        return item.EntityKind switch
        {
            CatalogEntityKind.TipoIva => $"IVA:{item.DestinationCodigo}",
            CatalogEntityKind.CentroNegocio => $"centro-negocio:{item.DestinationCodigo}",
            _ => $"{item.DestinationEmpresa}:TipoCliente:{item.DestinationCodigo}"
        };
    }

    /// <summary>
    /// Example: "Maestro fijo: codigo=1, iva=4%." plus "IVA creado (POST)." joins with a single
    /// space, and a blank existing note is replaced.
    /// </summary>
    private static string AppendNote(string? existing, string note)
    {
        return string.IsNullOrWhiteSpace(existing) ? note : existing + " " + note;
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
    /// Null or blank gives an empty string. Longer trimmed text is cut to max characters plus "…".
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

/*
 * Maps article rows from a catalog source into JSON payloads and sends them to a remote REST API,
 * reporting an outcome for each article. PreviewAsync and ExecuteAsync both validate the profile
 * first, then BuildPlanAsync turns each source row into a CatalogMigrationItem that holds its
 * status, notes, resource path and serialized payloads. PreviewAsync returns that plan without
 * opening a journal run or calling the API. ExecuteAsync opens a journal run and then, for each
 * valid item, either marks it skipped in simulation or upserts it through UpsertAsync. It then
 * saves one key mapping per item and closes the run with a final status. Items rejected during
 * planning are never sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

public sealed class ArticuloMigrationService
{
    /// <summary>
    /// Language code written to the idioma field and used, as the string "1", as the only key
    /// inside the descripciones payload.
    /// </summary>
    public const int IdiomaPorDefecto = 1;

    /// <summary>
    /// Payloads are dictionaries, whose keys are written as given. The indented text is also what
    /// ComputeHash hashes, so changing these options changes every stored PayloadHash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ArticuloMigrationService> _logger;

    public ArticuloMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ArticuloMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Dry plan: reads and maps the rows but writes nothing, so the report carries Guid.Empty as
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
        // The journal run type separates simulated runs from real writes.
        var migrationType = profile.SimulationMode ? "ArticuloSimulation" : "ArticuloWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, migrationType, cancellationToken);

        // Any exception after the run is created, cancellation included, closes the run as Failed
        // and is rethrown.
        try
        {
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;

            foreach (var item in items)
            {
                current++;
                // Progress counts every planned item, including error items that are skipped next,
                // so current ends equal to total.
                MigrationProgressReporter.Report(progress, current, total, "Artículos");

                // Items rejected by BuildArticulo keep their status and notes; they still get a
                // key mapping below and make the run Failed.
                if (item.Status == MigrationItemStatus.Error)
                {
                    continue;
                }

                if (profile.SimulationMode)
                {
                    // Valid items in simulation become Skipped, with the simulation note appended
                    // after any mapping notes.
                    item.Status = MigrationItemStatus.Skipped;
                    item.Notes = string.IsNullOrWhiteSpace(item.Notes)
                        ? "Simulación: no se envió a Gartatro."
                        : item.Notes + " Simulación: no se envió a Gartatro.";
                    continue;
                }

                // UpsertAsync records its outcome on the item itself; apart from requested
                // cancellation, failures there do not stop the loop.
                await UpsertAsync(profile, item, cancellationToken);
            }

            // One mapping per planned item, whatever its status. For example, local 5 and article
            // 120 give source key "5:120"; an item rejected for its id has a null SourceCodigo,
            // giving "5:".
            var mappings = items.Select(i => new KeyMappingRecord
            {
                EntityType = CatalogEntityKind.Articulo.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{i.SourceCodigo}",
                DestinationKey = $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes,
            });
            await _journal.SaveKeyMappingsAsync(run.Id, mappings, cancellationToken);

            // A single Error item, from planning or from the API, marks the whole run Failed.
            var status = items.Any(i => i.Status == MigrationItemStatus.Error)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, status, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Uses CancellationToken.None so that closing the run is not cancelled by the same
            // token that may have caused the failure.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(MigrationProfile profile, CancellationToken cancellationToken)
    {
        var rows = await _sourceReader.ReadArticulosAsync(profile, cancellationToken);
        // One item per source row, kept in source order.
        return rows.Select(row => BuildArticulo(row, profile)).ToList();
    }

    /// <summary>
    /// Builds one plan item. It validates the id and family, derives situacion and the modifier
    /// fields, and serializes the main payload and the descripciones payload, collecting
    /// explanatory notes along the way.
    /// </summary>
    private static CatalogMigrationItem BuildArticulo(ArticuloSourceRow row, MigrationProfile profile)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Articulo,
            SourceCodigo = null,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
        };

        // ArticuloId becomes both source and destination codigo, so it must fit a positive int.
        // For example, 0 or 3000000000 gives an Error item with payload "{}" and an empty resource
        // path.
        if (row.ArticuloId is < 1 or > int.MaxValue)
        {
            item.Status = MigrationItemStatus.Error;
            item.Notes = $"ArticuloID {row.ArticuloId} no cabe en codigo Gartatro (int).";
            item.PayloadJson = "{}";
            item.ResourcePath = string.Empty;
            return item;
        }

        var codigo = (int)row.ArticuloId;
        item.SourceCodigo = codigo;
        item.DestinationCodigo = codigo;
        item.ResourcePath = $"/api/ElementoGestion/Articulo/{codigo}/{profile.GartatroEmpresa}";

        // Familia feeds subfamilia and FamMayor feeds familia. For example, Familia 12 with
        // FamMayor null gives subfamilia 12 and familia 9999, while a null or zero Familia gives 0
        // and the article is rejected below.
        var subfamilia = row.Familia is >= 1 ? row.Familia!.Value : 0;
        var familia = row.FamMayor is >= 1 ? row.FamMayor!.Value : 9999;

        if (subfamilia == 0)
        {
            item.Status = MigrationItemStatus.Error;
            // The rejected item still records familia as its parent, but it has no payload to
            // send.
            item.ParentCodigo = familia;
            item.Notes = "Artículo sin Familia (>=1); no se puede enlazar a Subfamilia Gartatro.";
            item.PayloadJson = "{}";
            return item;
        }

        item.ParentCodigo = subfamilia;

        var descripcion = row.Descripcion;
        var notas = new List<string>();
        string situacion;
        // Order matters: only an explicit Activo false forces B first; then Menu 2 stays A even
        // when unused in sales; otherwise an article unused in sales is B.
        if (row.Activo == false)
        {
            situacion = "B";
            notas.Add("Articulo.Activo=false → situacion=B.");
        }
        else if (row.Menu == 2)
        {
            situacion = "A";
            if (!row.EnUsoVenta)
            {
                notas.Add("Articulo.Menu=2 y Activo → situacion=A (no se desactiva por falta de uso).");
            }
        }
        else if (!row.EnUsoVenta)
        {
            situacion = "B";
            notas.Add("Sin uso en venta (Grup_Cu/Grup_Ca, Extra_Cu/Extra_Ca o Articulo_Combo) → situacion=B.");
        }
        else
        {
            situacion = "A";
        }

        // Notes the 9999 fallback taken above.
        if (row.FamMayor is not >= 1)
        {
            notas.Add("FamMayor < 1 → familia Gartatro 9999.");
        }

        // Every description field gets the same text. A null TipoIva or Plu is sent as 0, and a
        // null Impresora as "0". Precios holds one entry per source price row.
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = codigo,
            ["situacion"] = situacion,
            ["sec_venta"] = 1,
            ["familia"] = familia,
            ["subfamilia"] = subfamilia,
            ["nombre"] = descripcion,
            ["descripcion"] = descripcion,
            ["descripcion_principal"] = descripcion,
            ["desc_corta"] = descripcion,
            ["desc_larga"] = descripcion,
            ["desc_prov"] = descripcion,
            ["desc_ticket"] = descripcion,
            ["idioma"] = IdiomaPorDefecto,
            ["observ"] = descripcion,
            ["tip_iva_venta"] = row.TipoIva ?? 0,
            ["varios_tipos_iva_venta"] = "N",
            ["art_peso_venta"] = "N",
            ["tipo_precio_venta_central"] = "U",
            ["min_modif"] = 0,
            ["max_modif"] = MaxModificadores(row),
            ["obligatorio_modificador"] = PideModificadores(row) ? "S" : "N",
            ["referencia"] = row.Referencia,
            ["centralcash_articuloID"] = row.ArticuloId,
            ["centralcash_referencia"] = row.Referencia,
            ["centralcash_plu"] = row.Plu ?? 0,
            ["centralcash_codFamilia"] = subfamilia,
            ["tipo_plato"] = (row.Impresora ?? 0).ToString(),
            ["precios"] = row.Precios.Select(p => new Dictionary<string, object?>
            {
                ["tarifa"] = p.Tarifa,
                ["precio"] = p.Precio,
            }).ToList(),
        };

        // If only the background colour converts, font_color also takes it; a converted text
        // colour below overrides font_color. A blank conversion leaves the key out.
        var colorFondo = Win32ColorConverter.ToRgbCsv(row.ColorValor);
        if (!string.IsNullOrWhiteSpace(colorFondo))
        {
            payload["color_fondo_boton"] = colorFondo;
            payload["font_color"] = colorFondo;
        }

        var colorTexto = Win32ColorConverter.ToRgbCsv(row.ColorTextoValor);
        if (!string.IsNullOrWhiteSpace(colorTexto))
        {
            payload["font_color"] = colorTexto;
        }

        // Sent as a second PUT to the same path, and only after the main payload succeeds.
        var descripcionesPayload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = codigo,
            ["descripciones"] = new Dictionary<string, object?>
            {
                [IdiomaPorDefecto.ToString()] = new Dictionary<string, object?>
                {
                    ["empresa"] = profile.GartatroEmpresa,
                    ["codigo"] = codigo,
                    ["idioma"] = IdiomaPorDefecto,
                    ["desc_front"] = descripcion,
                    ["usar_desc_front"] = "S",
                },
            },
        };

        // Adds notes for the modifier fields already set in the payload.
        var maxMod = MaxModificadores(row);
        if (maxMod > 0)
        {
            notas.Add($"Articulo.CantExtras={maxMod} → min_modif=0, max_modif={maxMod}.");
        }

        if (PideModificadores(row))
        {
            notas.Add($"Articulo.Extras={row.Extras} → obligatorio_modificador=S.");
        }

        // Only Menu 3 adds tipo_combinado; other Menu values leave the key out.
        if (row.Menu == 3)
        {
            payload["tipo_combinado"] = "M";
            notas.Add("Articulo.Menu=3 (cabecera de menú) → tipo_combinado=M.");
        }

        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        item.SecondaryPayloadJson = JsonSerializer.Serialize(descripcionesPayload, JsonOptions);
        // Notes stay unset when no rule applied.
        if (notas.Count > 0)
        {
            item.Notes = string.Join(" ", notas);
        }

        return item;
    }

    private static int MaxModificadores(ArticuloSourceRow row)
    {
        // A null or non-positive CantExtras gives 0; for example, CantExtras 3 gives max_modif 3.
        return row.CantExtras is > 0 ? row.CantExtras!.Value : 0;
    }

    /// <summary>
    /// A null Extras counts as not required.
    /// </summary>
    private static bool PideModificadores(ArticuloSourceRow row)
    {
        return row.Extras is > 0;
    }

    /// <summary>
    /// Checks whether the article exists with GET, then updates it with PUT or creates it with
    /// POST. On success it sends the descripciones payload, and it records status, HTTP code and
    /// notes on the item.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        // The probe path puts empresa before codigo and asks that the article exist; the write
        // path from BuildArticulo puts codigo before empresa.
        var probePath = $"/api/ElementoGestion/Articulo/{item.DestinationEmpresa}/{item.DestinationCodigo}?debe_existir=true";
        var writePath = item.ResourcePath;

        try
        {
            var existing = await _apiClient.SendAsync(profile, HttpMethod.Get, probePath, null, cancellationToken);
            // An auth rejection stops here without trying to write.
            if (existing.StatusCode is 401 or 403)
            {
                item.HttpStatus = existing.StatusCode;
                item.Status = MigrationItemStatus.Error;
                item.Notes = AppendNote(item.Notes, "API key rechazada al consultar Artículo.");
                return;
            }

            // A successful GET whose body says the article does not exist is treated as absent and
            // goes straight to POST.
            if (existing.IsSuccessStatusCode && !LooksLikeMissingArticulo(existing.Body))
            {
                var updated = await _apiClient.SendAsync(profile, HttpMethod.Put, writePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = updated.StatusCode;
                if (updated.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, "Artículo ya existía; actualizado (PUT).");
                    await UpsertDescripcionesAsync(profile, item, writePath, cancellationToken);
                    return;
                }

                // A PUT answered with 404 or 405 falls through to POST; any other failure ends as
                // Error.
                if (updated.StatusCode is not (404 or 405))
                {
                    item.Status = MigrationItemStatus.Error;
                    item.Notes = AppendNote(item.Notes, $"PUT falló HTTP {updated.StatusCode}: {Truncate(updated.Body)}");
                    return;
                }
            }

            // Reached when the GET failed with a non-auth status, the GET body reported a missing
            // article, or the PUT returned 404 or 405.
            var created = await _apiClient.SendAsync(profile, HttpMethod.Post, writePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = created.StatusCode;
            if (created.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Created;
                item.Notes = AppendNote(item.Notes, "Artículo creado (POST).");
                await UpsertDescripcionesAsync(profile, item, writePath, cancellationToken);
            }
            else
            {
                item.Status = MigrationItemStatus.Error;
                item.Notes = AppendNote(item.Notes, $"POST falló HTTP {created.StatusCode}: {Truncate(created.Body)}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested through this token propagates out. Any other exception,
            // including an OperationCanceledException not caused by this token, is logged and
            // recorded so the loop continues.
            _logger.LogWarning(ex, "Error migrando artículo {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Error;
            item.Notes = AppendNote(item.Notes, ex.Message);
        }
    }

    private async Task UpsertDescripcionesAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        string writePath,
        CancellationToken cancellationToken)
    {
        // Items without a secondary payload skip the second call.
        if (string.IsNullOrWhiteSpace(item.SecondaryPayloadJson))
        {
            return;
        }

        var desc = await _apiClient.SendAsync(profile, HttpMethod.Put, writePath, item.SecondaryPayloadJson, cancellationToken);
        // A failed descripciones PUT only adds a note; the item stays Created or Updated.
        if (desc.IsSuccessStatusCode)
        {
            item.Notes = AppendNote(item.Notes, "Descripciones actualizadas (PUT descripciones).");
        }
        else
        {
            item.Notes = AppendNote(item.Notes, $"PUT descripciones falló HTTP {desc.StatusCode}: {Truncate(desc.Body)}");
        }
    }

    private static bool LooksLikeMissingArticulo(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // Matches "no existe" in any casing anywhere in the body.
        return body.Contains("No existe", StringComparison.OrdinalIgnoreCase)
            || body.Contains("no existe", StringComparison.OrdinalIgnoreCase);
    }

    private static CatalogMigrationReport CreateReport(Guid runId, MigrationProfile profile, IReadOnlyList<CatalogMigrationItem> items)
    {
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

    private static void EnsureSelection(MigrationProfile profile)
    {
        // Both identifiers must be positive, and the URL and key must be non-blank, before any
        // reading or writing starts.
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

    private static string ComputeHash(string payload)
    {
        // Uppercase hex SHA-256 of the UTF-8 payload; an error item hashes "{}".
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(bytes);
    }

    private static string Truncate(string value, int max = 180)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // A 200-character body becomes its first 180 characters followed by "…"; a blank body
        // becomes empty.
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    private static string AppendNote(string? existing, string note)
    {
        // Joins notes with one space; a blank existing note is replaced rather than kept.
        return string.IsNullOrWhiteSpace(existing) ? note : $"{existing} {note}";
    }
}

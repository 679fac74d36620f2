/*
 * Builds and runs a migration plan that turns the profile's format definitions and the source
 * catalog's article combos, combined-group rows and menu rows into CatalogMigrationItem entries,
 * each holding a Gartatro resource path and a JSON payload. PreviewAsync only builds the plan.
 * ExecuteAsync builds it inside a journal run, then marks each pending item as simulated or sends
 * it through UpsertAsync, records one key mapping with a payload hash per item, and closes the
 * run. The plan is ordered: format definitions first, then per-article format assignments and
 * price items, then combined-group items, then menu groups with their articles. Item status and
 * notes are changed in place, so the same list feeds both the journal and the returned report.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Migración hacia Gartatro de formatos de artículo (estilo de medida/tamaño) y
/// asignación de cada combinado a su formato con precio por tarifa.
/// </summary>
public sealed class ArticuloFormatoMigrationService
{
    /// <summary>
    /// Language key of the single description entry that BuildFormatoItem adds; it is used both as
    /// the dictionary key (as text) and as the idioma value, so the two always agree.
    /// </summary>
    private const int IdiomaPorDefecto = 1;
    /// <summary>
    /// Written into both the menu article resource path and its idDivisa payload field, so changing
    /// it changes both together.
    /// </summary>
    private const int DivisaMenu = 2;

    /// <summary>
    /// The source reader is used only while planning, the API client only while executing writes,
    /// and the journal only by ExecuteAsync.
    /// </summary>
    private readonly ICatalogSourceReader _sourceReader;
    private readonly IJalvoTixClient _apiClient;
    private readonly IMigrationJournal _journal;
    private readonly ILogger<ArticuloFormatoMigrationService> _logger;
    /// <summary>
    /// Shared by every payload builder. PayloadHash is computed from the serialized text, so
    /// changing these options changes the hashes recorded for identical data.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    public ArticuloFormatoMigrationService(
        ICatalogSourceReader sourceReader,
        IJalvoTixClient apiClient,
        IMigrationJournal journal,
        ILogger<ArticuloFormatoMigrationService> logger)
    {
        _sourceReader = sourceReader;
        _apiClient = apiClient;
        _journal = journal;
        _logger = logger;
    }

    /// <summary>
    /// Builds the same plan as ExecuteAsync without opening a journal run or calling the API; the
    /// report carries Guid.Empty as its run id because nothing is recorded.
    /// </summary>
    public async Task<CatalogMigrationReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Profile checks run before any source read, so an incomplete connection setup fails fast
        // with a message naming the tab to fix.
        EnsureSelection(profile);
        var items = await BuildPlanAsync(profile, cancellationToken);
        return CreateReport(Guid.Empty, profile, items);
    }

    public async Task<CatalogMigrationReport> ExecuteAsync(
        MigrationProfile profile,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation happens before the journal run is created, so a rejected profile leaves no
        // run behind.
        EnsureSelection(profile);
        var action = profile.SimulationMode ? "ArticuloFormatoSimulation" : "ArticuloFormatoWrite";
        var run = await _journal.CreateRunAsync(profile.SessionLabel, profile.CodigoLocal, action, cancellationToken);
        try
        {
            // Planning happens inside the try, so a read failure or the empty-definitions
            // exception still closes the run as Failed.
            var items = await BuildPlanAsync(profile, cancellationToken);
            var total = items.Count;
            var current = 0;
            foreach (var item in items)
            {
                current++;
                // Progress is reported for every item, including ones skipped or failed during
                // planning, so current ends equal to total.
                MigrationProgressReporter.Report(progress, current, total, "Formatos / combinados");
                // Only items still Pending are touched; Skipped and Failed items from planning
                // pass through with their planning notes.
                if (item.Status == MigrationItemStatus.Pending)
                {
                    if (profile.SimulationMode)
                    {
                        item.Status = MigrationItemStatus.Simulated;
                        item.Notes = AppendNote(item.Notes, "Simulación: no se envió a Gartatro.");
                    }
                    else
                    {
                        // Items are written one at a time in plan order, so the Formato
                        // definitions are sent before the article assignments that reference their
                        // codes.
                        await UpsertAsync(profile, item, cancellationToken);
                    }
                }
            }

            // One mapping is saved per item whatever its outcome. SourceKey is prefixed with the
            // local code; for example, local 3 and a formato 2 item give 3:formato:2.
            var keys = items.Select(i => new KeyMappingRecord
            {
                EntityType = i.EntityKind.ToString(),
                SourceKey = $"{profile.CodigoLocal}:{BuildSourceKey(i)}",
                DestinationKey = i.EntityKind is CatalogEntityKind.MenuArticuloEnGrupoCombinado or CatalogEntityKind.ArticuloEnGrupoCombinado
                    ? $"{i.DestinationEmpresa}:{i.ParentCodigo}:{i.DestinationCodigo}"
                    : $"{i.DestinationEmpresa}:{i.DestinationCodigo}",
                PayloadHash = ComputeHash(i.PayloadJson),
                Status = i.Status,
                Notes = i.Notes
            });
            await _journal.SaveKeyMappingsAsync(run.Id, keys, cancellationToken);

            // A single Failed item, including one marked during planning, makes the whole run
            // Failed, even in simulation mode.
            var runStatus = items.Any(i => i.Status == MigrationItemStatus.Failed)
                ? MigrationRunStatus.Failed
                : MigrationRunStatus.Completed;
            await _journal.CompleteRunAsync(run.Id, runStatus, cancellationToken);
            return CreateReport(run.Id, profile, items);
        }
        catch
        {
            // Uses CancellationToken.None so the run is still closed when the failure came from
            // cancelling the caller's token; the original exception is then rethrown.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Failed, CancellationToken.None);
            throw;
        }
    }

    private async Task<List<CatalogMigrationItem>> BuildPlanAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        // Definition codes are assigned here by position, so reordering the grid renumbers the
        // formats.
        var definiciones = NormalizeDefinitions(profile.FormatosDefinidos);
        // Without definitions no row could match, so planning stops instead of producing only
        // skipped rows.
        if (definiciones.Count == 0)
        {
            throw new InvalidOperationException("Defina al menos un formato (Nombre + Prefijo) en la parrilla del paso Formatos.");
        }

        var combos = await _sourceReader.ReadArticuloCombosAsync(profile, cancellationToken);
        var items = new List<CatalogMigrationItem>();

        foreach (var def in definiciones)
        {
            // Every definition becomes a Formato item, whether or not any combo row matches it.
            items.Add(BuildFormatoItem(profile, def));
        }

        // Articles are processed in ascending id order, which keeps the plan order stable between
        // preview and execution.
        foreach (var grupo in combos.GroupBy(c => c.ArticuloId).OrderBy(g => g.Key))
        {
            // An id below 1 or above int.MaxValue yields one Failed item for the whole article
            // group, reported with the group's first row.
            if (!TryToInt(grupo.Key, out var articuloCodigo))
            {
                items.Add(FailedComboItem(profile, grupo.First(), $"Artículo {grupo.Key} fuera de rango int para API Gartatro."));
                continue;
            }

            // Maps a formato code to its chosen combo row, so each article gets at most one row
            // per formato.
            var seleccionPorFormato = new Dictionary<int, ArticuloComboSourceRow>();
            // Rows are walked by ascending Posi, so the first match for a formato wins and later
            // rows with the same formato are skipped.
            foreach (var row in grupo.OrderBy(r => r.Posi))
            {
                var def = MatchFormato(row.Descripcion, definiciones);
                if (def is null)
                {
                    items.Add(SkippedComboItem(profile, articuloCodigo, row, "Sin match por prefijo; fila omitida."));
                    continue;
                }

                if (seleccionPorFormato.ContainsKey(def.Codigo))
                {
                    items.Add(SkippedComboItem(profile, articuloCodigo, row, $"Formato {def.Codigo} ({def.Nombre}) repetido para el artículo; se conserva la fila de menor Posi."));
                    continue;
                }

                seleccionPorFormato[def.Codigo] = row;
            }

            // When no row matched any prefix, the article gets only its skipped items and no
            // assignment or price item.
            if (seleccionPorFormato.Count == 0)
            {
                continue;
            }

            // Smallest selected formato code; the assignment for that formato is the only one
            // flagged por_defecto. For example, selected codes 2 and 3 make formato 2 the default.
            var minPosi = seleccionPorFormato.Keys.Min();
            // Assignments are emitted in formato code order, not in Posi order.
            foreach (var kv in seleccionPorFormato.OrderBy(k => k.Key))
            {
                // First cannot throw here, because every key came from a match against
                // definiciones.
                var def = definiciones.First(d => d.Codigo == kv.Key);
                items.Add(BuildArticuloFormatoItem(profile, articuloCodigo, def, kv.Value, kv.Key == minPosi));
            }

            // One price item per article covers all its selected formatos and is added after the
            // assignments.
            var preciosItem = BuildArticuloPreciosFormatoItem(profile, articuloCodigo, seleccionPorFormato, definiciones);
            items.Add(preciosItem);
        }

        // Combined-group items come from a separate source query and do not depend on the format
        // matching above.
        items.AddRange(BuildGrupoCombinadoItems(
            await _sourceReader.ReadArticuloComboGruposCombinadoAsync(profile, cancellationToken),
            profile));

        var menuRows = await _sourceReader.ReadArticulosMenuAsync(profile, cancellationToken);
        // Highest Extras code in the source; menu group codes start at the next hundred above it,
        // so they do not collide with the Extras-based groups.
        var maxExtra = await _sourceReader.ReadMaxExtraCodigoAsync(profile, cancellationToken);
        var impresoras = await _sourceReader.ReadImpresorasAsync(profile, cancellationToken);
        // Only printer codes of 1 or more count as valid default plate types.
        var tiposPlatoValidos = impresoras.Where(r => r.Codigo >= 1).Select(r => r.Codigo).ToHashSet();
        items.AddRange(BuildMenuGrupoItems(menuRows, maxExtra, profile, tiposPlatoValidos));

        return items;
    }

    /// <summary>
    /// For each row with a usable id and Extras of 1 or more, emits a TipoCombinado PUT item and an
    /// article-in-group item, processing rows in ascending article id order.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildGrupoCombinadoItems(
        IEnumerable<ArticuloComboGrupoCombinadoSourceRow> rows,
        MigrationProfile profile)
    {
        var items = new List<CatalogMigrationItem>();
        foreach (var row in rows.OrderBy(r => r.ArticuloId))
        {
            // An out-of-range article id yields a Failed item with an empty path and a {} payload,
            // which ExecuteAsync never sends.
            if (!TryToInt(row.ArticuloId, out var articuloCodigo))
            {
                items.Add(new CatalogMigrationItem
                {
                    EntityKind = CatalogEntityKind.ArticuloEnGrupoCombinado,
                    SourceDescripcion = $"Artículo {row.ArticuloId}",
                    DestinationEmpresa = profile.GartatroEmpresa,
                    Status = MigrationItemStatus.Failed,
                    PayloadJson = "{}",
                    ResourcePath = string.Empty,
                    Notes = $"Artículo {row.ArticuloId} fuera de rango int para API Gartatro."
                });
                continue;
            }

            // Rows with Extras below 1 have no target group and are dropped without any item or
            // note.
            if (row.Extras < 1)
            {
                continue;
            }

            // Both items carry the row's Extras as ParentCodigo, but only the second uses it in
            // BuildSourceKey.
            items.Add(BuildTipoCombinadoItem(profile, articuloCodigo, row));
            items.Add(BuildArticuloGrupoCombinadoItem(profile, articuloCodigo, row));
        }

        return items;
    }

    /// <summary>
    /// Marks the article itself as combinable with min 0 and max 1 articles; UpsertAsync sends this
    /// as a plain PUT on the article resource, not through the GET/PUT/POST sequence.
    /// </summary>
    private static CatalogMigrationItem BuildTipoCombinadoItem(
        MigrationProfile profile,
        int articuloCodigo,
        ArticuloComboGrupoCombinadoSourceRow row)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.TipoCombinadoArticulo,
            SourceCodigo = articuloCodigo,
            SourceDescripcion = $"Artículo {articuloCodigo} tipo_combinado=C",
            ParentCodigo = row.Extras,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloCodigo,
            ResourcePath = $"/api/ElementoGestion/Articulo/{articuloCodigo}/{profile.GartatroEmpresa}",
            Notes = $"Origen=Articulo_Combo. Accion=TipoCombinado. " +
                    $"ComboID={row.ComboId} Extras={row.Extras} Posi={row.Posi} → tipo_combinado=C, min=0, max=1."
        };
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = articuloCodigo,
            ["tipo_combinado"] = "C",
            ["min_articulos"] = 0,
            ["max_articulos"] = 1
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Links the article into the group whose code is the row's Extras; the path carries empresa,
    /// group and article, so the GET in UpsertWithGetPutPostAsync checks for that exact link.
    /// </summary>
    private static CatalogMigrationItem BuildArticuloGrupoCombinadoItem(
        MigrationProfile profile,
        int articuloCodigo,
        ArticuloComboGrupoCombinadoSourceRow row)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ArticuloEnGrupoCombinado,
            SourceCodigo = articuloCodigo,
            SourceDescripcion = $"Artículo {articuloCodigo} → grupo combinado {row.Extras}",
            ParentCodigo = row.Extras,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloCodigo,
            ResourcePath =
                $"/api/ElementoGestion/Articulo/GrupoCombinado/Articulo/{profile.GartatroEmpresa}/{row.Extras}/{articuloCodigo}",
            Notes = $"Origen=Articulo_Combo. Accion=GrupoCombinado. " +
                    $"idArticulo={articuloCodigo}, idFamilia(Extras)={row.Extras}, ComboID={row.ComboId}, Posi={row.Posi}."
        };
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idFamilia"] = row.Extras,
            ["idArticulo"] = articuloCodigo,
            ["bloq"] = "0",
            ["visible_en_tpv"] = "S",
            ["visible_en_canales_online"] = "S",
            ["visible_en_kioscos"] = "S"
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Each source family becomes one menu group coded as base plus its position in ascending
    /// family order; for example, base 200 and families 3, 7 and 9 give groups 200, 201 and 202.
    /// Codes are positional, so adding a lower family shifts the codes of later ones.
    /// </summary>
    public static IReadOnlyList<CatalogMigrationItem> BuildMenuGrupoItems(
        IEnumerable<ArticuloMenuSourceRow> rows,
        int maxExtraCodigo,
        MigrationProfile profile,
        ISet<int>? tiposPlatoValidos = null)
    {
        var baseCodigo = ResolveMenuGrupoBaseCodigo(maxExtraCodigo);
        var items = new List<CatalogMigrationItem>();
        var familias = rows.GroupBy(r => r.Familia).OrderBy(g => g.Key).ToList();

        for (var familiaIndex = 0; familiaIndex < familias.Count; familiaIndex++)
        {
            var grupo = familias[familiaIndex];
            var grupoCodigo = baseCodigo + familiaIndex;
            // The group name comes from the first row of the family; descriptions on the other
            // rows are not compared.
            var descripcionFamilia = grupo.First().FamiliaDescripcion;
            var nombreGrupo = $"M. {descripcionFamilia}";
            // With a null set, any positive printer is accepted; BuildPlanAsync passes the set
            // read from the source.
            var tipoPlatoDefecto = ResolveTipoPlatoDefecto(grupo, tiposPlatoValidos);

            items.Add(BuildMenuGrupoCombinado(
                profile,
                grupoCodigo,
                grupo.Key,
                nombreGrupo,
                baseCodigo,
                tipoPlatoDefecto));

            // Orden starts at 1 in each group and also counts failed rows, so a rejected id leaves
            // a gap in the sequence.
            var orden = 0;
            foreach (var row in grupo.OrderBy(r => r.ArticuloId))
            {
                orden++;
                if (!TryToInt(row.ArticuloId, out var articuloCodigo))
                {
                    items.Add(new CatalogMigrationItem
                    {
                        EntityKind = CatalogEntityKind.MenuArticuloEnGrupoCombinado,
                        SourceDescripcion = $"Menú art {row.ArticuloId}",
                        ParentCodigo = grupoCodigo,
                        DestinationEmpresa = profile.GartatroEmpresa,
                        Status = MigrationItemStatus.Failed,
                        PayloadJson = "{}",
                        ResourcePath = string.Empty,
                        Notes = $"Artículo menú {row.ArticuloId} fuera de rango int."
                    });
                    continue;
                }

                items.Add(BuildMenuGrupoArticulo(profile, grupoCodigo, articuloCodigo, orden, row));
            }
        }

        return items;
    }

    /// <summary>
    /// Pantalla táctil del grupo combinado: primera impresora (&gt; 0 y válida) de los artículos de la familia; 0 si no hay.
    /// </summary>
    public static int ResolveTipoPlatoDefecto(
        IEnumerable<ArticuloMenuSourceRow> articulosFamilia,
        ISet<int>? tiposPlatoValidos = null)
    {
        // Scans rows in ascending article id, so the result does not depend on row order; null or
        // non-positive printers are skipped, as are printers missing from a non-null set.
        foreach (var row in articulosFamilia.OrderBy(r => r.ArticuloId))
        {
            if (row.Impresora is > 0)
            {
                var candidato = row.Impresora.Value;
                if (tiposPlatoValidos is null || tiposPlatoValidos.Contains(candidato))
                {
                    return candidato;
                }
            }
        }

        // 0 means no article in the family had an acceptable printer.
        return 0;
    }

    /// <summary>
    /// Base para idFamilia de grupos de menú: siguiente múltiplo de 100 superior al Extras máximo.
    /// Extras máx 150 → 200; 200 → 300; 249 → 300.
    /// </summary>
    public static int ResolveMenuGrupoBaseCodigo(int maxExtraCodigo)
    {
        // Starts at 100, so any maximum below 100, including 0 or a negative value, gives 100; a
        // maximum of exactly 100 gives 200 because the loop tests >=.
        var baseCodigo = 100;
        while (maxExtraCodigo >= baseCodigo)
        {
            baseCodigo += 100;
        }

        return baseCodigo;
    }

    /// <summary>
    /// The menu group has no parent article; its payload sets both min and max articles to 0 and
    /// usar_tipo_plato_articulos to N.
    /// </summary>
    private static CatalogMigrationItem BuildMenuGrupoCombinado(
        MigrationProfile profile,
        int grupoCodigo,
        int familia,
        string nombreGrupo,
        int baseCodigo,
        int tipoPlatoDefecto)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.MenuGrupoCombinado,
            SourceCodigo = familia,
            SourceDescripcion = nombreGrupo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = grupoCodigo,
            ResourcePath =
                $"/api/ElementoGestion/Articulo/GrupoCombinado/{profile.GartatroEmpresa}/{grupoCodigo}",
            Notes = $"Origen=Menu. Familia={familia}. BaseOffset={baseCodigo}. " +
                    $"GrupoCombinado codigo={grupoCodigo}, tipo=M, tipo_plato_defecto={tipoPlatoDefecto} " +
                    "(sin artículo padre)."
        };
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = grupoCodigo,
            ["situacion"] = "A",
            ["nombre"] = nombreGrupo,
            // Menú de selección en pantalla táctil (tipo fijo; impresora = tipo_plato_defecto).
            ["tipo"] = "M",
            ["tipo_plato_defecto"] = tipoPlatoDefecto,
            ["usar_tipo_plato_articulos"] = "N",
            ["min_articulos"] = 0,
            ["max_articulos"] = 0,
            ["bloq"] = 0
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    private static CatalogMigrationItem BuildMenuGrupoArticulo(
        MigrationProfile profile,
        int grupoCodigo,
        int articuloId,
        int orden,
        ArticuloMenuSourceRow row)
    {
        // A missing base tariff price becomes an increase of 0, and the same value is written to
        // both AumentoPrecio fields.
        var aumento = row.PrecioTarifaBase ?? 0m;
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.MenuArticuloEnGrupoCombinado,
            SourceCodigo = articuloId,
            SourceDescripcion = $"Menú art {articuloId} → grupo {grupoCodigo}",
            ParentCodigo = grupoCodigo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloId,
            ResourcePath =
                $"/api/ElementoGestion/GrupoCombinado/Articulo/{profile.GartatroEmpresa}/{grupoCodigo}/{articuloId}/{DivisaMenu}",
            Notes = $"Origen=Menu. Familia={row.Familia}. idFamilia(grupo)={grupoCodigo}, " +
                    $"idArticulo={articuloId}, Orden={orden}, AumentoPrecio={aumento}."
        };
        // idTipoPlato is always 0 here; the plate type is carried by the group's
        // tipo_plato_defecto.
        var payload = new Dictionary<string, object?>
        {
            ["idEmpresa"] = profile.GartatroEmpresa,
            ["idFamilia"] = grupoCodigo,
            ["idArticulo"] = articuloId,
            ["idDivisa"] = DivisaMenu,
            ["AumentoPrecio"] = aumento,
            ["AumentoPrecio2"] = aumento,
            ["Orden"] = orden,
            ["Cantidad"] = 1d,
            ["bloq"] = "0",
            ["idTipoPlato"] = 0
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Formato payload with a fixed unit measure and every flag set to N; the name fills nombre,
    /// observ and the single language description.
    /// </summary>
    private static CatalogMigrationItem BuildFormatoItem(MigrationProfile profile, FormatoDefPlan def)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.Formato,
            SourceCodigo = def.Codigo,
            SourceDescripcion = def.Nombre,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = def.Codigo,
            ResourcePath = $"/api/ElementoGestion/Formato/{profile.GartatroEmpresa}/{def.Codigo}",
            Notes = $"Origen=FormatoConfig. Prefijo='{def.PrefijoDescripcion}'."
        };
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = def.Codigo,
            ["situacion"] = "A",
            ["nombre"] = def.Nombre,
            ["observ"] = def.Nombre,
            ["medida"] = "U",
            ["puede_combinarse"] = "N",
            ["clases_punto_venta"] = string.Empty,
            ["grupos_punto_venta"] = 0,
            ["permitir_happy_hour"] = "N",
            ["obligatorio_vendedor"] = "N",
            ["ticket_identificativo"] = "N",
            ["descripciones"] = new Dictionary<string, object?>
            {
                [IdiomaPorDefecto.ToString()] = new Dictionary<string, object?>
                {
                    ["empresa"] = profile.GartatroEmpresa,
                    ["codigo"] = def.Codigo,
                    ["idioma"] = IdiomaPorDefecto,
                    ["nombre"] = def.Nombre
                }
            }
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// The caller decides esPorDefecto; orden takes the row's Posi, so the destination order
    /// follows the source positions.
    /// </summary>
    private static CatalogMigrationItem BuildArticuloFormatoItem(
        MigrationProfile profile,
        int articuloCodigo,
        FormatoDefPlan def,
        ArticuloComboSourceRow row,
        bool esPorDefecto)
    {
        var formatoCodigo = def.Codigo;
        // ParentCodigo holds the formato code, which BuildSourceKey uses as the second part of
        // articulo-formato keys.
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ArticuloFormatoAsignacion,
            SourceCodigo = articuloCodigo,
            SourceDescripcion = row.Descripcion,
            ParentCodigo = formatoCodigo,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloCodigo,
            ResourcePath = $"/api/ElementoGestion/Articulo/Formato/{profile.GartatroEmpresa}/{articuloCodigo}/{formatoCodigo}",
            Notes = $"Origen=ArticuloCombo. Accion=Asociar. Desc='{row.Descripcion}' → formato {formatoCodigo} " +
                    $"({def.Nombre}, prefijo '{def.PrefijoDescripcion}'). ComboID={row.ComboId?.ToString() ?? "?"}. " +
                    $"Posi={row.Posi}."
        };
        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["articulo"] = articuloCodigo,
            ["formato"] = formatoCodigo,
            ["cant_base"] = 1,
            ["capacidad"] = 1,
            ["orden"] = row.Posi,
            ["por_defecto"] = esPorDefecto ? "S" : "N"
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Builds one PUT payload with a precios entry for each formato and tariff, or returns a
    /// Skipped item when there are none.
    /// </summary>
    private static CatalogMigrationItem BuildArticuloPreciosFormatoItem(
        MigrationProfile profile,
        int articuloCodigo,
        IReadOnlyDictionary<int, ArticuloComboSourceRow> seleccionPorFormato,
        IReadOnlyList<FormatoDefPlan> definiciones)
    {
        var item = new CatalogMigrationItem
        {
            EntityKind = CatalogEntityKind.ArticuloFormatoAsignacion,
            SourceCodigo = articuloCodigo,
            SourceDescripcion = $"Artículo {articuloCodigo} precios por formato",
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloCodigo,
            ResourcePath = $"/api/ElementoGestion/Articulo/{articuloCodigo}/{profile.GartatroEmpresa}",
            Notes = "Origen=ArticuloCombo. Accion=Precios."
        };
        // Formatos are taken in code order, and within each only the first price per tariff
        // survives. For example, prices (tarifa 1, 2.50), (1, 3.00) and (2, 2.80) for formato 1
        // give entries (1, 1, 2.50) and (2, 1, 2.80).
        var preciosItems = seleccionPorFormato.OrderBy(k => k.Key)
            .SelectMany(k => k.Value.PreciosCombo
                .GroupBy(p => p.Tarifa)
                .Select(g => g.First())
                .Select(p => new Dictionary<string, object?>
                {
                    ["tarifa"] = p.Tarifa,
                    ["formato"] = k.Key,
                    ["precio"] = p.Precio
                }))
            .ToList();
        // With no prices at all the item is Skipped, so ExecuteAsync never sends an empty precios
        // list.
        if (preciosItems.Count == 0)
        {
            item.Status = MigrationItemStatus.Skipped;
            item.PayloadJson = "{}";
            item.Notes = AppendNote(item.Notes, "Sin tarifas en Tarifa_Cu para ComboID; no se envía PUT de precios.");
            return item;
        }

        // Notes summarize each formato with its tariff 1 price in invariant culture, or ? when
        // that formato has no tariff 1 price.
        var tokens = seleccionPorFormato.OrderBy(k => k.Key).Select(k =>
        {
            var def = definiciones.First(d => d.Codigo == k.Key);
            var primera = k.Value.PreciosCombo.FirstOrDefault(p => p.Tarifa == 1)?.Precio;
            return $"fmt{k.Key}={def.Nombre} ComboID={k.Value.ComboId} tarifa1={primera?.ToString(CultureInfo.InvariantCulture) ?? "?"}";
        });
        item.Notes = AppendNote(item.Notes, string.Join("; ", tokens));

        var payload = new Dictionary<string, object?>
        {
            ["empresa"] = profile.GartatroEmpresa,
            ["codigo"] = articuloCodigo,
            ["precios"] = preciosItems
        };
        item.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        return item;
    }

    /// <summary>
    /// Routes by entity kind first and then by path text. The path checks must stay in this order,
    /// because both the article formato path and the price path contain
    /// /api/ElementoGestion/Articulo/. An item that matches no branch keeps its status.
    /// </summary>
    private async Task UpsertAsync(MigrationProfile profile, CatalogMigrationItem item, CancellationToken cancellationToken)
    {
        try
        {
            if (item.EntityKind == CatalogEntityKind.ArticuloEnGrupoCombinado)
            {
                await UpsertWithGetPutPostAsync(profile, item, "Artículo / grupo combinado", cancellationToken);
                return;
            }

            if (item.EntityKind is CatalogEntityKind.GrupoCombinado or CatalogEntityKind.MenuGrupoCombinado)
            {
                await UpsertWithGetPutPostAsync(profile, item, item.EntityLabel, cancellationToken);
                return;
            }

            if (item.EntityKind == CatalogEntityKind.MenuArticuloEnGrupoCombinado)
            {
                await UpsertWithGetPutPostAsync(profile, item, "Artículo en grupo combinado", cancellationToken);
                return;
            }

            // TipoCombinado is updated by PUT only, and a failed PUT is not followed by a POST.
            if (item.EntityKind == CatalogEntityKind.TipoCombinadoArticulo)
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, "tipo_combinado=C actualizado (PUT).");
                    return;
                }
                item.Status = MigrationItemStatus.Failed;
                item.Notes = AppendNote(item.Notes, $"PUT tipo_combinado falló HTTP {put.StatusCode}: {Truncate(put.Body)}");
                return;
            }

            // Checked before the plain Formato and Articulo paths. The price item also has kind
            // ArticuloFormatoAsignacion, but its path lacks /Formato/, so it reaches the last
            // branch.
            if (item.ResourcePath.Contains("/api/ElementoGestion/Articulo/Formato/", StringComparison.OrdinalIgnoreCase))
            {
                await UpsertWithGetPutPostAsync(profile, item, "Formato de artículo", cancellationToken);
                return;
            }

            if (item.ResourcePath.Contains("/api/ElementoGestion/Formato/", StringComparison.OrdinalIgnoreCase))
            {
                await UpsertWithGetPutPostAsync(profile, item, "Formato", cancellationToken);
                return;
            }

            // Only the price item reaches this branch; it is updated by PUT with no create
            // fallback.
            if (item.ResourcePath.Contains("/api/ElementoGestion/Articulo/", StringComparison.OrdinalIgnoreCase))
            {
                var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
                item.HttpStatus = put.StatusCode;
                if (put.IsSuccessStatusCode)
                {
                    item.Status = MigrationItemStatus.Updated;
                    item.Notes = AppendNote(item.Notes, "Precios por formato actualizados en artículo (PUT).");
                    return;
                }
                item.Status = MigrationItemStatus.Failed;
                item.Notes = AppendNote(item.Notes, $"PUT de precios falló HTTP {put.StatusCode}: {Truncate(put.Body)}");
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Error migrando formato/combinado para destino {Codigo}", item.DestinationCodigo);
            item.Status = MigrationItemStatus.Failed;
            item.Notes = ex.Message;
        }
    }

    /// <summary>
    /// A GET decides between update and create: an existing resource is updated by PUT, and a
    /// missing one, or one whose PUT reports it missing, falls through to POST.
    /// </summary>
    private async Task UpsertWithGetPutPostAsync(
        MigrationProfile profile,
        CatalogMigrationItem item,
        string label,
        CancellationToken cancellationToken)
    {
        var existsResponse = await _apiClient.SendAsync(profile, HttpMethod.Get, item.ResourcePath, null, cancellationToken);
        // 401 and 403 stop the item at once and replace its notes, so no write is tried with a
        // rejected key.
        if (existsResponse.StatusCode is 401 or 403)
        {
            item.HttpStatus = existsResponse.StatusCode;
            item.Status = MigrationItemStatus.Failed;
            item.Notes = "API key rechazada al consultar " + label + ".";
            return;
        }

        // Any non-success GET other than 401/403, for example a 500, counts as missing and leads
        // straight to POST; a 200 whose body says No existe also counts as missing.
        var exists = existsResponse.IsSuccessStatusCode && !LooksLikeMissing(existsResponse.Body, existsResponse.StatusCode);
        if (exists)
        {
            var put = await _apiClient.SendAsync(profile, HttpMethod.Put, item.ResourcePath, item.PayloadJson, cancellationToken);
            item.HttpStatus = put.StatusCode;
            if (put.IsSuccessStatusCode)
            {
                item.Status = MigrationItemStatus.Updated;
                item.Notes = AppendNote(item.Notes, label + " actualizado (PUT).");
                return;
            }

            // A PUT answering 404 or 405, or with a missing-element body, falls through to POST;
            // any other PUT error fails the item without trying POST.
            if (!LooksLikeMissing(put.Body, put.StatusCode) && put.StatusCode is not (404 or 405))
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
            item.Notes = AppendNote(item.Notes, label + " creado (POST).");
            return;
        }

        item.Status = MigrationItemStatus.Failed;
        item.Notes = AppendNote(item.Notes, $"POST falló HTTP {post.StatusCode}: {Truncate(post.Body)}");
    }

    /// <summary>
    /// Skipped rows have an empty path and a {} payload; their notes contain Accion=Omitir, so
    /// BuildSourceKey gives them formato-skip keys with the article code and the description.
    /// </summary>
    private static CatalogMigrationItem SkippedComboItem(
        MigrationProfile profile,
        int articuloCodigo,
        ArticuloComboSourceRow row,
        string reason) =>
        new()
        {
            EntityKind = CatalogEntityKind.ArticuloFormatoAsignacion,
            SourceCodigo = articuloCodigo,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = articuloCodigo,
            ResourcePath = string.Empty,
            PayloadJson = "{}",
            Status = MigrationItemStatus.Skipped,
            Notes = $"Origen=ArticuloCombo. Accion=Omitir. Posi={row.Posi}. {reason}"
        };

    /// <summary>
    /// SourceCodigo is null here, so the key becomes formato-skip: followed by an empty code and
    /// the description.
    /// </summary>
    private static CatalogMigrationItem FailedComboItem(
        MigrationProfile profile,
        ArticuloComboSourceRow row,
        string reason) =>
        new()
        {
            EntityKind = CatalogEntityKind.ArticuloFormatoAsignacion,
            SourceCodigo = null,
            SourceDescripcion = row.Descripcion,
            DestinationEmpresa = profile.GartatroEmpresa,
            DestinationCodigo = 0,
            ResourcePath = string.Empty,
            PayloadJson = "{}",
            Status = MigrationItemStatus.Failed,
            Notes = $"Origen=ArticuloCombo. Accion=Error. Posi={row.Posi}. {reason}"
        };

    /// <summary>Devuelve la definición con el prefijo más específico (más largo) que coincida. Case-insensitive.</summary>
    private static FormatoDefPlan? MatchFormato(string descripcion, IReadOnlyList<FormatoDefPlan> defs)
    {
        // Longer prefixes are tried first. OrderByDescending is stable, so prefixes of equal
        // length keep grid order and the earlier one wins. For example, prefixes C and Copa
        // against Copa grande pick Copa.
        foreach (var def in defs.OrderByDescending(d => d.PrefijoDescripcion.Length))
        {
            // Spaces in the prefix count because NormalizeDefinitions keeps them; for example, a
            // prefix of C followed by a space does not match Cerveza.
            if (descripcion.StartsWith(def.PrefijoDescripcion, StringComparison.OrdinalIgnoreCase))
            {
                return def;
            }
        }
        return null;
    }

    private static List<FormatoDefPlan> NormalizeDefinitions(IReadOnlyList<FormatoDefinicionProfileRow> raw)
    {
        var limpio = raw.Select(r => new FormatoDefinicionProfileRow
        {
            Nombre = r.Nombre?.Trim() ?? string.Empty,
            // NO recortamos los espacios del prefijo: son parte del match.
            PrefijoDescripcion = r.PrefijoDescripcion ?? string.Empty
        })
            .Where(r => !string.IsNullOrWhiteSpace(r.Nombre) && !string.IsNullOrEmpty(r.PrefijoDescripcion))
            .ToList();
        // Codes are 1-based positions after filtering. For example, rows (Caña, C), (blank name,
        // X) and (Jarra, J) give Caña 1 and Jarra 2. A whitespace-only prefix survives, because
        // only null or empty prefixes are removed.
        var definiciones = new List<FormatoDefPlan>(limpio.Count);
        for (var i = 0; i < limpio.Count; i++)
        {
            definiciones.Add(new FormatoDefPlan(i + 1, limpio[i].Nombre, limpio[i].PrefijoDescripcion));
        }
        return definiciones;
    }

    /// <summary>
    /// Kind checks come first. The two ArticuloFormatoAsignacion variants are told apart only by
    /// the Accion text in their notes, so rewording those notes changes the journal keys.
    /// </summary>
    private static string BuildSourceKey(CatalogMigrationItem item)
    {
        if (item.EntityKind == CatalogEntityKind.TipoCombinadoArticulo)
        {
            return $"tipo-combinado:{item.DestinationCodigo}";
        }

        if (item.EntityKind == CatalogEntityKind.ArticuloEnGrupoCombinado)
        {
            return $"articulo-grupocombinado:{item.DestinationCodigo}:{item.ParentCodigo}";
        }

        if (item.EntityKind == CatalogEntityKind.MenuGrupoCombinado)
        {
            return $"menu-grupocombinado:{item.DestinationCodigo}";
        }

        // Failed menu rows lack Origen=Menu in their notes, so they fall through to a formato-skip
        // key.
        if (item.EntityKind == CatalogEntityKind.MenuArticuloEnGrupoCombinado
            && item.Notes?.Contains("Origen=Menu", StringComparison.Ordinal) == true)
        {
            return $"menu-articulo:{item.ParentCodigo}:{item.DestinationCodigo}";
        }

        if (item.Notes?.Contains("Accion=Asociar", StringComparison.Ordinal) == true)
        {
            return $"articulo-formato:{item.SourceCodigo}:{item.ParentCodigo}";
        }
        if (item.Notes?.Contains("Accion=Precios", StringComparison.Ordinal) == true)
        {
            return $"articulo-formato-precios:{item.SourceCodigo}";
        }
        if (item.EntityKind == CatalogEntityKind.Formato)
        {
            return $"formato:{item.SourceCodigo}";
        }
        // Catches skipped and failed combo items and anything else not matched above.
        return $"formato-skip:{item.SourceCodigo}:{item.SourceDescripcion}";
    }

    /// <summary>
    /// GeneratedAtUtc is taken when the report is built, which in ExecuteAsync is after all writes.
    /// </summary>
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
    /// Checks run in this order and the first failure throws, so only one missing setting is
    /// reported at a time.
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
    /// Joins with a single space; null or blank existing notes are replaced rather than prefixed.
    /// </summary>
    private static string AppendNote(string? notes, string value) =>
        string.IsNullOrWhiteSpace(notes) ? value : $"{notes} {value}";

    /// <summary>
    /// 404 and 405 always count as missing; otherwise only the two body markers do, compared
    /// case-insensitively.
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

    private static string ComputeHash(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Keeps error bodies short in notes: a 200-character body becomes its first 180 characters
    /// plus …, and a blank body becomes empty.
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

    /// <summary>
    /// Accepts only 1 through int.MaxValue, so 0 and negative ids are rejected as out of range too.
    /// </summary>
    private static bool TryToInt(long value, out int result)
    {
        if (value < 1 || value > int.MaxValue)
        {
            result = 0;
            return false;
        }

        result = (int)value;
        return true;
    }

    /// <summary>
    /// Codigo is the 1-based position assigned by NormalizeDefinitions, not a value read from the
    /// source.
    /// </summary>
    private sealed record FormatoDefPlan(int Codigo, string Nombre, string PrefijoDescripcion);
}

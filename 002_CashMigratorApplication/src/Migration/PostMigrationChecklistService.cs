/*
 * Builds the post-migration manual checklist. It takes the rows an IManualFollowUpSourceReader
 * returns for each catalog section, turns them into a PostMigrationManualReport and, in the full
 * path, exports that report and records it in the migration journal. GenerateAndExportAsync opens
 * a journal run, reads the sections and client info, builds the report with BuildReport, exports
 * it through ReportExporter, stores the export paths on the report, and then saves key mappings,
 * validation issues and the final run status in that order. PreviewAsync does the same reading and
 * building with an empty run id, and skips the export and the journal. RenderMarkdown and the
 * format helpers turn a finished report into Markdown text and into labels and file-name suffixes.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Reports;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Migration;

/// <summary>
/// Holds no state between calls apart from the three injected collaborators, so one instance can
/// serve any number of profiles.
/// </summary>
public sealed class PostMigrationChecklistService
{
    /// <summary>
    /// Supplies both the per-section rows and the client code and name, for the export path and the
    /// preview path.
    /// </summary>
    private readonly IManualFollowUpSourceReader _sourceReader;
    /// <summary>
    /// Records the run's lifecycle, its export paths, its pending items and its issues, and is used
    /// only by GenerateAndExportAsync.
    /// </summary>
    private readonly IMigrationJournal _journal;
    private readonly ILogger<PostMigrationChecklistService> _logger;

    public PostMigrationChecklistService(
        IManualFollowUpSourceReader sourceReader,
        IMigrationJournal journal,
        ILogger<PostMigrationChecklistService> logger)
    {
        _sourceReader = sourceReader;
        _journal = journal;
        _logger = logger;
    }

    public async Task<PostMigrationManualReport> GenerateAndExportAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // The run is created before the try block, so if this call throws there is no run id to
        // mark as faulted and the exception simply propagates.
        var run = await _journal.CreateRunAsync(
            profile.SessionLabel,
            profile.CodigoLocal,
            "PostMigrationChecklist",
            cancellationToken);

        try
        {
            // Sections are read before the client info. Both reads share the caller's token, so a
            // cancellation here lands in the catch and marks the run Faulted.
            var sectionResults = await _sourceReader
                .ReadAllAsync(profile, cancellationToken);

            var (codigoCliente, nombreCliente) = await _sourceReader
                .ReadClienteInfoAsync(profile, cancellationToken);

            // The report carries the journal run id, which lets the exported files and the journal
            // entries be matched to each other.
            var report = BuildReport(
                profile,
                run.Id,
                sectionResults,
                codigoCliente,
                nombreCliente);

            // Export happens before anything besides the run itself is written to the journal, so
            // an export failure leaves a Faulted run with no mappings or issues.
            var (jsonPath, markdownPath, htmlPath) = await ReportExporter
                .ExportPostMigrationManualAsync(report, cancellationToken);

            // These assignments must come before BuildMappings, because its first three records
            // take their DestinationKey from these properties. Reordering them would journal null
            // paths.
            report.JsonExportPath = jsonPath;
            report.MarkdownExportPath = markdownPath;
            report.HtmlExportPath = htmlPath;

            // BuildMappings is a lazy iterator, so the records are produced while the journal
            // enumerates them, from the report's state at that moment.
            await _journal.SaveKeyMappingsAsync(
                    run.Id,
                    BuildMappings(report),
                    cancellationToken);

            await _journal.SaveValidationIssuesAsync(
                    run.Id,
                    BuildIssues(report),
                    cancellationToken);

            // Succeeded is written only after mappings and issues are saved. A failure in either
            // save goes through the catch and ends the run as Faulted.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Succeeded, cancellationToken);

            _logger.LogInformation(
                "Checklist post-migración generado: {ItemCount} ítems → {HtmlPath}",
                report.TotalItems,
                htmlPath);

            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generando checklist post-migración");
            // Passes no token, so a cancelled run still gets its final status.
            await _journal.CompleteRunAsync(run.Id, MigrationRunStatus.Faulted, CancellationToken.None);
            // Rethrows after journaling, so callers still see the original exception and its stack
            // trace.
            throw;
        }
    }

    /// <summary>
    /// Returns the same report structure as GenerateAndExportAsync but writes no files and no
    /// journal entries. RunId is Guid.Empty and the export paths are left unset.
    /// </summary>
    public async Task<PostMigrationManualReport> PreviewAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        var sectionResults = await _sourceReader
            .ReadAllAsync(profile, cancellationToken);

        var (codigoCliente, nombreCliente) = await _sourceReader
            .ReadClienteInfoAsync(profile, cancellationToken);

        return BuildReport(profile, Guid.Empty, sectionResults, codigoCliente, nombreCliente);
    }

    /// <summary>
    /// Section order and membership come only from ManualChecklistSectionCatalog.All. Every item
    /// starts as Pending. Missing client info is passed through as null.
    /// </summary>
    public static PostMigrationManualReport BuildReport(
        MigrationProfile profile,
        Guid runId,
        IReadOnlyList<ManualFollowUpSectionResult> sectionResults,
        int? codigoCliente = null,
        string? nombreCliente = null)
    {
        // The lookup ignores case, so "kds" from the reader matches catalog code "KDS".
        // ToDictionary throws if two results share a code under that comparison, for example "KDS"
        // and "kds".
        var resultsByCode = sectionResults.ToDictionary(
            s => s.SectionCode,
            StringComparer.OrdinalIgnoreCase);

        var sections = new List<ManualChecklistSection>();

        // Iterating the catalog, not the reader results, means a result whose code is not in the
        // catalog is silently dropped, and a catalog section is always emitted even if the reader
        // omitted it.
        foreach (var def in ManualChecklistSectionCatalog.All)
        {
            // A catalog section with no reader result is reported as not found with a fixed error.
            // BuildIssues later turns it into a warning that carries that error text.
            if (!resultsByCode.TryGetValue(def.Code, out var result))
            {
                sections.Add(new ManualChecklistSection
                {
                    Code = def.Code,
                    Title = def.Title,
                    Instructions = def.Instructions,
                    SourceTable = def.SourceTable,
                    InConfigDatabase = def.InConfigDatabase,
                    TableFound = false,
                    Error = "Sin datos del lector.",
                });
                continue;
            }

            // Title, instructions and source table always come from the catalog definition. Only
            // the found flag, the error and the rows come from the reader.
            sections.Add(new ManualChecklistSection
            {
                Code = def.Code,
                Title = def.Title,
                Instructions = def.Instructions,
                SourceTable = def.SourceTable,
                InConfigDatabase = def.InConfigDatabase,
                TableFound = result.TableFound,
                Error = result.Error,
                Items = result.Rows.Select(r => new ManualChecklistItem
                {
                    SourceKey = r.SourceKey,
                    Summary = r.Summary,
                    Details = r.Details.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
                    Status = MigrationItemStatus.Pending,
                }).ToList(),
            });
        }

        // GeneratedAtUtc is taken when the report is built, not when it is exported, so in
        // GenerateAndExportAsync it comes before the export step.
        return new PostMigrationManualReport
        {
            RunId = runId,
            CodigoLocal = profile.CodigoLocal,
            CodigoCliente = codigoCliente,
            NombreCliente = nombreCliente,
            GartatroEmpresa = profile.GartatroEmpresa,
            GartatroRestaurante = profile.GartatroRestaurante,
            GartatroEmpresaNombre = profile.GartatroEmpresaNombre,
            GartatroRestauranteNombre = profile.GartatroRestauranteNombre,
            GeneratedAtUtc = DateTime.UtcNow,
            Sections = sections,
        };
    }

    /// <summary>
    /// Yields three export-path records first, then one Pending record per item across all
    /// sections. For example, sections with 3 and 0 items give 3 + 3 = 6 records.
    /// </summary>
    private static IEnumerable<KeyMappingRecord> BuildMappings(PostMigrationManualReport report)
    {
        yield return new KeyMappingRecord
        {
            EntityType = "PostMigrationChecklist",
            SourceKey = "JsonExport",
            DestinationKey = report.JsonExportPath,
            Status = MigrationItemStatus.Created,
            Notes = "Ruta JSON del checklist",
        };
        yield return new KeyMappingRecord
        {
            EntityType = "PostMigrationChecklist",
            SourceKey = "MarkdownExport",
            DestinationKey = report.MarkdownExportPath,
            Status = MigrationItemStatus.Created,
            Notes = "Ruta Markdown del checklist",
        };
        yield return new KeyMappingRecord
        {
            EntityType = "PostMigrationChecklist",
            SourceKey = "HtmlExport",
            DestinationKey = report.HtmlExportPath,
            Status = MigrationItemStatus.Created,
            Notes = "Ruta HTML del checklist (navegador)",
        };

        foreach (var section in report.Sections)
        {
            foreach (var item in section.Items)
            {
                // The section code goes into EntityType because SourceKey values are only known to
                // be meaningful within their own section. DestinationKey stays null until the task
                // is done by hand.
                yield return new KeyMappingRecord
                {
                    EntityType = $"Manual:{section.Code}",
                    SourceKey = item.SourceKey,
                    DestinationKey = null,
                    Status = MigrationItemStatus.Pending,
                    Notes = item.Summary,
                };
            }
        }
    }

    /// <summary>
    /// Yields exactly one issue per section: a Warning when the table was not found, otherwise an
    /// Info with the item count.
    /// </summary>
    private static IEnumerable<ValidationIssue> BuildIssues(PostMigrationManualReport report)
    {
        foreach (var section in report.Sections)
        {
            if (!section.TableFound)
            {
                // For a section "KDS" that was not found, the code is "MANUAL_KDS_MISSING". The
                // message is the section's own error when it has one, and the generic table
                // message otherwise.
                yield return new ValidationIssue
                {
                    Module = "ChecklistManual",
                    Severity = ValidationSeverity.Warning,
                    Code = $"MANUAL_{section.Code}_MISSING",
                    Message = string.IsNullOrWhiteSpace(section.Error)
                        ? $"Tabla {section.SourceTable} no encontrada o inaccesible."
                        : section.Error,
                    SourceKey = section.SourceTable,
                };
                continue;
            }

            // Found sections produce an Info even with zero items. For example, "KDS" with 2 items
            // gives code "MANUAL_KDS" and "<Title>: 2 elemento(s) pendientes…".
            yield return new ValidationIssue
            {
                Module = "ChecklistManual",
                Severity = ValidationSeverity.Info,
                Code = $"MANUAL_{section.Code}",
                Message = $"{section.Title}: {section.Items.Count} elemento(s) pendientes de configuración manual.",
                SourceKey = section.SourceTable,
            };
        }
    }

    /// <summary>
    /// Writes, in order, a header with client and run metadata, one numbered section per report
    /// section, a fixed list of manual tasks, and the SQL annex. Every piece of per-row text goes
    /// through EscapeMd so table rows stay intact.
    /// </summary>
    public static string RenderMarkdown(PostMigrationManualReport report)
    {
        var sb = new System.Text.StringBuilder();
        // A null client code renders as "?" in the title but as "—" in the metadata line below.
        // The two fallbacks differ.
        var clienteLabel = FormatClienteLabel(report.CodigoCliente, report.NombreCliente);
        sb.AppendLine($"# Checklist post-migración — {clienteLabel}");
        sb.AppendLine();
        sb.AppendLine(
            $"Generado (UTC): {report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} | " +
            $"Código cliente: {report.CodigoCliente?.ToString() ?? "—"} | " +
            $"Nombre cliente: {report.NombreCliente ?? "—"} | " +
            $"Empresa Gartatro: {FormatNamedCode(report.GartatroEmpresa, report.GartatroEmpresaNombre)} | " +
            $"Restaurante: {FormatNamedCode(report.GartatroRestaurante, report.GartatroRestauranteNombre)} | " +
            $"RunId: {report.RunId}");
        sb.AppendLine();
        // The summary uses the report's TotalItems next to the section count, so missing sections
        // still count toward the section total.
        sb.AppendLine($"**Resumen:** {report.TotalItems} tarea(s) pendiente(s) en {report.Sections.Count} sección(es).");
        sb.AppendLine();
        sb.AppendLine("> Documento de apoyo a la migración Easy Cash → Gartatro Pro+: inventario de lo no migrado automáticamente, tareas **manuales** posteriores y, en anexo, SQL de vaciado **antes** de migrar. Consérvelo como histórico.");
        sb.AppendLine();

        // seq is incremented on every branch, including the early continues, so heading numbers
        // always match each section's position in report.Sections.
        var seq = 1;
        foreach (var section in report.Sections)
        {
            sb.AppendLine($"## {seq}. {section.Title}");
            sb.AppendLine();

            // Checked before the item count, so an unavailable section shows its error rather than
            // the "no rows" placeholder. A null error renders as "sin detalle".
            if (!section.TableFound)
            {
                sb.AppendLine($"- ⚠ Tabla no disponible: {section.Error ?? "sin detalle"}");
                sb.AppendLine();
                seq++;
                continue;
            }

            if (section.Items.Count == 0)
            {
                sb.AppendLine("- (sin filas para este local / configuración)");
                sb.AppendLine();
                seq++;
                continue;
            }

            // Only these three section codes get an explicit count line above their table. The
            // comparison is exact and case-sensitive, unlike the lookup in BuildReport.
            if (section.Code is "KDS" or "TPV" or "CASH_MOBILE")
            {
                sb.AppendLine($"**Cantidad detectada:** {section.Items.Count}");
                sb.AppendLine();
            }

            sb.AppendLine("| Clave | Resumen | Detalle |");
            sb.AppendLine("|-------|---------|---------|");
            foreach (var item in section.Items)
            {
                // Details are flattened to one string before escaping, so pipes or line breaks
                // inside detail values are also neutralised.
                var detail = FormatDetails(item.Details);
                sb.AppendLine($"| {EscapeMd(item.SourceKey)} | {EscapeMd(item.Summary)} | {EscapeMd(detail)} |");
            }

            sb.AppendLine();
            seq++;
        }

        // ── Tareas manuales post-migración ────────────────────────────────────────────
        sb.AppendLine("## Tareas manuales post-migración");
        sb.AppendLine();
        // The task list below is fixed text and is emitted whatever the report contains.
        sb.AppendLine("Lo siguiente **no queda resuelto solo con la importación**. Use las secciones anteriores como inventario de origen y complete estos ajustes en Gartatro POS:");
        sb.AppendLine();

        sb.AppendLine("### Impresión y cocina");
        sb.AppendLine();
        sb.AppendLine("- Crear **impresoras físicas** y configurarlas en **Tipos de Plato** (ver sección *Impresoras*).");
        sb.AppendLine("- Crear **Tipos de Plato** alineados con el cliente: si tenía configuraciones de impresión distintas, hay que reproducirlas.");
        sb.AppendLine("- Revisar el **formato de impresión** de los tickets de pedido de cocina.");
        sb.AppendLine("- Configurar **Mensajes a Cocina**.");
        sb.AppendLine();

        sb.AppendLine("### Planos y puntos de venta");
        sb.AppendLine();
        sb.AppendLine("- Tras importar **Planos**: ir a *Puntos de venta asociados a TPVs* y asignar los planos a los TPV en los que deban verse.");
        sb.AppendLine();

        sb.AppendLine("### Catálogo, pagos y personal");
        sb.AppendLine();
        sb.AppendLine("- Revisar en **subfamilias** los modificadores importados (`modif_subfam`): son los de los `Extras` de sus artículos. La subfamilia queda en `obligatorio_modificador=A` y el artículo en `S` solo cuando `Extras` es mayor que 0. El máximo seleccionable es `max_modif` = `CantExtras`.");
        sb.AppendLine("- Configurar las **formas de pago** del cliente (ver sección *Formas de cobro*).");
        sb.AppendLine("- Configurar **permisos de empleados**.");
        sb.AppendLine("- Configurar **control de presencia** con los usuarios que había en Easy Cash.");
        sb.AppendLine();

        sb.AppendLine("### Cierre, procesos y códigos");
        sb.AppendLine();
        sb.AppendLine("- Configurar **envíos de Cierre Z por mail**.");
        sb.AppendLine("- Revisar **procesos automatizados** e implantarlos en Gartatro (ver sección *Procesos*).");
        sb.AppendLine("- Configurar la **forma de cierre** (liquidar o no; ver sección *Atención*).");
        sb.AppendLine("- Configurar los **códigos** que quiere usar el cliente (cierre Z, identificación de usuario, etc.).");
        sb.AppendLine();

        sb.AppendLine("### Integraciones y explotación de datos");
        sb.AppendLine();
        sb.AppendLine("- **Delivery** (Sinqro, Glovo, Uber Eats, …): ¿había integración con agregadores?");
        sb.AppendLine("- **Proveedores externos** (Cheerfy, CookData, …): ¿había conexión con partners de marketing, CRM u otros?");
        sb.AppendLine("- **APIs del cliente**: ¿enlazaba sistemas propios a nuestras APIs? Revisar credenciales, endpoints y permisos.");
        sb.AppendLine("- Crear usuarios de **Control Cash Net** para explotación de datos.");
        sb.AppendLine("- **Históricos de venta**: migrarlos o subirlos a Control Cash Net.");
        sb.AppendLine();

        AppendPreMigrationSqlAnnex(sb);

        return sb.ToString();
    }

    /// <summary>
    /// Appends static Markdown only, namely a horizontal rule, a heading and fenced SQL delete
    /// blocks grouped by area. It does not read the report and does not run any SQL.
    /// </summary>
    private static void AppendPreMigrationSqlAnnex(System.Text.StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# Anexo — Documentación interna para desarrolladores");
        sb.AppendLine("## SQL para vaciar tablas antes de migrar");
        sb.AppendLine();
        // The order of the blocks below is the one presented to readers as the recommended order,
        // so changing it changes the advice the document gives.
        sb.AppendLine("Ejecutar en la base de datos **destino Gartatro** (con cuidado: son borrados totales) para vaciar tablas antes de importar. Orden recomendado por dependencia:");
        sb.AppendLine();

        sb.AppendLine("### Empleados y tipos");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maetipcam;");
        sb.AppendLine("delete from maecam;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Catálogo: sección, familia y subfamilia");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maesvt;");
        sb.AppendLine("delete from maefam;");
        sb.AppendLine("delete from maesub;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Tipos de plato e impresión");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maetpt;");
        sb.AppendLine("delete from destpt;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Definición de tarifas");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maegtar;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Artículos, descripciones, tarifas y códigos EAN");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maeart;");
        sb.AppendLine("delete from desart;");
        sb.AppendLine("delete from preart;");
        sb.AppendLine("delete from ficean;");
        sb.AppendLine("delete from maeform;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Macrogrupos, grupos y artículos del grupo");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from fo_macrogrupos;");
        sb.AppendLine("delete from fo_grupos;");
        sb.AppendLine("delete from fo_desglose;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Modificadores");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maemod;");
        sb.AppendLine("delete from modif_subfam;");
        sb.AppendLine("delete from maegmod;");
        sb.AppendLine("delete from maegmod_desglose;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Planos, mesas y posición");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maesal;");
        sb.AppendLine("delete from maemes;");
        sb.AppendLine("delete from fo_posicionmesas;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Clientes de facturas");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maecli;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Conceptos de entradas y salidas");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maecongas;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Impresoras");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maeimp;");
        sb.AppendLine("delete from platos_imp;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Combinados");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maefamcombi;");
        sb.AppendLine("delete from desfamcombi;");
        sb.AppendLine("delete from detfamcombi;");
        sb.AppendLine("delete from artfamcombi;");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("### Puntos de venta");
        sb.AppendLine();
        sb.AppendLine("```sql");
        sb.AppendLine("delete from maepv;");
        sb.AppendLine("```");
        sb.AppendLine();

        // The insert-order table always follows the delete annex, which makes it the last thing in
        // the rendered document.
        AppendInsertOrderTable(sb);
    }

    /// <summary>
    /// Emits a fixed Markdown table. Its row order is presented as the load order, and it includes
    /// configticket, which has no matching delete block in the annex.
    /// </summary>
    private static void AppendInsertOrderTable(System.Text.StringBuilder sb)
    {
        sb.AppendLine("## Tablas a insertar (orden recomendado)");
        sb.AppendLine();
        sb.AppendLine("Referencia del orden de carga en destino Gartatro. Las observaciones indican si el alta va ligado a otra API.");
        sb.AppendLine();
        sb.AppendLine("| Tipo | Subtipo | Descripción | Tabla | Observaciones |");
        sb.AppendLine("|------|---------|-------------|-------|---------------|");
        sb.AppendLine("| Artículos | Familia | Sección | `maesvt` | |");
        sb.AppendLine("| Artículos | Familia | Familia | `maefam` | |");
        sb.AppendLine("| Artículos | Familia | Subfamilia | `maesub` | |");
        sb.AppendLine("| Artículos | Artículos | Artículos | `maeart` | |");
        sb.AppendLine("| Artículos | Artículos | Descripciones | `desart` | Se insertan con la API de Artículos |");
        sb.AppendLine("| Artículos | Artículos | Tipo tarifa | `maegtar` | |");
        sb.AppendLine("| Artículos | Artículos | Tarifa | `preart` | Se insertan con la API de Artículos |");
        sb.AppendLine("| Artículos | Artículos | Código EAN | `ficean` | |");
        sb.AppendLine("| Artículos | Formatos | Formatos | `maeform` | Formatos de artículo |");
        sb.AppendLine("| Artículos | Impresión | Tipo de plato | `maetpt` | Por dónde imprime |");
        sb.AppendLine("| Artículos | Impresión | Desc. tipo plato | `destpt` | |");
        sb.AppendLine("| Empleados | Empleados | Empleados | `maecam` | |");
        sb.AppendLine("| Empleados | Empleados | Tipo empleado | `maetipcam` | |");
        sb.AppendLine("| Grupos | Grupos | Macrogrupos | `fo_macrogrupos` | |");
        sb.AppendLine("| Grupos | Grupos | Grupos | `fo_grupos` | |");
        sb.AppendLine("| Grupos | Grupos | Artículos del grupo | `fo_desglose` | |");
        sb.AppendLine("| Modificadores | Grupos | Grupos | `maemod` | |");
        sb.AppendLine("| Modificadores | Grupos | Subfamilias | `modif_subfam` | Asociar a subfamilias |");
        sb.AppendLine("| Modificadores | Grupos | Relación grupos–modificadores | `maegmod` | |");
        sb.AppendLine("| Modificadores | Grupos | Desglose relación | `maegmod_desglose` | Relación entre grupos y modificadores |");
        sb.AppendLine("| Combinados | Grupos | Grupos | `maefamcombi` | Grupos de combinados |");
        sb.AppendLine("| Combinados | Grupos | Descripciones | `desfamcombi` | Descripción de los grupos |");
        sb.AppendLine("| Combinados | Grupos | Artículos del grupo | `detfamcombi` | Artículos de los grupos |");
        sb.AppendLine("| Combinados | Relación | Artículo ↔ combinados | `artfamcombi` | Relación entre artículo y combinados |");
        sb.AppendLine("| Planos | Planos | Salas | `maesal` | |");
        sb.AppendLine("| Planos | Planos | Mesas | `maemes` | |");
        sb.AppendLine("| Planos | Planos | Posición | `fo_posicionmesas` | |");
        sb.AppendLine("| Clientes | Facturas | Clientes facturas | `maecli` | |");
        sb.AppendLine("| Cab/Pie ticket | Cab/Pie | Cabecera y pie de factura | `configticket` | Configuración de cabecera y pie de la factura |");
        sb.AppendLine("| Entradas/Salidas | E/S | Maestro E/S | `maecongas` | Maestro de entradas y salidas |");
        sb.AppendLine("| Impresoras | Físicas | Impresoras | `maeimp` | Impresoras físicas |");
        sb.AppendLine("| Impresoras | Relación | Físicas ↔ lógicas/PV | `platos_imp` | Relación físicas con lógicas y PV |");
        sb.AppendLine("| Puntos de venta | PV | Puntos de venta | `maepv` | |");
        sb.AppendLine();
    }

    /// <summary>
    /// Turns a row's details into "key=value" pairs joined by "; ". Blank values and the Severidad,
    /// Descripcion and Descripción keys are dropped, whatever their case. For example,
    /// {Impresora=Barra, Severidad=Alta, Notas=" "} gives "Impresora=Barra".
    /// </summary>
    private static string FormatDetails(IReadOnlyDictionary<string, string> details)
    {
        if (details.Count == 0)
            return string.Empty;

        return string.Join(
            "; ",
            details
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .Where(kv =>
                    !kv.Key.Equals("Severidad", StringComparison.OrdinalIgnoreCase)
                    && !kv.Key.Equals("Descripcion", StringComparison.OrdinalIgnoreCase)
                    && !kv.Key.Equals("Descripción", StringComparison.OrdinalIgnoreCase))
                .Select(kv => string.IsNullOrEmpty(kv.Key) ? kv.Value : $"{kv.Key}={kv.Value}"));
    }

    /// <summary>
    /// Keeps a value inside one Markdown table cell. Pipes are escaped so they do not start a new
    /// column, and line breaks become spaces so the row stays on one line. Null or empty input
    /// gives "".
    /// </summary>
    private static string EscapeMd(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // "\r\n" is replaced before the single characters so a Windows line break becomes one
        // space, not two. For example, "a|b\r\nc" gives "a\|b c".
        return value
            .Replace("|", "\\|")
            .Replace("\r\n", " ")
            .Replace('\n', ' ')
            .Replace('\r', ' ');
    }

    /// <summary>
    /// The name is trimmed and appended after an em dash only when it has visible text. For
    /// example, (12, " Centro ") gives "12 — Centro", and (12, null) gives "12".
    /// </summary>
    public static string FormatNamedCode(int code, string? name)
    {
        if (!string.IsNullOrWhiteSpace(name))
            return $"{code} — {name.Trim()}";

        return code.ToString();
    }

    /// <summary>
    /// A missing code shows as "?". For example, (null, "Bar") gives "Cliente ? — Bar", and (7, "
    /// ") gives "Cliente 7".
    /// </summary>
    public static string FormatClienteLabel(int? codigoCliente, string? nombreCliente)
    {
        var codeText = codigoCliente?.ToString() ?? "?";
        if (string.IsNullOrWhiteSpace(nombreCliente))
            return $"Cliente {codeText}";

        return $"Cliente {codeText} — {nombreCliente.Trim()}";
    }

    /// <summary>
    /// A missing code becomes "0", and the sanitized name is appended after "_" only if anything
    /// survives sanitizing. For example, (45, "Bar  La/Plaza") gives "45_Bar_La_Plaza", and (null,
    /// "///") gives "0".
    /// </summary>
    internal static string FormatClienteFileSuffix(int? codigoCliente, string? nombreCliente)
    {
        var prefix = codigoCliente?.ToString() ?? "0";
        var namePart = SanitizeFileToken(nombreCliente);
        if (string.IsNullOrEmpty(namePart))
            return prefix;

        return $"{prefix}_{namePart}";
    }

    /// <summary>
    /// Replaces the platform's invalid file-name characters, spaces and both slashes with "_", then
    /// collapses runs of "_" and trims them from the ends. The invalid set comes from
    /// Path.GetInvalidFileNameChars, so results can differ between operating systems.
    /// </summary>
    private static string SanitizeFileToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value
            .Trim()
            .Select(c => invalid.Contains(c) || c is ' ' or '/' or '\\' ? '_' : c)
            .ToArray());

        // One Replace pass is not enough: "___" becomes "__", because the replacement is not
        // rescanned. The loop repeats until no double underscore is left, ending at "_".
        while (cleaned.Contains("__", StringComparison.Ordinal))
            cleaned = cleaned.Replace("__", "_");

        // Trimming the underscores can leave an empty string, for example for a name made only of
        // slashes. FormatClienteFileSuffix then returns the prefix alone.
        return cleaned.Trim('_');
    }
}

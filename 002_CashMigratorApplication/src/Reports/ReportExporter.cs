/*
 * Writes report files into the reports directory and returns where each one landed.
 * ExportPostMigrationManualAsync builds one timestamped base name and writes the same checklist
 * three times: as JSON through the shared serializer options, as Markdown rendered by
 * PostMigrationChecklistService, and as HTML built here. ExportInventoryAsync writes a source
 * inventory as JSON, and ApiCapabilityProbe also writes through WriteAsync and JsonOptions. File
 * names use the local clock to the second, and a file with the same name is replaced.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Migration;
using CashMigrator.Domain;

namespace CashMigrator.Application.Reports;

/// <summary>
/// Writes reports as UTF-8 files to <see cref="CashMigratorPaths.ReportsDirectory"/> and returns
/// their paths.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Shared with ApiCapabilityProbe; enums are written as their names instead of numbers, and the
    /// output is indented.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The three files share one base name and so differ only in extension.
    /// </summary>
    public static async Task<(string JsonPath, string MarkdownPath, string HtmlPath)> ExportPostMigrationManualAsync(
        PostMigrationManualReport report,
        CancellationToken cancellationToken = default)
    {
        // Example base name: local 12, client 7 "Bar" gives "Checklist_PostMigracion_Local12_7_Bar_20250305_140307".
        var baseName = $"Checklist_PostMigracion_Local{report.CodigoLocal}_" +
            $"{PostMigrationChecklistService.FormatClienteFileSuffix(report.CodigoCliente, report.NombreCliente)}_{DateTime.Now:yyyyMMdd_HHmmss}";
        // The files are written one after another; if a later write throws, the earlier files stay
        // on disk.
        var jsonPath = await WriteAsync(baseName + ".json", JsonSerializer.Serialize(report, JsonOptions), cancellationToken);
        var markdownPath = await WriteAsync(baseName + ".md", PostMigrationChecklistService.RenderMarkdown(report), cancellationToken);
        var htmlPath = await WriteAsync(baseName + ".html", RenderHtml(report), cancellationToken);
        return (jsonPath, markdownPath, htmlPath);
    }

    /// <summary>
    /// Passes CancellationToken.None, so this export cannot be cancelled.
    /// </summary>
    public static Task<string> ExportInventoryAsync(SourceInventoryReport report) =>
        WriteAsync(
            $"Inventario_Local{report.CodigoLocal}_{DateTime.Now:yyyyMMdd_HHmmss}.json",
            JsonSerializer.Serialize(report, JsonOptions),
            CancellationToken.None);

    internal static async Task<string> WriteAsync(string fileName, string content, CancellationToken cancellationToken)
    {
        // Creates the directories before the StreamWriter opens the path, which would otherwise
        // fail on a missing folder.
        CashMigratorPaths.EnsureDirectories();
        var path = Path.Combine(CashMigratorPaths.ReportsDirectory, fileName);
        // The false argument overwrites any existing file instead of appending, and
        // UTF8Encoding(false) writes no byte-order mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        // The token is checked once, after the file has been opened (and so created or emptied)
        // and before the content is written; the write itself does not take the token.
        cancellationToken.ThrowIfCancellationRequested();
        await writer.WriteAsync(content);
        return path;
    }

    /// <summary>
    /// One heading per section and one table row per item, with the same title and summary as the
    /// Markdown file.
    /// </summary>
    private static string RenderHtml(PostMigrationManualReport report)
    {
        // Treats null as empty so that optional fields render as blank cells.
        static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

        var sb = new StringBuilder();
        var title = "Checklist post-migración — " +
            PostMigrationChecklistService.FormatClienteLabel(report.CodigoCliente, report.NombreCliente);
        // The meta charset matches the UTF-8 encoding WriteAsync uses.
        sb.AppendLine("<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{E(title)}</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px}table{border-collapse:collapse;width:100%}" +
            "th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}th{background:#eef}</style></head><body>");
        sb.AppendLine($"<h1>{E(title)}</h1>");
        sb.AppendLine($"<p>Generado (UTC): {report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} · Local {report.CodigoLocal} · " +
            $"Empresa Gartatro: {E(PostMigrationChecklistService.FormatNamedCode(report.GartatroEmpresa, report.GartatroEmpresaNombre))} · " +
            $"Restaurante: {E(PostMigrationChecklistService.FormatNamedCode(report.GartatroRestaurante, report.GartatroRestauranteNombre))} · " +
            $"RunId: {report.RunId}</p>");
        sb.AppendLine($"<p><strong>Resumen:</strong> {report.TotalItems} tarea(s) pendiente(s) en {report.Sections.Count} sección(es).</p>");

        // Sections are numbered from 1 in list order.
        var seq = 1;
        foreach (var section in report.Sections)
        {
            sb.AppendLine($"<h2>{seq++}. {E(section.Title)}</h2>");
            sb.AppendLine($"<p>{E(section.Instructions)} <em>Origen: {E(section.SourceTable)}</em></p>");
            // A section whose source table was not found shows a warning line and no table; a null
            // Error shows "sin detalle".
            if (!section.TableFound)
            {
                sb.AppendLine($"<p>⚠ Tabla no disponible: {E(section.Error ?? "sin detalle")}</p>");
                continue;
            }

            // A found table with no rows for this store gets a one-line notice instead of an empty
            // table.
            if (section.Items.Count == 0)
            {
                sb.AppendLine("<p>Sin registros para este local.</p>");
                continue;
            }

            sb.AppendLine("<table><tr><th>Clave</th><th>Resumen</th><th>Datos</th><th>Estado</th></tr>");
            foreach (var item in section.Items)
            {
                // Flattens the details as "key=value" pairs separated by "; ", for example
                // {Precio: 2.5, Iva: 10} gives "Precio=2.5; Iva=10".
                var details = string.Join("; ", item.Details.Select(kv => $"{kv.Key}={kv.Value}"));
                sb.AppendLine($"<tr><td>{E(item.SourceKey)}</td><td>{E(item.Summary)}</td><td>{E(details)}</td><td>{item.Status}</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }
}

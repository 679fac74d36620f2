/*
 * Exports a one-section manual checklist and checks the three files produced. All three must sit
 * in the reports directory and hold the item summary. The JSON must keep the section code as a
 * string, the Markdown must number the section title, and the HTML must escape the client name in
 * its heading.
 */
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Reports;
using CashMigrator.Domain;

namespace CashMigrator.Tests;

public class ReportExporterTests
{
    [Fact]
    public async Task Checklist_is_written_as_json_markdown_and_html_with_its_rows()
    {
        var report = new PostMigrationManualReport
        {
            CodigoLocal = 1,
            CodigoCliente = 7,
            NombreCliente = "Bar <Plaza>",
            Sections = new[]
            {
                new ManualChecklistSection
                {
                    Code = "FORMAS_PAGO", Title = "Formas de pago", SourceTable = "CfFormasPago", TableFound = true,
                    Items = new[] { new ManualChecklistItem { SourceKey = "3", Summary = "Tarjeta VISA" } }
                }
            }
        };

        // The exporter writes real files, so their paths can be checked against the reports
        // directory and then read back.
        var (json, markdown, html) = await ReportExporter.ExportPostMigrationManualAsync(report, default);

        foreach (var path in new[] { json, markdown, html })
        {
            Assert.Equal(CashMigratorPaths.ReportsDirectory, Path.GetDirectoryName(path));
            Assert.Contains("Tarjeta VISA", File.ReadAllText(path));
        }
        Assert.Contains("\"FORMAS_PAGO\"", File.ReadAllText(json));
        Assert.Contains("## 1. Formas de pago", File.ReadAllText(markdown));
        // The angle brackets in the client name must come out as entities, or the heading would
        // contain a tag.
        Assert.Contains("Bar &lt;Plaza&gt;</h1>", File.ReadAllText(html));
    }
}

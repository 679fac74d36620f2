/*
 * Holds the checklist of work left for manual completion after a migration run, grouped into
 * sections each tied to a source table, plus the paths the report was exported to.
 * ManualFollowUpSectionResult and ManualFollowUpRow carry per-section rows with table-found and
 * error flags and keyed details, sharing most checklist fields but with no title, instructions or
 * item status.
 */
namespace CashMigrator.Domain;

public sealed class PostMigrationManualReport
{
    public Guid RunId { get; set; }
    public int CodigoLocal { get; set; }
    public int? CodigoCliente { get; set; }
    public string? NombreCliente { get; set; }
    public int GartatroEmpresa { get; set; }
    public int GartatroRestaurante { get; set; }
    public string? GartatroEmpresaNombre { get; set; }
    public string? GartatroRestauranteNombre { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object is constructed, so a report rebuilt from stored data
    /// needs this set explicitly to keep its original time.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public IReadOnlyList<ManualChecklistSection> Sections { get; set; } = Array.Empty<ManualChecklistSection>();
    public string? JsonExportPath { get; set; }
    public string? MarkdownExportPath { get; set; }
    public string? HtmlExportPath { get; set; }

    /// <summary>
    /// Recomputed on each read by walking every section; zero when Sections is empty.
    /// </summary>
    public int TotalItems => Sections.Sum(s => s.Items.Count);
    /// <summary>
    /// Only items whose status equals Pending count; since status aliases share values, an item set
    /// to DryRun counts as Simulated, not pending.
    /// </summary>
    public int PendingItems => Sections.Sum(s => s.Items.Count(i => i.Status == MigrationItemStatus.Pending));
}

public sealed class ManualChecklistSection
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Instructions { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public bool InConfigDatabase { get; set; }
    public bool TableFound { get; set; }
    public string? Error { get; set; }
    public IReadOnlyList<ManualChecklistItem> Items { get; set; } = Array.Empty<ManualChecklistItem>();
}

public sealed class ManualChecklistItem
{
    public string SourceKey { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public MigrationItemStatus Status { get; set; }
    /// <summary>
    /// Keys match case-insensitively, so "Nombre" and "nombre" address one entry; assigning a new
    /// dictionary through the setter replaces this comparer.
    /// </summary>
    public Dictionary<string, string> Details { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ManualFollowUpRow
{
    public string SourceKey { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Case-insensitive by default; an init assignment can supply a dictionary with different key
    /// matching.
    /// </summary>
    public IReadOnlyDictionary<string, string> Details { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class ManualFollowUpSectionResult
{
    public string SectionCode { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public bool InConfigDatabase { get; init; }
    public bool TableFound { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<ManualFollowUpRow> Rows { get; init; } = Array.Empty<ManualFollowUpRow>();
}

/*
 * Summarizes the source data for one local as row counts per module and table, plus validation
 * issues, stamped by default with its construction time in UTC.
 */
namespace CashMigrator.Domain;

public sealed class SourceInventoryReport
{
    public int CodigoLocal { get; set; }
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public IReadOnlyList<ModuleInventory> Modules { get; set; } = Array.Empty<ModuleInventory>();
    public IReadOnlyList<ValidationIssue> Issues { get; set; } = Array.Empty<ValidationIssue>();
}

public sealed class ModuleInventory
{
    public string Module { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public long RowCount { get; set; }
}

/*
 * Mutable record of one migration run: the local and profile it targets, its mode string, start
 * and optional finish times, and overall status.
 */
namespace CashMigrator.Domain;

public sealed class MigrationRun
{
    public Guid Id { get; set; }
    public int CodigoLocal { get; set; }
    public string ProfileName { get; set; } = string.Empty;
    public string Mode { get; set; } = "Simulation";
    public DateTime StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public MigrationRunStatus Status { get; set; }
}

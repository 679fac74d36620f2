/*
 * Progress snapshot: Current out of Total, with an optional label.
 */
namespace CashMigrator.Domain;

public readonly record struct MigrationProgress(int Current, int Total, string? Label = null);

namespace CashMigrator.Domain;

/// <summary>Resultado de búsqueda en KeyMapping (idempotencia para reanudar migración).</summary>
public sealed class KeyMappingRecord
{
    public string EntityType { get; init; } = string.Empty;

    public string SourceKey { get; init; } = string.Empty;

    /// <summary>
    /// Null when nothing was created in the destination.
    /// </summary>
    public string? DestinationKey { get; init; }

    public string? PayloadHash { get; init; }

    public MigrationItemStatus Status { get; init; }

    public string? Notes { get; init; }
}

/*
 * Summarizes one migration run: its identifier, time, mode, source local and target company, and
 * the items it produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CashMigrator.Domain;

public sealed class CatalogMigrationReport
{
    public Guid RunId { get; init; }

    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;

    public bool SimulationMode { get; init; }

    public int CodigoLocal { get; init; }

    public int GartatroEmpresa { get; init; }

    public IReadOnlyList<CatalogMigrationItem> Items { get; init; } = Array.Empty<CatalogMigrationItem>();

    /// <summary>
    /// Each count scans Items again on every read; statuses other than these five are in none of
    /// the counts.
    /// </summary>
    public int SimulatedCount => Items.Count(i => i.Status == MigrationItemStatus.Simulated);

    public int CreatedCount => Items.Count(i => i.Status == MigrationItemStatus.Created);

    public int UpdatedCount => Items.Count(i => i.Status == MigrationItemStatus.Updated);

    public int SkippedCount => Items.Count(i => i.Status == MigrationItemStatus.Skipped);

    public int FailedCount => Items.Count(i => i.Status == MigrationItemStatus.Failed);
}

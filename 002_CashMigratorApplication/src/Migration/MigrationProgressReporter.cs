/*
 * Forwards a progress update to the caller's reporter, and does nothing when no reporter is given.
 */
namespace CashMigrator.Application.Migration;

using CashMigrator.Domain;

internal static class MigrationProgressReporter
{
    public static void Report(IProgress<MigrationProgress>? progress, int current, int total, string label) =>
        progress?.Report(new MigrationProgress(current, total, label));
}

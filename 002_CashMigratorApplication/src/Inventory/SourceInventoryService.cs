/*
 * Builds a source inventory report for one profile. It asks the reader for per-module counts, then
 * for integrity issues, awaiting each in turn, and stamps the result with the profile's
 * CodigoLocal and the current UTC time.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;

namespace CashMigrator.Application.Inventory;

public sealed class SourceInventoryService
{
    private readonly ISourceInventoryReader _reader;

    public SourceInventoryService(ISourceInventoryReader reader)
    {
        _reader = reader;
    }

    public async Task<SourceInventoryReport> GenerateAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        var modules = await _reader.GetModuleCountsAsync(profile, cancellationToken);
        var issues = await _reader.GetIntegrityIssuesAsync(profile, cancellationToken);

        return new SourceInventoryReport
        {
            CodigoLocal = profile.CodigoLocal,
            GeneratedAtUtc = DateTime.UtcNow,
            Modules = modules,
            Issues = issues
        };
    }
}

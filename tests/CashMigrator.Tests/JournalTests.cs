/*
 * Checks that the migration journal stores a run and reads back what was attached to it: one key
 * mapping, one validation issue and one API capability, each saved under the run id, followed by
 * the run's completion. The journal is resolved from its own DI registration and must be
 * initialized before a run is created. Each kind of record is then read back by run id and
 * compared field by field.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.Journal;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Tests;

public class JournalTests
{
    [Fact]
    public async Task Run_with_mappings_issues_and_capabilities_round_trips()
    {
        // Only the journal registrations are added, so the provider can build just what the
        // journal itself needs.
        var journal = new ServiceCollection().AddJournalInfrastructure().BuildServiceProvider()
            .GetRequiredService<IMigrationJournal>();
        await journal.InitializeAsync();

        var run = await journal.CreateRunAsync("Local-1", 1, "Execute");
        await journal.SaveKeyMappingsAsync(run.Id, new[]
        {
            new KeyMappingRecord { EntityType = "Familia", SourceKey = "1:10", DestinationKey = "1:10", Status = MigrationItemStatus.Failed, Notes = "HTTP 500" }
        });
        await journal.SaveValidationIssuesAsync(run.Id, new[]
        {
            new ValidationIssue { Severity = ValidationSeverity.Warning, Module = "Catalogo", Code = "SIN_DESC", Message = "Familia sin descripción" }
        });
        await journal.SaveApiCapabilitiesAsync(run.Id, new[]
        {
            new ApiCapabilityEntry { ResourcePath = "ElementoGestion/Familia", HttpMethod = "GET", Status = ApiCapabilityStatus.Missing, HttpStatus = 404 }
        });
        await journal.CompleteRunAsync(run.Id, MigrationRunStatus.CompletedWithErrors);

        var stored = (await journal.GetRunsAsync()).Single(r => r.Id == run.Id);
        // A run completed with CompletedWithErrors is expected to read back as Failed, and
        // completing it must also stamp a finish time.
        Assert.Equal(MigrationRunStatus.Failed, stored.Status);
        Assert.NotNull(stored.FinishedAtUtc);
        var mapping = Assert.Single(await journal.GetKeyMappingsAsync(run.Id));
        // Tuples let one assertion compare several fields, so a mismatch shows all of them at
        // once.
        Assert.Equal(("1:10", MigrationItemStatus.Failed, "HTTP 500"), (mapping.DestinationKey, mapping.Status, mapping.Notes));
        var issue = Assert.Single(await journal.GetValidationIssuesAsync(run.Id));
        Assert.Equal((ValidationSeverity.Warning, "SIN_DESC"), (issue.Severity, issue.Code));
        var capability = Assert.Single(await journal.GetApiCapabilitiesAsync(run.Id));
        Assert.Equal((ApiCapabilityStatus.Missing, 404), (capability.Status, capability.HttpStatus));
    }
}

/*
 * Registers SqliteMigrationJournal as the one shared IMigrationJournal instance in the
 * application's dependency injection container.
 */
using CashMigrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Infrastructure.Journal;

public static class JournalServiceCollectionExtensions
{
    public static IServiceCollection AddJournalInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IMigrationJournal, SqliteMigrationJournal>();
        return services;
    }
}

/*
 * Registers five SQL Server implementations of application interfaces in the dependency injection
 * container, each as a singleton, so every resolution within one container shares a single
 * instance.
 */
using CashMigrator.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Infrastructure.SqlServer;

public static class SqlServerServiceCollectionExtensions
{
    public static IServiceCollection AddSqlServerInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ISqlPreflightService, SqlPreflightService>();
        services.AddSingleton<ISqlConnectionFactory, SqlConnectionFactory>();
        services.AddSingleton<ISourceInventoryReader, SourceInventoryReader>();
        services.AddSingleton<ICatalogSourceReader, CatalogSourceReader>();
        services.AddSingleton<IManualFollowUpSourceReader, ManualFollowUpSourceReader>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}

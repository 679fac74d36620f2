using System.Text.Json.Nodes;
using Backoffice;
using CashMigrator.Application;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.JalvoTix;
using CashMigrator.Infrastructure.Journal;
using CashMigrator.Infrastructure.SqlServer;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Tests;

/// <summary>
/// The services joined as Program.cs joins them, over the SQL Server stand-in and a fresh
/// in-process back-office.
/// </summary>
public sealed class AppHarness : IDisposable
{
    public const string Key = "clave-pruebas";
    public BackofficeServer Server { get; } = new(0, Key);
    public ServiceProvider Services { get; }

    public AppHarness()
    {
        Server.Start();
        Services = new ServiceCollection()
            .AddLogging()
            .AddCashMigratorApplication()
            .AddSqlServerInfrastructure()
            .AddJalvoTixInfrastructure()
            .AddJournalInfrastructure()
            .BuildServiceProvider();
        Get<IMigrationJournal>().InitializeAsync().GetAwaiter().GetResult();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Login from stubs/SqlServer/logins.txt; demo store CodigoLocal 1; seed empresa and restaurante 1.</summary>
    public MigrationProfile Profile(bool simulation = false, string key = Key) => new()
    {
        SqlServer = "localhost",
        SqlUser = "cashmigrator",
        SqlPassword = "CashDemo2024",
        CodigoLocal = 1,
        GartatroEmpresa = 1,
        GartatroRestaurante = 1,
        GartatroBaseUrl = Server.BaseUrl + "ViewOffice",
        JalvoTixKey = key,
        SimulationMode = simulation,
    };

    /// <summary>The stored document at a path, or null when the back-office answers 404.</summary>
    public async Task<JsonObject?> ReadAsync(string path)
    {
        var response = await Get<IJalvoTixClient>().SendAsync(Profile(), HttpMethod.Get, path);
        return response.StatusCode == 404 ? null : JsonNode.Parse(response.Body)!.AsObject();
    }

    /// <summary>Every stored document, to tell whether anything was written.</summary>
    public async Task<string> SnapshotAsync() =>
        (await Get<IJalvoTixClient>().SendAsync(Profile(), HttpMethod.Get, "/api/all")).Body;

    public void Dispose()
    {
        Services.Dispose();
        Server.Dispose();
    }
}

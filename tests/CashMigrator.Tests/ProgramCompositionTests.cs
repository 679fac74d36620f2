/*
 * Builds a host with the program's service registrations and logging providers, then collects by
 * reflection every parameter of the four screens' InitializeRuntime methods. The test checks that
 * each of those parameter types resolves from the container.
 */
using CashMigrator.Application;
using CashMigrator.Application.Logging;
using CashMigrator.Infrastructure.JalvoTix;
using CashMigrator.Infrastructure.Journal;
using CashMigrator.Infrastructure.SqlServer;
using CashMigrator.WinForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Tests;

public class ProgramCompositionTests
{
    /// <summary>
    /// Same registrations as Program.Main, less the MainForm itself (a window needs a display);
    /// every parameter of the four screens' InitializeRuntime, which MainForm resolves, must resolve.
    /// </summary>
    [Fact]
    public void Program_services_resolve_every_screen_runtime_dependency()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddCashMigratorApplication();
                services.AddSqlServerInfrastructure();
                services.AddJalvoTixInfrastructure();
                services.AddJournalInfrastructure();
            })
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddDebug();
                logging.AddProvider(new AppDataFileLoggerProvider());
            })
            .Build();

        var needed = new[] { typeof(ConnectionForm), typeof(AnalysisForm), typeof(MigrationForm), typeof(LogForm) }
            .SelectMany(screen => screen.GetMethod("InitializeRuntime")!.GetParameters())
            .ToList();

        // The total of 28 pins the parameter count, so a new parameter on any screen changes it
        // and has to be accounted for here.
        Assert.Equal(2 + 3 + 22 + 1, needed.Count);
        // GetRequiredService throws when a type has no registration, so any unregistered parameter
        // fails the test here.
        Assert.All(needed, p => Assert.NotNull(host.Services.GetRequiredService(p.ParameterType)));
    }
}

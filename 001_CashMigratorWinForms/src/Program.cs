/*
 * Starts the Windows Forms app. It calls ApplicationConfiguration.Initialize and
 * CashMigratorPaths.MigrateLegacyData before any service exists, then builds a generic host that
 * registers the application, SQL Server, JalvoTix and journal services plus a singleton main form.
 * Logging goes only to debug output and a file provider, at Information level. The migration
 * journal is initialized synchronously, then the main form runs the message loop until it closes.
 */
using CashMigrator.Application;
using CashMigrator.Application.Logging;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Infrastructure.Journal;
using CashMigrator.Infrastructure.JalvoTix;
using CashMigrator.Infrastructure.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CashMigrator.WinForms;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        CashMigratorPaths.MigrateLegacyData();

        var builder = Host.CreateDefaultBuilder();
        builder.ConfigureServices(services =>
        {
            services.AddCashMigratorApplication();
            services.AddSqlServerInfrastructure();
            services.AddJalvoTixInfrastructure();
            services.AddJournalInfrastructure();
            // MainForm gets the service provider itself so it can resolve services later; as a
            // singleton, the instance passed to Run is the one the container owns.
            services.AddSingleton(sp => new MainForm(sp));
        });
        builder.ConfigureLogging(logging =>
        {
            // Clearing first drops the host's default providers, so only the debug and file
            // loggers below receive output.
            logging.ClearProviders();
            logging.AddDebug();
            logging.AddProvider(new AppDataFileLoggerProvider());
            logging.SetMinimumLevel(LogLevel.Information);
        });

        using IHost host = builder.Build();
        var journal = host.Services.GetRequiredService<IMigrationJournal>();
        // Main is synchronous, so this blocks until the journal is ready before any form appears;
        // GetResult rethrows the original exception rather than an AggregateException.
        journal.InitializeAsync().GetAwaiter().GetResult();

        var mainForm = host.Services.GetRequiredService<MainForm>();
        // Run blocks until the main form closes; the using then disposes the host and its
        // singletons.
        System.Windows.Forms.Application.Run(mainForm);
    }
}

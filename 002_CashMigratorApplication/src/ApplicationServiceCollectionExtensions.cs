/*
 * Registers the application services the screens resolve from the container. The secret protector,
 * the session store, the preflight, inventory and probe services, and every migration step are
 * registered as singletons. Every step is registered under its own concrete type, which is the
 * type MainForm asks for.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Inventory;
using CashMigrator.Application.Migration;
using CashMigrator.Application.Preflight;
using CashMigrator.Application.Probe;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Application;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers what the screens resolve. Every service keeps no per-call state, so all are
    /// singletons; the readers, the API client and the journal come from the infrastructure
    /// registrations.
    /// </summary>
    public static IServiceCollection AddCashMigratorApplication(this IServiceCollection services)
    {
        // LastSessionStore depends on ISecretProtector, so this registration makes
        // DpapiSecretProtector protect the saved secrets.
        services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        // Holds one SemaphoreSlim for all session writes. Being a singleton means every save in
        // the process passes through the same gate.
        services.AddSingleton<LastSessionStore>();
        services.AddSingleton<PreflightService>();
        services.AddSingleton<SourceInventoryService>();
        services.AddSingleton<ApiCapabilityProbe>();

        // Migration steps 1 to 21, in the order of the Migration screen.
        services.AddSingleton<TipoIvaTipoClienteMigrationService>();
        services.AddSingleton<TipoEmpleadoMigrationService>();
        services.AddSingleton<EmpleadoMigrationService>();
        services.AddSingleton<CatalogHierarchyMigrationService>();
        services.AddSingleton<TipoPlatoMigrationService>();
        services.AddSingleton<GrupoTarifasMigrationService>();
        services.AddSingleton<ArticuloMigrationService>();
        services.AddSingleton<CodigoEanMigrationService>();
        services.AddSingleton<GrupoArticuloMigrationService>();
        services.AddSingleton<MacrogrupoGeneralMigrationService>();
        services.AddSingleton<GrupoArticuloDesgloseMigrationService>();
        services.AddSingleton<GrupoModificadorMigrationService>();
        services.AddSingleton<GrupoModificadorDesgloseMigrationService>();
        services.AddSingleton<ModificadorGrupoDesgloseMigrationService>();
        services.AddSingleton<ArticuloFormatoMigrationService>();
        services.AddSingleton<SalaMigrationService>();
        services.AddSingleton<MesaMigrationService>();
        services.AddSingleton<ClienteMigrationService>();
        services.AddSingleton<ConceptoEntradaSalidaMigrationService>();
        services.AddSingleton<ConfigCabeceraPieTicketMigrationService>();
        services.AddSingleton<ImpresoraFisicaMigrationService>();
        // Not a numbered step: it comes after the migration steps and is handed to the Migración
        // screen with them.
        services.AddSingleton<PostMigrationChecklistService>();

        // Returns the same collection, so registration calls can be chained.
        return services;
    }
}

/*
 * Every step is held to the same contract. The preview must list the expected entity kinds. A
 * simulated run must leave the destination snapshot equal and send nothing. A first real run must
 * fail nowhere, create something, and have each sent field read back from the destination. A
 * second run must report each sent item with a given rerun status. Steps that need earlier data
 * first run their prerequisites for real. Services are invoked by reflection, so one helper serves
 * methods with and without a progress parameter.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Migration;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.SqlServer;
using Dapper;
using static CashMigrator.Domain.CatalogEntityKind;

namespace CashMigrator.Tests;

/// <summary>
/// One test per migration step, each on a fresh back-office: preview, simulation, a first write
/// and a second write, through the services as the Migration screen resolves them; then a few
/// cases of single steps.
/// </summary>
public abstract class StepTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets its own
    /// harness, which Dispose releases afterwards.
    /// </summary>
    protected readonly AppHarness App = new();

    public void Dispose() => App.Dispose();

    /// <summary>Runs a step for real, as a prerequisite of a later one.</summary>
    protected Task Run<T>() where T : notnull => Call<T>("ExecuteAsync", simulation: false);

    /// <summary>
    /// rerun is the status that every item sent by the first write must report on the second write;
    /// items that were not sent must keep their first status.
    /// </summary>
    protected async Task Check<T>(CatalogEntityKind[] kinds, MigrationItemStatus rerun = MigrationItemStatus.Updated) where T : notnull
    {
        var preview = await Call<T>("PreviewAsync", simulation: false);
        Assert.All(kinds, k => Assert.Contains(preview.Items, i => i.EntityKind == k));

        // The snapshots taken before and after the simulated run must be equal, so a simulation
        // may not write. It must still report one item per preview item, and none of them may be
        // Created or Updated.
        var before = await App.SnapshotAsync();
        var simulated = await Call<T>("ExecuteAsync", simulation: true);
        Assert.Equal(before, await App.SnapshotAsync());
        Assert.Equal(preview.Items.Count, simulated.Items.Count);
        Assert.DoesNotContain(simulated.Items, Sent);

        // The failure message lists each failed item's path and notes, so a broken step shows why
        // it failed in the test output.
        var first = await Call<T>("ExecuteAsync", simulation: false);
        Assert.True(first.FailedCount == 0, string.Join("\n", first.Items.Where(i => i.Status == MigrationItemStatus.Failed).Select(i => $"{i.ResourcePath}: {i.Notes}")));
        Assert.Equal(preview.Items.Count, first.Items.Count);
        Assert.Contains(first.Items, i => i.Status == MigrationItemStatus.Created);
        // Several items may write the same document; the last one sent decides what it holds.
        foreach (var item in first.Items.Where(Sent).GroupBy(i => i.ResourcePath).Select(g => g.Last()))
        {
            // Articulo paths are swapped to their read form first, for example
            // /api/ElementoGestion/Articulo/1001/1 becomes /api/ElementoGestion/Articulo/1/1001.
            // The document must exist after the first write.
            var stored = await App.ReadAsync(ArticuloReadPath(item.ResourcePath));
            Assert.True(stored is not null, item.ResourcePath);
            foreach (var sent in JsonNode.Parse(item.PayloadJson)!.AsObject())
            {
                // Each key of the sent payload must read back with the same JSON text. Path and
                // key are part of the tuple so that a mismatch names the field. Fields the
                // destination holds but the payload lacks are not checked.
                Assert.Equal((item.ResourcePath, sent.Key, sent.Value?.ToJsonString()), (item.ResourcePath, sent.Key, stored![sent.Key]?.ToJsonString()));
            }
        }

        var second = await Call<T>("ExecuteAsync", simulation: false);
        // Example: a first run of Created, Skipped, Updated with rerun Updated expects Updated,
        // Skipped, Updated on the second run.
        Assert.Equal(first.Items.Select(i => Sent(i) ? rerun : i.Status), second.Items.Select(i => i.Status));
    }

    /// <summary>The entity types a simulated run of a step journals its mappings under, in order.</summary>
    protected async Task<string[]> JournaledTypes<T>() where T : notnull
    {
        var run = await Call<T>("ExecuteAsync", simulation: true);
        // Distinct keeps each type at its first appearance, so the order follows the order in
        // which the journal returns the mappings.
        return (await App.Get<IMigrationJournal>().GetKeyMappingsAsync(run.RunId)).Select(m => m.EntityType).Distinct().ToArray();
    }

    /// <summary>
    /// Only these two statuses count as sent; items with any other status are left out of the
    /// readback check and keep their status on the rerun.
    /// </summary>
    private static bool Sent(CatalogMigrationItem item) => item.Status is MigrationItemStatus.Created or MigrationItemStatus.Updated;

    /// <summary>Articles are written at Articulo/{codigo}/{empresa} and read at Articulo/{empresa}/{codigo}.</summary>
    private static string ArticuloReadPath(string path) =>
        Regex.Replace(path, @"^(/api/ElementoGestion/Articulo/)(\d+)/(\d+)$", "$1$3/$2");

    private async Task<CatalogMigrationReport> Call<T>(string method, bool simulation) where T : notnull
    {
        var profile = App.Profile(simulation);
        // Every call sets the format definitions to their defaults, so the steps run with the same
        // formats whatever the harness profile holds.
        profile.FormatosDefinidos = FormatoDefinicionDefaults.Create();
        var info = typeof(T).GetMethod(method)!;
        // A method with two parameters is called as (profile, token); any other method is called
        // as (profile, progress, token) with no progress reporter.
        var args = info.GetParameters().Length == 2
            ? new object?[] { profile, CancellationToken.None }
            : new object?[] { profile, null, CancellationToken.None };
        // The returned task is cast to the report type, so a step method with any other return
        // type fails here.
        return await (Task<CatalogMigrationReport>)info.Invoke(App.Get<T>(), args)!;
    }
}

/// <summary>
/// Classes in the same xUnit collection run one after another, never in parallel with each other.
/// </summary>
[Collection("App")]
public sealed class MasterDataStepTests : StepTests
{
    [Fact] public Task Step01_tipos_iva_y_cliente() => Check<TipoIvaTipoClienteMigrationService>(new[] { TipoIva, TipoCliente, CentroNegocio });

    [Fact] public Task Step02_tipos_de_empleado() => Check<TipoEmpleadoMigrationService>(new[] { TipoEmpleado });

    [Fact]
    public async Task Step03_empleados()
    {
        // Employees need their employee types in the destination, so step 02 runs for real first.
        await Run<TipoEmpleadoMigrationService>();
        await Check<EmpleadoMigrationService>(new[] { Empleado });
    }
}

[Collection("App")]
public sealed class CatalogStepTests : StepTests
{
    [Fact] public Task Step04_catalogo() => Check<CatalogHierarchyMigrationService>(new[] { SeccionVenta, Familia, Subfamilia });

    /// <summary>
    /// A rerun of this step is expected to report its sent items as Skipped rather than Updated.
    /// </summary>
    [Fact] public Task Step05_tipos_de_plato() => Check<TipoPlatoMigrationService>(new[] { TipoPlato }, MigrationItemStatus.Skipped);

    [Fact] public Task Step06_grupos_de_tarifas() => Check<GrupoTarifasMigrationService>(new[] { GrupoTarifas });

    [Fact]
    public async Task Step06_tariff_groups_are_journaled_as_tariff_groups() =>
        Assert.Equal(new[] { nameof(GrupoTarifas) }, await JournaledTypes<GrupoTarifasMigrationService>());

    [Fact]
    public async Task Step07_articulos()
    {
        await Run<CatalogHierarchyMigrationService>();
        await Check<ArticuloMigrationService>(new[] { Articulo });
    }

    [Fact]
    public async Task Step08_codigos_de_barras()
    {
        await Run<ArticuloMigrationService>();
        await Check<CodigoEanMigrationService>(new[] { CodigoEan });
    }
}

[Collection("App")]
public sealed class FrontOfficeStepTests : StepTests
{
    /// <summary>
    /// As with dish types, sent group items are expected to come back Skipped on the rerun.
    /// </summary>
    [Fact] public Task Step09_grupos_de_articulos() => Check<GrupoArticuloMigrationService>(new[] { GrupoArticulo }, MigrationItemStatus.Skipped);

    [Fact]
    public async Task Step10_macrogrupo_general()
    {
        await Run<GrupoArticuloMigrationService>();
        await Check<MacrogrupoGeneralMigrationService>(new[] { Macrogrupo, MacrogrupoGrupo });
    }

    [Fact]
    public async Task Step11_articulos_en_grupo()
    {
        // Group lines need both the articles and the groups in place, so both steps run first.
        await Run<ArticuloMigrationService>();
        await Run<GrupoArticuloMigrationService>();
        await Check<GrupoArticuloDesgloseMigrationService>(new[] { GrupoArticuloDesglose });
    }
}

[Collection("App")]
public sealed class ModifierStepTests : StepTests
{
    [Fact] public Task Step12_grupos_modificadores_y_combinados() => Check<GrupoModificadorMigrationService>(new[] { GrupoModificador, GrupoCombinado });

    [Fact]
    public async Task Step12_a_cancel_while_items_are_sent_stops_the_step_and_closes_its_run_as_failed()
    {
        using var cancel = new CancellationTokenSource();
        var reported = new List<MigrationProgress>();
        // SyncProgress calls back on the reporting thread, so the token is already cancelled when
        // the second Report returns, before the step sends its next item.
        var progress = new SyncProgress(p =>
        {
            reported.Add(p);
            if (p.Current == 2)
                cancel.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            App.Get<GrupoModificadorMigrationService>().ExecuteAsync(App.Profile(), progress, cancel.Token));

        // Exactly two reports with a total above two show that the step stopped with items still
        // unsent; on failure the reports are joined into the message.
        Assert.True(reported.Count == 2 && reported[0].Total > 2, string.Join(", ", reported));
        // The run this step opened is found by its mode and must have been closed as Failed rather
        // than left open.
        var run = (await App.Get<IMigrationJournal>().GetRunsAsync()).First(r => r.Mode == "GrupoModificadorWrite");
        Assert.Equal(MigrationRunStatus.Failed, run.Status);
    }

    [Fact]
    public async Task Step13_articulos_modificadores_y_combinados()
    {
        await Run<ArticuloMigrationService>();
        await Run<GrupoModificadorMigrationService>();
        await Check<GrupoModificadorDesgloseMigrationService>(new[] { GrupoModificadorDesglose, GrupoCombinadoArticulo });
    }

    [Fact]
    public async Task Step14_modificadores_en_grupo()
    {
        await Run<CatalogHierarchyMigrationService>();
        await Run<GrupoModificadorDesgloseMigrationService>();
        await Check<ModificadorGrupoDesgloseMigrationService>(new[] { ModificadorGrupoDesglose, SubfamiliaGrupoModificador });
    }

    [Fact]
    public async Task Step14_subfamily_links_are_journaled_apart_from_group_rows() =>
        Assert.Equal(new[] { ModificadorGrupoDesglose.ToString(), SubfamiliaGrupoModificador.ToString() },
            await JournaledTypes<ModificadorGrupoDesgloseMigrationService>());

    [Fact]
    public async Task Step15_formatos_combinados_y_menus()
    {
        await Run<ArticuloMigrationService>();
        await Run<GrupoModificadorMigrationService>();
        await Check<ArticuloFormatoMigrationService>(new[] { Formato, ArticuloFormato });
    }

    private sealed class SyncProgress(Action<MigrationProgress> report) : IProgress<MigrationProgress>
    {
        public void Report(MigrationProgress value) => report(value);
    }
}

[Collection("App")]
public sealed class FloorPlanStepTests : StepTests
{
    [Fact] public Task Step16_planos_de_mesas() => Check<SalaMigrationService>(new[] { Sala, PuntoVenta });

    [Fact]
    public async Task Step17_mesas()
    {
        // Tables need their rooms, so step 16 runs first.
        await Run<SalaMigrationService>();
        await Check<MesaMigrationService>(new[] { Mesa, PosicionMesa });
    }
}

[Collection("App")]
public sealed class CustomerAndTicketStepTests : StepTests
{
    [Fact] public Task Step18_clientes() => Check<ClienteMigrationService>(new[] { Cliente });

    [Fact]
    public async Task Step18_refused_clients_keep_their_origin_in_the_journal()
    {
        // The destination refuses a profile built with key "otra", so every item comes back with
        // HTTP 401.
        var report = await App.Get<ClienteMigrationService>().ExecuteAsync(App.Profile(key: "otra"));

        var keys = (await App.Get<IMigrationJournal>().GetKeyMappingsAsync(report.RunId)).Select(m => m.SourceKey);
        Assert.All(report.Items, i => Assert.Equal(401, i.HttpStatus));
        // Even when refused, each item must journal its own source key, with no two items sharing
        // one.
        Assert.Equal(report.Items.Count, keys.Distinct().Count());
    }

    [Fact]
    public async Task Step18_delivery_codes_stay_clear_of_large_en_cuenta_codes()
    {
        // Store 2 gets en-cuenta client 10001 and delivery client 1, which the default offsets both put at 20001.
        var profile = App.Profile();
        // Store code 2 keeps these rows apart from the store 1 data the other tests read.
        profile.CodigoLocal = 2;
        using var datos = SqlConnectionFactory.CreateDatosConnection(profile);
        const string columns = " (CodigoLocal, Codigo, Nombre) VALUES (@CodigoLocal, @Codigo, @Nombre)";
        datos.Execute("INSERT INTO ClienteEnCuenta" + columns, new { profile.CodigoLocal, Codigo = 10001, Nombre = "Grande" });
        datos.Execute("INSERT INTO Delivery_Cliente" + columns, new { profile.CodigoLocal, Codigo = 1, Nombre = "Ana" });
        // The rows are deleted in finally, so they are gone for later tests on the same source
        // database even when the assertion fails.
        try
        {
            var preview = await App.Get<ClienteMigrationService>().PreviewAsync(profile);

            // The two clients must map to two different destination codes.
            Assert.Equal(2, preview.Items.Select(i => i.DestinationCodigo).Distinct().Count());
        }
        finally
        {
            datos.Execute("DELETE FROM ClienteEnCuenta WHERE CodigoLocal = @CodigoLocal; DELETE FROM Delivery_Cliente WHERE CodigoLocal = @CodigoLocal", new { profile.CodigoLocal });
        }
    }

    [Fact] public Task Step19_conceptos_entrada_salida() => Check<ConceptoEntradaSalidaMigrationService>(new[] { ConceptoEntradaSalida });

    [Fact] public Task Step20_cabecera_y_pie_de_ticket() => Check<ConfigCabeceraPieTicketMigrationService>(new[] { ConfigCabeceraPieTicket });

    [Fact]
    public async Task Step21_impresoras_fisicas_y_tipo_plato()
    {
        // Physical printers are linked to rooms and dish types, so steps 16 and 05 run first.
        await Run<SalaMigrationService>();
        await Run<TipoPlatoMigrationService>();
        await Check<ImpresoraFisicaMigrationService>(new[] { ImpresoraFisica, TipoPlatoImpresora });
    }
}

/*
 * Reads the seeded source databases through the registered SQL Server readers and checks how they
 * shape rows. Blank names get generated ones, inactive rows are kept with their flags, nameless
 * customers are dropped, and group lines are reduced to one per article. Each test instance builds
 * its own provider with logging and the SQL Server registrations, and every reader takes its
 * connection settings and store code from a profile. Preflight and inventory tests check
 * connection results, error messages, row counts and the single integrity issue in the seed.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.SqlServer;
using Microsoft.Extensions.DependencyInjection;

namespace CashMigrator.Tests;

/// <summary>
/// The SQL Server readers as the program joins them, against the stand-in (stubs/SqlServer) and
/// its demo seed: store 1 "Bar La Plaza", client 4711.
/// </summary>
public class SqlServerTests
{
    /// <summary>
    /// Points at a local server for store 1. Tests that need a variant take a new copy from here
    /// and change one field.
    /// </summary>
    public static MigrationProfile SeedProfile() => new()
    {
        SqlServer = "localhost",
        SqlUser = "cashmigrator",
        SqlPassword = "CashDemo2024",
        CodigoLocal = 1
    };

    private readonly MigrationProfile _profile = SeedProfile();
    private readonly ServiceProvider _services = new ServiceCollection().AddLogging().AddSqlServerInfrastructure().BuildServiceProvider();
    private ICatalogSourceReader Reader => _services.GetRequiredService<ICatalogSourceReader>();

    [Fact]
    public async Task Catalogue_names_blank_families_and_keeps_inactive_articles()
    {
        var familias = await Reader.ReadFamMayorAsync(_profile);
        var subfamilias = await Reader.ReadFamiliasAsync(_profile);
        var articulos = await Reader.ReadArticulosAsync(_profile);
        var barras = await Reader.ReadArticuloCodigosBarrasAsync(_profile);

        // Families without a description are read as Familia plus the code, and subfamilies
        // likewise as Subfamilia plus the code.
        Assert.Equal("Familia 3", familias.Single(f => f.Codigo == 3).Descripcion);
        Assert.Equal("Subfamilia 21", subfamilias.Single(f => f.Codigo == 21).Descripcion);
        // Inactive and not-for-sale articles are still returned, with Activo or EnUsoVenta set to
        // false.
        Assert.False(articulos.Single(a => a.ArticuloId == 1003).Activo);
        Assert.False(articulos.Single(a => a.ArticuloId == 3003).EnUsoVenta);
        Assert.True(articulos.Single(a => a.ArticuloId == 1001).EnUsoVenta);
        // The barcodes are compared as a sequence, so the reader's ordering is checked too.
        Assert.Equal(new[] { "5449000000996", "8410000000029" }, barras.Select(b => b.CodigoBarras));
    }

    [Fact]
    public async Task Groups_keep_one_line_per_article_and_modifiers_drop_blank_lines()
    {
        var lineas = await Reader.ReadGruposArticuloDetalleAsync(_profile);
        var modificadores = await Reader.ReadGruposModificadorDetalleAsync(_profile);

        // Single proves that article 1001 appears only once in group 10, at position 10, although
        // the inventory test below reports it as repeated there.
        Assert.Equal(10, lineas.Single(l => l.Grupo == 10 && l.ArticuloId == 1001).Posi);
        // Modifier 1's line at position 30 must be dropped, while modifier 2 keeps its line at
        // position 20.
        Assert.DoesNotContain(modificadores, m => m.Extra == 1 && m.Posi == 30);
        Assert.Contains(modificadores, m => m.Extra == 2 && m.Posi == 20);
    }

    [Fact]
    public async Task Floor_plans_read_tables_from_both_databases_and_printers_from_config()
    {
        var salas = await Reader.ReadPlanosSalaAsync(_profile);
        var mesas = await Reader.ReadMesasPlanoAsync(_profile);
        var fisicas = await Reader.ReadImpreFisicasAsync(_profile);

        Assert.True(salas.Count >= 2);
        // Tables are read from both databases but must come back as five rows in all, each with an
        // IdPvGartatro.
        Assert.Equal(5, mesas.Count);
        Assert.Equal(1, mesas.Single(m => m.Sala == 1 && m.Mesa == 3).Bloqueada);
        Assert.All(mesas, m => Assert.NotNull(m.IdPvGartatro));
        Assert.True(fisicas.Count >= 2);
    }

    [Fact]
    public async Task Customers_without_a_name_are_not_read()
    {
        var ticket = await Reader.ReadClientesTicketAsync(_profile);
        var delivery = await Reader.ReadDeliveryClientesAsync(_profile);

        Assert.Equal(new[] { "Juan López", "María Ruiz" }, ticket.Select(c => c.Nombre));
        Assert.Equal(2, delivery.Count);
        // The highest ticket customer code is read by its own query and expected to be 3.
        Assert.Equal(3, await Reader.ReadMaxClienteTicketCodigoAsync(_profile));
    }

    [Fact]
    public async Task Staff_without_a_name_gets_one_from_the_code()
    {
        var empleados = await Reader.ReadEmpleadosAsync(_profile);

        // All three employees are read, including inactive code 3, whose missing name is built
        // from its code.
        Assert.Equal(3, empleados.Count);
        Assert.Equal("Empleado 3", empleados.Single(e => e.Codigo == 3).Nombre);
        Assert.False(empleados.Single(e => e.Codigo == 3).Activo);
    }

    [Fact]
    public async Task Ticket_texts_and_cash_concepts()
    {
        var cabPie = await Reader.ReadCabPieFacturaCodigo1Async(_profile);
        var conceptos = await Reader.ReadMvtDescAsync(_profile);

        // Only the header and footer record with code 1 is read; the result is nullable, hence the
        // !.
        Assert.Equal(1, cabPie!.Codigo);
        Assert.Equal(new[] { 1, 2, 3 }, conceptos.Select(c => c.Codigo));
    }

    [Fact]
    public async Task Manual_follow_up_reads_every_section_and_the_client()
    {
        var reader = _services.GetRequiredService<IManualFollowUpSourceReader>();

        var sections = await reader.ReadAllAsync(_profile);
        var cliente = await reader.ReadClienteInfoAsync(_profile);

        // Each section must have loaded without error and found its table, and at least one must
        // hold two rows or more.
        Assert.All(sections, s => Assert.Null(s.Error));
        Assert.All(sections, s => Assert.True(s.TableFound, s.SectionCode));
        Assert.Contains(sections, s => s.Rows.Count >= 2);
        // The client number and name are read together as one tuple.
        Assert.Equal((4711, "Bar La Plaza SL"), cliente);
    }

    [Fact]
    public async Task Preflight_lists_the_store_and_the_client()
    {
        var preflight = _services.GetRequiredService<ISqlPreflightService>();

        var datos = await preflight.TestDatosAsync(_profile);
        var config = await preflight.TestConfigAsync(new MigrationProfile { SqlServer = "127.0.0.1", SqlUser = "cashmigrator", SqlPassword = "CashDemo2024" });

        Assert.True(datos.Success, datos.Message);
        var local = Assert.Single(datos.CodigosLocal);
        // The seed holds exactly one store, code 1.
        Assert.Equal((1, "Bar La Plaza"), (local.Code, local.Name));
        Assert.True(config.Success, config.Message);
        Assert.Equal((4711, "Bar La Plaza SL"), (config.CodigoCliente, config.NombreCliente));
    }

    [Fact]
    public async Task Preflight_fails_on_a_wrong_password_and_a_missing_database()
    {
        var preflight = _services.GetRequiredService<ISqlPreflightService>();
        // Each failure case copies the seed profile and changes one field, so only that field can
        // explain the failure.
        var wrongPassword = SeedProfile();
        wrongPassword.SqlPassword = "otra";
        var missingDatabase = SeedProfile();
        missingDatabase.ConfigDatabase = "NoExiste";

        var datos = await preflight.TestDatosAsync(wrongPassword);
        var config = await preflight.TestConfigAsync(missingDatabase);

        Assert.False(datos.Success);
        // Each message must name its cause: the wrong password text for the login, and the
        // database name for the missing database.
        Assert.Contains("wrong password", datos.Message);
        Assert.False(config.Success);
        Assert.Contains("NoExiste", config.Message);
    }

    [Fact]
    public async Task Inventory_counts_the_seed_and_finds_its_repeated_group_article()
    {
        var inventory = _services.GetRequiredService<ISourceInventoryReader>();

        var modules = await inventory.GetModuleCountsAsync(_profile);
        var issues = await inventory.GetIntegrityIssuesAsync(_profile);

        // Row counts per table follow the seed: 14 articles, 5 tables and 2 config rows.
        Assert.Equal(14, modules.Single(m => m.Table == "Articulo").RowCount);
        Assert.Equal(5, modules.Single(m => m.Table == "Mesas").RowCount);
        Assert.Equal(2, modules.Single(m => m.Table == "CfConfig").RowCount);
        var issue = Assert.Single(issues);
        // The source key joins group and article, here group 10 and article 1001, the same line
        // the group reader above returns only once.
        Assert.Equal(("ARTICULO_REPETIDO_EN_GRUPO", "10:1001"), (issue.Code, issue.SourceKey));
    }
}

/*
 * Reads the source SQL Server databases of one store through Dapper to build the pre-migration
 * inventory. GetModuleCountsAsync opens the Datos connection and then the Config connection. For
 * each, CountAsync looks up the dbo columns in INFORMATION_SCHEMA to find which listed tables
 * exist and which have a CodigoLocal column, then counts their rows. GetIntegrityIssuesAsync runs
 * the fixed integrity queries on Datos and turns each returned row into one warning. All SQL text
 * is fixed in this class, with the store code passed as the @CodigoLocal parameter. Both public
 * methods log and rethrow on any error, so partial results are not returned.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.SqlServer;

/// <summary>
/// Pre-analysis of one store: row counts of the source tables the readers use, and the source
/// problems the readers pass through or drop.
/// </summary>
public sealed class SourceInventoryReader : ISourceInventoryReader
{
    /// <summary>
    /// Tables counted on the Datos connection; the tuple's module label goes into the output, and
    /// the array order sets the row order.
    /// </summary>
    private static readonly (string Module, string Table)[] DatosTables =
    [
        ("Catálogo", "Articulo_FamMayor"), ("Catálogo", "Articulo_Familia"), ("Catálogo", "Articulo"),
        ("Catálogo", "Color"), ("Catálogo", "Tarifa_Cu"), ("Catálogo", "Articulo_CBarras"),
        ("Catálogo", "Articulo_Combo"), ("Catálogo", "Valores"),
        ("Grupos", "Grup_Ca"), ("Grupos", "Grup_Cu"),
        ("Modificadores", "Extra_Ca"), ("Modificadores", "Extra_Cu"),
        ("Impresoras", "Impresora"),
        ("Empleados", "Empleado"), ("Empleados", "Empleado_Permi"),
        ("Salas y mesas", "Mesas"),
        ("Clientes", "ClienteTicket"), ("Clientes", "ClienteEnCuenta"), ("Clientes", "Delivery_Cliente"),
        ("Conceptos", "MvtDesc"),
        ("Seguimiento manual", "CfProcesos"), ("Seguimiento manual", "CfCentroVenta"),
        ("Seguimiento manual", "CFZonasFac"), ("Seguimiento manual", "CfPromocion"),
        ("Seguimiento manual", "Formas_Cobro")
    ];

    /// <summary>
    /// Tables counted on the Config connection; their rows follow all Datos rows in the result.
    /// </summary>
    private static readonly (string Module, string Table)[] ConfigTables =
    [
        ("Salas y mesas", "CfPlano_Ca"), ("Salas y mesas", "CfPlano_Cu"), ("Salas y mesas", "CfImpreFacturas"),
        ("Impresoras", "CfImprePedidos"), ("Impresoras", "CfImpreFisicas"), ("Impresoras", "CfImpreCodigos"),
        ("Configuración", "CfConfig"), ("Configuración", "CfCashMobile"), ("Configuración", "CfKDS"),
        ("Tickets", "CfCabPieFactura")
    ];

    /// <summary>
    /// Each query lists the source keys of one problem, one row each; a key of two columns reads
    /// "grupo:artículo". Codes and messages are what the screen and the journal show.
    /// </summary>
    private static readonly (string Module, string Code, string Message, string Sql)[] IntegrityChecks =
    [
        ("Catálogo", "SUBFAMILIA_SIN_FAMILIA",
            "La subfamilia {0} apunta a una familia que no existe en Articulo_FamMayor.",
            """
            SELECT f.Codigo FROM dbo.Articulo_Familia f
            WHERE f.CodigoLocal = @CodigoLocal AND f.FamMayor IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM dbo.Articulo_FamMayor m WHERE m.CodigoLocal = f.CodigoLocal AND m.Codigo = f.FamMayor)
            ORDER BY f.Codigo
            """),
        ("Catálogo", "ARTICULO_SIN_SUBFAMILIA",
            "El artículo {0} apunta a una subfamilia que no existe en Articulo_Familia.",
            """
            SELECT a.ArticuloID FROM dbo.Articulo a
            WHERE a.CodigoLocal = @CodigoLocal AND a.Familia IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM dbo.Articulo_Familia f WHERE f.CodigoLocal = a.CodigoLocal AND f.Codigo = a.Familia)
            ORDER BY a.ArticuloID
            """),
        ("Catálogo", "ARTICULO_SIN_COLOR",
            "El artículo {0} apunta a un color que no existe en Color.",
            """
            SELECT a.ArticuloID FROM dbo.Articulo a
            WHERE a.CodigoLocal = @CodigoLocal AND a.Color IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM dbo.Color c WHERE c.CodigoLocal = a.CodigoLocal AND c.Codigo = a.Color)
            ORDER BY a.ArticuloID
            """),
        ("Grupos", "ARTICULO_REPETIDO_EN_GRUPO",
            "Artículo repetido en un grupo (grupo:artículo {0}); solo se migra la primera posición.",
            """
            SELECT Grupo, ArticuloID FROM dbo.Grup_Cu
            WHERE CodigoLocal = @CodigoLocal
            GROUP BY Grupo, ArticuloID
            HAVING COUNT(*) > 1
            ORDER BY Grupo, ArticuloID
            """)
    ];

    private readonly ILogger<SourceInventoryReader> _logger;

    public SourceInventoryReader(ILogger<SourceInventoryReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// One row per table that exists. Tables with a CodigoLocal column count only this store's
    /// rows; the others (most of Config) count every row.
    /// </summary>
    public async Task<IReadOnlyList<ModuleInventory>> GetModuleCountsAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        // Any failure is logged with the store code and rethrown with its original stack; counts
        // gathered so far are discarded.
        try
        {
            var modules = new List<ModuleInventory>();
            // Each connection lives only for its own block, so Datos is disposed before Config is
            // opened and only one connection is open at a time.
            await using (var datos = SqlConnectionFactory.CreateDatosConnection(profile))
            {
                await datos.OpenAsync(cancellationToken);
                await CountAsync(datos, DatosTables, profile, modules, cancellationToken);
            }

            await using (var config = SqlConnectionFactory.CreateConfigConnection(profile))
            {
                await config.OpenAsync(cancellationToken);
                await CountAsync(config, ConfigTables, profile, modules, cancellationToken);
            }

            return modules;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error contando tablas de origen para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    public async Task<IReadOnlyList<ValidationIssue>> GetIntegrityIssuesAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        try
        {
            // The integrity queries read Datos only.
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            var issues = new List<ValidationIssue>();
            foreach (var check in IntegrityChecks)
            {
                // The non-generic QueryAsync returns dynamic rows, so one loop handles checks with
                // either one or two key columns.
                var rows = await connection.QueryAsync(new CommandDefinition(
                    check.Sql, new { profile.CodigoLocal }, cancellationToken: cancellationToken));
                // Dapper rows expose their columns as a dictionary in select order. Grupo 4 with
                // ArticuloID 120 becomes "4:120", and a single-column row becomes just its value.
                var keys = rows.Select(r => string.Join(":", ((IDictionary<string, object>)r).Values));
                // Every key becomes a Warning, and its text is formatted through {0}, for example
                // "El artículo 120 apunta a un color que no existe en Color."
                issues.AddRange(keys.Select(key => new ValidationIssue
                {
                    Severity = ValidationSeverity.Warning,
                    Module = check.Module,
                    Code = check.Code,
                    Message = string.Format(check.Message, key),
                    SourceKey = key
                }));
            }

            // Returns an empty list when no check finds a row.
            return issues;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error revisando la integridad del origen para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    private static async Task CountAsync(
        SqlConnection connection,
        (string Module, string Table)[] tables,
        MigrationProfile profile,
        List<ModuleInventory> modules,
        CancellationToken cancellationToken)
    {
        // Fetched once per connection and then filtered in memory for each listed table, instead
        // of querying each table's schema separately.
        const string columnsSql = """
            SELECT TABLE_NAME, COLUMN_NAME
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_SCHEMA = N'dbo'
            """;

        // Dapper maps the two selected columns onto the tuple by position.
        var columns = (await connection.QueryAsync<(string Table, string Column)>(new CommandDefinition(
            columnsSql, cancellationToken: cancellationToken))).ToList();

        foreach (var (module, table) in tables)
        {
            // Matching ignores case, so a listed "Articulo" also finds a table stored as
            // "ARTICULO".
            var tableColumns = columns.Where(c => c.Table.Equals(table, StringComparison.OrdinalIgnoreCase)).ToList();
            // A table missing from this database is skipped, so it gets no row at all rather than
            // a zero count.
            if (tableColumns.Count == 0)
            {
                continue;
            }

            // Table names come from the fixed lists above, never from input.
            var byLocal = tableColumns.Any(c => c.Column.Equals("CodigoLocal", StringComparison.OrdinalIgnoreCase));
            // For example, Articulo with a CodigoLocal column and store 12 counts only the rows
            // where CodigoLocal = 12, while CfConfig without that column counts every row.
            var sql = $"SELECT COUNT(*) FROM dbo.[{table}]" + (byLocal ? " WHERE CodigoLocal = @CodigoLocal" : string.Empty);
            // The parameter object is passed in both cases; the unfiltered query simply does not
            // use it.
            var count = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                sql, new { profile.CodigoLocal }, cancellationToken: cancellationToken));
            modules.Add(new ModuleInventory { Module = module, Table = table, RowCount = count });
        }
    }
}

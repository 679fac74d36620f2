/*
 * Reads one local's source catalogue and settings from two SQL Server databases, Datos and Config,
 * and returns them as the application's SourceRow types. Each public method stands alone: it opens
 * its own connection from the MigrationProfile, runs one or two Dapper queries and projects the
 * DTO rows. During projection, text is trimmed, blanks become null, or a missing description
 * becomes a label such as "Familia 7". Every Datos query passes profile.CodigoLocal as a
 * parameter; among the Config reads only ReadNombreClienteAsync does. Two queries reach Config
 * tables from the Datos connection through bracketed database names built by QuoteIdentifier.
 * Every failure, cancellation included, is logged with the table it was reading and rethrown
 * unchanged.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.SqlServer.Models;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.SqlServer;

/// <summary>
/// Holds no connection or cache between calls, so methods can be called in any order and repeated;
/// each call reflects the database at that moment.
/// </summary>
public sealed class CatalogSourceReader : ICatalogSourceReader
{
    /// <summary>
    /// The only instance state; it is used solely in the catch blocks to record which table failed
    /// before the exception propagates.
    /// </summary>
    private readonly ILogger<CatalogSourceReader> _logger;

    public CatalogSourceReader(ILogger<CatalogSourceReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns one row per Articulo_FamMayor entry of the local, ordered by Codigo; an empty table
    /// yields an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<FamMayorSourceRow>> ReadFamMayorAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The connection is disposed when the method exits, on success or failure, because of
            // await using; nothing is shared with other calls.
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT CodigoLocal, Codigo, Descripcion
                FROM dbo.Articulo_FamMayor
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<FamMayorDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // A null or whitespace Descripcion becomes a generated label, so a family with Codigo
            // 7 and description "  " comes back as "Familia 7"; otherwise the text is trimmed.
            return rows.Select(r => new FamMayorSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Familia {r.Codigo}"
                    : r.Descripcion.Trim()
            }).ToList();
        }
        catch (Exception ex)
        {
            // Logs with the CodigoLocal as a structured property, then throw; rethrows the same
            // exception with its stack, so callers still see the database error or the
            // cancellation.
            _logger.LogError(ex, "Error leyendo Articulo_FamMayor para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Same shape as ReadFamMayorAsync over Articulo_Familia, adding the nullable FamMayor link
    /// from each family to its upper family.
    /// </summary>
    public async Task<IReadOnlyList<FamiliaSourceRow>> ReadFamiliasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT CodigoLocal, Codigo, Descripcion, FamMayor
                FROM dbo.Articulo_Familia
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<FamiliaDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // FamMayor is passed through as read, null included; the fallback label here is
            // "Subfamilia n", for example "Subfamilia 12".
            return rows.Select(r => new FamiliaSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Subfamilia {r.Codigo}"
                    : r.Descripcion.Trim(),
                FamMayor = r.FamMayor
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Articulo_Familia para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Runs two queries on the same open connection, the articles and then all their non-null
    /// tariff prices, and joins them in memory by ArticuloId.
    /// </summary>
    public async Task<IReadOnlyList<ArticuloSourceRow>> ReadArticulosAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // EnUsoVenta is 1 when the article has a line in an article group, in a modifier
            // group, or in Articulo_Combo as parent (ArticuloID) or child (ComboID). ISNULL(...,
            // 1) <> 0 counts a NULL Activo as active, both on the line and on its group header.
            // The family and colour LEFT JOINs keep articles without a family or colour, with
            // FamMayor, ColorValor and ColorTextoValor left null.
            const string sql = """
                SELECT
                    a.CodigoLocal,
                    a.ArticuloID AS ArticuloId,
                    a.Referencia,
                    a.PLU AS Plu,
                    a.Descripcion,
                    a.DescCorta,
                    a.Familia,
                    f.FamMayor,
                    a.Extras,
                    a.CantExtras,
                    a.TipoIva,
                    a.Activo,
                    a.Menu,
                    a.PedirPeso,
                    a.Impresora,
                    a.Color,
                    c.Color AS ColorValor,
                    c.ColorTexto AS ColorTextoValor,
                    a.Coste,
                    a.PVPInicial AS PvpInicial,
                    CAST(CASE
                        WHEN EXISTS (
                            SELECT 1
                            FROM dbo.Grup_Cu g
                            INNER JOIN dbo.Grup_Ca gc
                                ON gc.CodigoLocal = g.CodigoLocal
                               AND gc.Grupo = g.Grupo
                            WHERE g.CodigoLocal = a.CodigoLocal
                              AND g.ArticuloID = a.ArticuloID
                              AND g.Grupo >= 1
                              AND ISNULL(g.Activo, 1) <> 0
                              AND ISNULL(gc.Activo, 1) <> 0)
                          OR EXISTS (
                            SELECT 1
                            FROM dbo.Extra_Cu e
                            INNER JOIN dbo.Extra_Ca ec
                                ON ec.CodigoLocal = e.CodigoLocal
                               AND ec.Extra = e.Extra
                            WHERE e.CodigoLocal = a.CodigoLocal
                              AND e.ArticuloID = a.ArticuloID
                              AND e.ArticuloID >= 1
                              AND e.Extra >= 1
                              AND ISNULL(e.Activo, 1) <> 0
                              AND ISNULL(ec.Activo, 1) <> 0)
                          OR EXISTS (
                            SELECT 1
                            FROM dbo.Articulo_Combo c
                            WHERE c.CodigoLocal = a.CodigoLocal
                              AND (
                                  (c.ArticuloID = a.ArticuloID AND c.ArticuloID >= 1)
                                  OR (c.ComboID = a.ArticuloID AND c.ComboID >= 1)))
                        THEN 1 ELSE 0 END AS bit) AS EnUsoVenta
                FROM dbo.Articulo a
                LEFT JOIN dbo.Articulo_Familia f
                    ON a.CodigoLocal = f.CodigoLocal AND a.Familia = f.Codigo
                LEFT JOIN dbo.Color c
                    ON c.CodigoLocal = a.CodigoLocal AND c.Codigo = a.Color
                WHERE a.CodigoLocal = @CodigoLocal
                ORDER BY a.ArticuloID
                """;

            // Gets the article rows in ArticuloID order; each row carries FamMayor taken from its
            // family, not from the article table.
            var rows = await connection.QueryAsync<ArticuloDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Fetches every priced Tarifa_Cu row of the local at once, rather than one query per
            // article; rows with NULL Precio are excluded here.
            const string preciosSql = """
                SELECT ArticuloID AS ArticuloId, Tarifa, Precio
                FROM dbo.Tarifa_Cu
                WHERE CodigoLocal = @CodigoLocal
                  AND Precio IS NOT NULL
                ORDER BY ArticuloID, Tarifa, CodigoTarifa
                """;

            var precios = await connection.QueryAsync<TarifaCuDto>(new CommandDefinition(
                preciosSql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // GroupBy keeps source order inside each group, so each article's list follows Tarifa
            // then CodigoTarifa. For example, rows (10, Tarifa 1, 2.50) and (10, Tarifa 2, 3.00)
            // give article 10 a two-item list. Precio!.Value holds because the SQL excluded NULL
            // prices.
            var preciosPorArticulo = precios
                .GroupBy(p => p.ArticuloId)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<ArticuloPrecioSourceRow>)g.Select(p => new ArticuloPrecioSourceRow
                    {
                        ArticuloId = p.ArticuloId,
                        Tarifa = p.Tarifa,
                        Precio = p.Precio!.Value
                    }).ToList());

            // An article with no priced tariff gets Array.Empty rather than null, so consumers can
            // enumerate Precios directly. A blank Descripcion becomes "Articulo n", for example
            // "Articulo 42", and a blank DescCorta becomes null.
            return rows.Select(r => new ArticuloSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                ArticuloId = r.ArticuloId,
                Referencia = r.Referencia,
                Plu = r.Plu,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Articulo {r.ArticuloId}"
                    : r.Descripcion.Trim(),
                DescCorta = string.IsNullOrWhiteSpace(r.DescCorta) ? null : r.DescCorta.Trim(),
                Familia = r.Familia,
                FamMayor = r.FamMayor,
                Extras = r.Extras,
                CantExtras = r.CantExtras,
                TipoIva = r.TipoIva,
                Activo = r.Activo,
                Menu = r.Menu,
                EnUsoVenta = r.EnUsoVenta,
                PedirPeso = r.PedirPeso,
                Impresora = r.Impresora,
                Color = r.Color,
                ColorValor = r.ColorValor,
                ColorTextoValor = r.ColorTextoValor,
                Coste = r.Coste,
                PvpInicial = r.PvpInicial,
                Precios = preciosPorArticulo.TryGetValue(r.ArticuloId, out var preciosArticulo)
                    ? preciosArticulo
                    : Array.Empty<ArticuloPrecioSourceRow>()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Articulo para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads the local's printers; the fallback label is "Impresora n".
    /// </summary>
    public async Task<IReadOnlyList<ImpresoraSourceRow>> ReadImpresorasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Codes below 1 are filtered out in SQL, so they never reach the projection.
            const string sql = """
                SELECT CodigoLocal, Codigo, Descripcion
                FROM dbo.Impresora
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<ImpresoraDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new ImpresoraSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Impresora {r.Codigo}"
                    : r.Descripcion.Trim()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Impresora para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads every employee of the local regardless of Activo; the Activo flag is passed on for the
    /// caller to decide.
    /// </summary>
    public async Task<IReadOnlyList<EmpleadoSourceRow>> ReadEmpleadosAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT
                    CodigoLocal,
                    Codigo,
                    Nombre,
                    Direccion,
                    Poblacion,
                    Provincia,
                    Pais,
                    CPostal,
                    NIF AS Nif,
                    Telefono,
                    Movil,
                    Cargo,
                    ClaveAcceso,
                    Permisos,
                    TarjetaID AS TarjetaId,
                    Activo
                FROM dbo.Empleado
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<EmpleadoDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Only Nombre gets a generated fallback ("Empleado n"); address, NIF and phone texts
            // are trimmed or nulled by NullIfWhiteSpace, and the numeric Cargo, ClaveAcceso,
            // Permisos and TarjetaId are copied unchanged.
            return rows.Select(r => new EmpleadoSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Nombre = string.IsNullOrWhiteSpace(r.Nombre) ? $"Empleado {r.Codigo}" : r.Nombre.Trim(),
                Direccion = NullIfWhiteSpace(r.Direccion),
                Poblacion = NullIfWhiteSpace(r.Poblacion),
                Provincia = NullIfWhiteSpace(r.Provincia),
                Pais = NullIfWhiteSpace(r.Pais),
                CPostal = NullIfWhiteSpace(r.CPostal),
                Nif = NullIfWhiteSpace(r.Nif),
                Telefono = NullIfWhiteSpace(r.Telefono),
                Movil = NullIfWhiteSpace(r.Movil),
                Cargo = r.Cargo,
                ClaveAcceso = r.ClaveAcceso,
                Permisos = r.Permisos,
                TarjetaId = r.TarjetaId,
                Activo = r.Activo
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Empleado para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads the employee permission types keyed by CodPermi; the fallback label is "Tipo empleado
    /// n".
    /// </summary>
    public async Task<IReadOnlyList<EmpleadoPermiSourceRow>> ReadEmpleadoPermisAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT CodigoLocal, CodPermi, Descripcion
                FROM dbo.Empleado_Permi
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY CodPermi
                """;

            var rows = await connection.QueryAsync<EmpleadoPermiDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new EmpleadoPermiSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                CodPermi = r.CodPermi,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Tipo empleado {r.CodPermi}"
                    : r.Descripcion.Trim()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Empleado_Permi para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Tariff groups are not a table of their own here but rows of dbo.Valores of type 'Tarifa'.
    /// </summary>
    public async Task<IReadOnlyList<GrupoTarifaSourceRow>> ReadGrupoTarifasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // ValorInt becomes Codigo and Descripcion becomes Nombre through the aliases, which
            // lets Dapper bind them to GrupoTarifaDto; rows with NULL ValorInt are dropped because
            // Codigo cannot be null.
            const string sql = """
                SELECT CodigoLocal, ValorInt AS Codigo, Descripcion AS Nombre
                FROM dbo.Valores
                WHERE CodigoLocal = @CodigoLocal
                  AND Tipo = N'Tarifa'
                  AND ValorInt IS NOT NULL
                ORDER BY ValorInt
                """;

            var rows = await connection.QueryAsync<GrupoTarifaDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new GrupoTarifaSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Nombre = string.IsNullOrWhiteSpace(r.Nombre)
                    ? $"Tarifa {r.Codigo}"
                    : r.Nombre.Trim()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Valores(Tipo=Tarifa) para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Returns one row per barcode, so an article with three barcodes yields three rows, ordered by
    /// ArticuloID and then the code.
    /// </summary>
    public async Task<IReadOnlyList<ArticuloCodigoBarrasSourceRow>> ReadArticuloCodigosBarrasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // NULL and blank barcodes are removed in SQL, so the projection below can trim
            // CodigoBarras without a null check or fallback.
            const string sql = """
                SELECT CodigoLocal, ArticuloID AS ArticuloId, CodigoBarras
                FROM dbo.Articulo_CBarras
                WHERE CodigoLocal = @CodigoLocal
                  AND CodigoBarras IS NOT NULL
                  AND LTRIM(RTRIM(CodigoBarras)) <> ''
                ORDER BY ArticuloID, CodigoBarras
                """;

            var rows = await connection.QueryAsync<ArticuloCodigoBarrasDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new ArticuloCodigoBarrasSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                ArticuloId = r.ArticuloId,
                CodigoBarras = r.CodigoBarras.Trim()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Articulo_CBarras para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads the article group headers from Grup_Ca with their colour resolved through dbo.Color.
    /// </summary>
    public async Task<IReadOnlyList<GrupoArticuloSourceRow>> ReadGruposArticuloAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // The LEFT JOIN keeps groups whose Color code has no match in dbo.Color; for those,
            // ColorValor and ColorTextoValor are null while ColorCodigo keeps the raw code.
            const string sql = """
                SELECT g.CodigoLocal,
                       g.Grupo,
                       g.Descripcion,
                       g.Activo,
                       g.Color AS ColorCodigo,
                       c.Color AS ColorValor,
                       c.ColorTexto AS ColorTextoValor
                FROM dbo.Grup_Ca g
                LEFT JOIN dbo.Color c
                    ON c.CodigoLocal = g.CodigoLocal
                   AND c.Codigo = g.Color
                WHERE g.CodigoLocal = @CodigoLocal
                  AND g.Grupo >= 1
                ORDER BY g.Grupo
                """;

            var rows = await connection.QueryAsync<GrupoArticuloDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // The fallback label is "Grupo n"; Activo is passed through as a nullable int, not
            // turned into a bool.
            return rows.Select(r => new GrupoArticuloSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Grupo = r.Grupo,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Grupo {r.Grupo}"
                    : r.Descripcion.Trim(),
                Activo = r.Activo,
                ColorCodigo = r.ColorCodigo,
                ColorValor = r.ColorValor,
                ColorTextoValor = r.ColorTextoValor
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Grup_Ca para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads the group lines from Grup_Cu, one per article within each group.
    /// </summary>
    public async Task<IReadOnlyList<GrupoArticuloDetalleSourceRow>> ReadGruposArticuloDetalleAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // ROW_NUMBER over (CodigoLocal, Grupo, ArticuloID) ordered by Posi keeps only the
            // lowest position when an article repeats in a group. For example, article 5 at Posi 2
            // and Posi 7 of group 3 yields only the Posi 2 line.
            const string sql = """
                SELECT CodigoLocal, Grupo, Posi, ArticuloID AS ArticuloId, Activo
                FROM (
                    SELECT CodigoLocal, Grupo, Posi, ArticuloID, Activo,
                           ROW_NUMBER() OVER (
                               PARTITION BY CodigoLocal, Grupo, ArticuloID
                               ORDER BY Posi) AS rn
                    FROM dbo.Grup_Cu
                    WHERE CodigoLocal = @CodigoLocal
                      AND Grupo >= 1
                      AND ArticuloID >= 1
                ) x
                WHERE rn = 1
                ORDER BY Grupo, Posi, ArticuloID
                """;

            var rows = await connection.QueryAsync<GrupoArticuloDetalleDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new GrupoArticuloDetalleSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Grupo = r.Grupo,
                Posi = r.Posi,
                ArticuloId = r.ArticuloId,
                Activo = r.Activo
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Grup_Cu para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Reads the modifier group headers from Extra_Ca, with the same colour lookup and null
    /// handling as ReadGruposArticuloAsync; the fallback label is "Extra n".
    /// </summary>
    public async Task<IReadOnlyList<GrupoModificadorSourceRow>> ReadGruposModificadorAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT e.CodigoLocal,
                       e.Extra,
                       e.Descripcion,
                       e.Activo,
                       e.Color AS ColorCodigo,
                       c.Color AS ColorValor,
                       c.ColorTexto AS ColorTextoValor
                FROM dbo.Extra_Ca e
                LEFT JOIN dbo.Color c
                    ON c.CodigoLocal = e.CodigoLocal
                   AND c.Codigo = e.Color
                WHERE e.CodigoLocal = @CodigoLocal
                  AND e.Extra >= 1
                ORDER BY e.Extra
                """;

            var rows = await connection.QueryAsync<GrupoModificadorDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new GrupoModificadorSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Extra = r.Extra,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Extra {r.Extra}"
                    : r.Descripcion.Trim(),
                Activo = r.Activo,
                ColorCodigo = r.ColorCodigo,
                ColorValor = r.ColorValor,
                ColorTextoValor = r.ColorTextoValor
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Extra_Ca para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Lee el detalle de un grupo de modificadores (<c>dbo.Extra_Cu</c>) con el precio de la tarifa
    /// base (<c>Tarifa_Cu</c> CodigoTarifa 1, Tarifa 1).
    /// </summary>
    public async Task<IReadOnlyList<GrupoModificadorDetalleSourceRow>> ReadGruposModificadorDetalleAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Lines without a description are dropped in SQL, so the projection trims Descripcion
        // without a fallback label.
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // The LEFT JOIN on CodigoTarifa 1 and Tarifa 1 leaves PrecioTarifaBase null when the
            // line has no ArticuloID or that article has no such price row; the line itself is
            // still returned.
            const string sql = """
                SELECT c.CodigoLocal,
                       c.Extra,
                       c.Posi,
                       c.ArticuloID AS ArticuloId,
                       c.Descripcion,
                       c.Activo,
                       t.Precio AS PrecioTarifaBase
                FROM dbo.Extra_Cu c
                LEFT JOIN dbo.Tarifa_Cu t
                    ON t.CodigoLocal = c.CodigoLocal
                   AND t.ArticuloID = c.ArticuloID
                   AND t.CodigoTarifa = 1
                   AND t.Tarifa = 1
                WHERE c.CodigoLocal = @CodigoLocal
                  AND c.Extra >= 1
                  AND c.Descripcion IS NOT NULL
                  AND LTRIM(RTRIM(c.Descripcion)) <> ''
                ORDER BY c.Extra, c.Posi
                """;

            var rows = await connection.QueryAsync<GrupoModificadorDetalleDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new GrupoModificadorDetalleSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Extra = r.Extra,
                Posi = r.Posi,
                ArticuloId = r.ArticuloId,
                Descripcion = r.Descripcion.Trim(),
                Activo = r.Activo,
                PrecioTarifaBase = r.PrecioTarifaBase
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Extra_Cu para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    // ---------------------------------------------------------------
    // Planos de sala (configuración del cliente)
    // ---------------------------------------------------------------

    // Se lee directamente la tabla base dbo.CfPlano_Ca (Sala, Descripcion, Foto, CentroVenta, Tarifa)
    // de la base Config.
    public async Task<IReadOnlyList<PlanoSalaSourceRow>> ReadPlanosSalaAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the Config connection; the query has no CodigoLocal filter, so every room plan
            // in that database is returned.
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Only rooms numbered 1 or higher are read, in Sala order.
            const string sql = """
                SELECT Sala, Descripcion, Foto, CentroVenta, Tarifa
                FROM dbo.CfPlano_Ca
                WHERE Sala >= 1
                ORDER BY Sala
                """;

            var rows = await connection.QueryAsync<PlanoSalaDto>(new CommandDefinition(
                sql,
                cancellationToken: cancellationToken));

            // A blank room description becomes "Sala n", a blank Foto becomes null, and
            // CentroVenta and Tarifa pass through as nullable ints.
            return rows.Select(r => new PlanoSalaSourceRow
            {
                Sala = r.Sala,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Sala {r.Sala}"
                    : r.Descripcion.Trim(),
                Foto = NullIfWhiteSpace(r.Foto),
                CentroVenta = r.CentroVenta,
                Tarifa = r.Tarifa
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfPlano_Ca (Config)");
            throw;
        }
    }

    // Cabeceras de impresión de pedidos de la lógica 1 (punto de venta), una por CodigoImpresion.
    private const string SqlReadImprePedidosPuntoVenta = """
        SELECT CodigoImpresion,
               MAX(Descripcion) AS Descripcion
        FROM dbo.CfImprePedidos
        WHERE Logica = 1
        GROUP BY CodigoImpresion
        ORDER BY CodigoImpresion
        """;

    /// <summary>
    /// Cabeceras de impresión de pedidos con lógica 1 (punto de venta) de la base Config del cliente.
    /// </summary>
    public async Task<IReadOnlyList<ImprePedidoPvSourceRow>> ReadImprePedidosPuntoVentaAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Runs SqlReadImprePedidosPuntoVenta, which groups the Logica 1 rows by
            // CodigoImpresion and keeps MAX(Descripcion), so each code yields one row even when it
            // has several lines.
            var rows = await connection.QueryAsync<ImprePedidoPvDto>(new CommandDefinition(
                SqlReadImprePedidosPuntoVenta,
                cancellationToken: cancellationToken));

            // MAX ignores NULLs, so the "PV n" fallback applies only when every Logica 1
            // description of that code is NULL, or when the chosen value is blank.
            return rows
                .Select(r => new ImprePedidoPvSourceRow
                {
                    CodigoImpresion = r.CodigoImpresion,
                    Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                        ? $"PV {r.CodigoImpresion}"
                        : r.Descripcion.Trim()
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfImprePedidos (Logica=1) para PuntoVenta");
            throw;
        }
    }

    /// <summary>
    /// Líneas de CfImprePedidos con impresora física y número de copias, por CodigoImpresion y lógica.
    /// </summary>
    public async Task<IReadOnlyList<ImprePedidoTipoPlatoImpresoraSourceRow>> ReadImprePedidosTipoPlatoImpresoraAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Keeps only lines that have a physical printer and a copy count; ISNULL(..., 0) <> 0
            // drops both NULL and zero, so Fisica in the DTO can be a plain int.
            const string sql = """
                SELECT CodigoImpresion,
                       Logica,
                       Fisica,
                       CantCopias,
                       FisicaCopia,
                       CantCopiasCopia
                FROM dbo.CfImprePedidos
                WHERE ISNULL(Fisica, 0) <> 0
                  AND ISNULL(CantCopias, 0) <> 0
                ORDER BY CodigoImpresion, Logica
                """;

            var rows = await connection.QueryAsync<ImprePedidoTipoPlatoImpresoraDto>(new CommandDefinition(
                sql,
                cancellationToken: cancellationToken));

            // The copy printer and its copy count are copied as read and can be null.
            return rows.Select(r => new ImprePedidoTipoPlatoImpresoraSourceRow
            {
                CodigoImpresion = r.CodigoImpresion,
                Logica = r.Logica,
                Fisica = r.Fisica,
                CantCopias = r.CantCopias,
                FisicaCopia = r.FisicaCopia,
                CantCopiasCopia = r.CantCopiasCopia
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfImprePedidos para TipoPlato/Impresora");
            throw;
        }
    }

    // {0} es el nombre de la base Config ya entre corchetes; CfPlano_Cu y CfImpreFacturas se leen
    // cross-database desde la conexión de Datos.
    private const string SqlReadMesasPlano = """
        SELECT
            @CodigoLocal AS CodigoLocal,
            x.Sala,
            x.Mesa,
            pv.CodigoImpresion AS IdPv,
            m.Personas,
            m.Bloqueada,
            m.TipoMesa,
            x.Fila,
            x.Columna,
            x.Alto,
            x.Ancho,
            x.TextoIni
        FROM (
            SELECT
                cu.Sala,
                cu.Mesa,
                cu.Fila,
                cu.Columna,
                cu.Alto,
                cu.Ancho,
                cu.TextoIni,
                ROW_NUMBER() OVER (
                    PARTITION BY cu.Mesa
                    ORDER BY cu.Sala, cu.Posicion) AS rn
            FROM {0}.dbo.CfPlano_Cu cu
            WHERE cu.Sala >= 1
              AND cu.Mesa IS NOT NULL
              AND cu.Mesa >= 1
        ) x
        LEFT JOIN dbo.Mesas m
            ON m.CodigoLocal = @CodigoLocal
           AND m.Sala = x.Sala
           AND m.Mesa = x.Mesa
        OUTER APPLY (
            SELECT TOP (1) f.CodigoImpresion
            FROM {0}.dbo.CfImpreFacturas f
            WHERE f.Terminal = 1
              AND f.DesdeMesa <= x.Mesa
              AND f.HastaMesa >= x.Mesa
            ORDER BY f.DesdeMesa DESC, f.HastaMesa ASC
        ) pv
        WHERE x.rn = 1
        ORDER BY x.Sala, x.Mesa
        """;

    /// <summary>
    /// Posiciones de mesa por plano + datos de negocio. El layout (fila/columna/tamaño) sale de la
    /// base Config (CfPlano_Cu), deduplicando Mesa con la primera posición (Sala asc, Posicion asc).
    /// Personas/Bloqueada/TipoMesa vienen de dbo.Mesas; IdPv es el CodigoImpresion del rango de
    /// CfImpreFacturas (Terminal 1) más específico que contiene la mesa.
    /// </summary>
    public async Task<IReadOnlyList<MesaPlanoSourceRow>> ReadMesasPlanoAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Opens Datos rather than Config because the query joins dbo.Mesas from Datos with
            // CfPlano_Cu and CfImpreFacturas reached by the Config database name.
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // A database name cannot be a SQL parameter, so it is validated and bracketed before
            // being inserted as text; an invalid name throws before any query runs, and the catch
            // below logs it.
            var configDb = QuoteIdentifier(profile.ConfigDatabase);
            // Both {0} placeholders in SqlReadMesasPlano receive the same bracketed name, for
            // example "[Config_01]", giving [Config_01].dbo.CfPlano_Cu.
            var sql = string.Format(SqlReadMesasPlano, configDb);

            // Each table appears once, because the ROW_NUMBER in the query partitions by Mesa
            // alone: a table 12 drawn in Sala 1 and in Sala 2 keeps only the Sala 1 position. IdPv
            // comes from the Terminal 1 range with the highest DesdeMesa, then the lowest
            // HastaMesa. For table 15 with ranges 1–50 and 10–20, range 10–20 wins; with no
            // covering range, IdPv is null.
            var rows = await connection.QueryAsync<MesaPlanoDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Personas, Bloqueada and TipoMesa come from the LEFT JOIN to dbo.Mesas and are null
            // when that table has no row for the Sala and Mesa.
            return rows.Select(r =>
            {
                // TextoIni is normalised once so that the stored value and the name built from it
                // agree.
                var textoIni = NullIfWhiteSpace(r.TextoIni);
                return new MesaPlanoSourceRow
                {
                    CodigoLocal = r.CodigoLocal,
                    Sala = r.Sala,
                    Mesa = r.Mesa,
                    IdPv = r.IdPv,
                    Descripcion = BuildMesaNombre(r.Mesa, textoIni),
                    TextoIni = textoIni,
                    Personas = r.Personas,
                    Bloqueada = r.Bloqueada,
                    TipoMesa = r.TipoMesa,
                    Fila = r.Fila,
                    Columna = r.Columna,
                    Alto = r.Alto,
                    Ancho = r.Ancho
                };
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfPlano_Cu/Mesas para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    // {0} es el nombre de la base Config ya entre corchetes. Para cada rango de CfImpreFacturas
    // (Terminal 1) se toma la primera mesa de dbo.Mesas dentro del rango y su PedirPersonas.
    private const string SqlReadImpreFacturasPedirPersonas = """
        SELECT f.CodigoImpresion,
               f.DesdeMesa,
               f.HastaMesa,
               m.Mesa,
               m.PedirPersonas
        FROM {0}.dbo.CfImpreFacturas f
        OUTER APPLY (
            SELECT TOP (1)
                   Mesa,
                   CAST(PedirPersonas AS int) AS PedirPersonas
            FROM dbo.Mesas
            WHERE CodigoLocal = @CodigoLocal
              AND Mesa >= f.DesdeMesa
              AND Mesa <= f.HastaMesa
            ORDER BY Mesa, Sala
        ) m
        WHERE f.Terminal = 1
          AND f.CodigoImpresion >= 1
        ORDER BY f.CodigoImpresion, f.DesdeMesa, f.HastaMesa
        """;

    /// <summary>
    /// Rangos de mesas de CfImpreFacturas (Terminal 1) con el PedirPersonas de la primera mesa
    /// de dbo.Mesas incluida en cada rango.
    /// </summary>
    public async Task<IReadOnlyList<ImpreFacturaRangoSourceRow>> ReadImpreFacturasPedirPersonasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Opens Datos for the same cross-database reason as ReadMesasPlanoAsync;
            // CfImpreFacturas is read by its Config name while Mesas is filtered by CodigoLocal.
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // The same validation as in ReadMesasPlanoAsync applies; a name with a space or a
            // bracket throws InvalidOperationException.
            var configDb = QuoteIdentifier(profile.ConfigDatabase);
            var sql = string.Format(SqlReadImpreFacturasPedirPersonas, configDb);

            // Each Terminal 1 range with CodigoImpresion of 1 or more yields one row. OUTER APPLY
            // picks the lowest Mesa in the range, then the lowest Sala. For range 10–20 with
            // tables 12 and 14, table 12 and its PedirPersonas are returned; a range with no
            // tables gives null Mesa and PedirPersonas.
            var rows = await connection.QueryAsync<ImpreFacturaRangoDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Copies the fields as read; PedirPersonas arrives as an int because the query casts
            // it.
            return rows.Select(r => new ImpreFacturaRangoSourceRow
            {
                CodigoImpresion = r.CodigoImpresion,
                DesdeMesa = r.DesdeMesa,
                HastaMesa = r.HastaMesa,
                Mesa = r.Mesa,
                PedirPersonas = r.PedirPersonas
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfImpreFacturas/Mesas.PedirPersonas para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    // ---------------------------------------------------------------
    // Impresoras físicas (configuración del cliente, tabla de Config)
    // ---------------------------------------------------------------

    /// <summary>
    /// Todas las impresoras físicas configuradas (sin filtro por CodigoLocal — la tabla de Config
    /// es propia del cliente). TipoConexion es un entero crudo del origen.
    /// </summary>
    public async Task<IReadOnlyList<ImpreFisicaSourceRow>> ReadImpreFisicasAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Reads every physical printer in Config with no filter; TipoConexion and the
            // connection fields are returned as raw values without interpretation.
            const string sql = """
                SELECT Fisica,
                       Descripcion,
                       TipoConexion,
                       NombreConexion,
                       PuertoConexion,
                       FisicaAuxiliar
                FROM dbo.CfImpreFisicas
                ORDER BY Fisica
                """;

            var rows = await connection.QueryAsync<ImpreFisicaDto>(new CommandDefinition(
                sql,
                cancellationToken: cancellationToken));

            // The fallback label for a blank description is "Impresora n", the same wording as in
            // ReadImpresorasAsync but keyed by Fisica.
            return rows.Select(r => new ImpreFisicaSourceRow
            {
                Fisica = r.Fisica,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion)
                    ? $"Impresora {r.Fisica}"
                    : r.Descripcion.Trim(),
                TipoConexion = r.TipoConexion,
                NombreConexion = r.NombreConexion,
                PuertoConexion = r.PuertoConexion,
                FisicaAuxiliar = r.FisicaAuxiliar
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfImpreFisicas");
            throw;
        }
    }

    /// <summary>
    /// Nombre del cliente configurado (CfConfig.NombreCliente). Se escoge la fila no vacía con menor
    /// Terminal del CodigoLocal. Devuelve null si no hay ninguna fila útil.
    /// </summary>
    public async Task<string?> ReadNombreClienteAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // TOP (1) with ORDER BY Terminal picks the non-blank name of the lowest terminal;
            // blank names are skipped in SQL, so a blank name on terminal 1 does not hide a filled
            // one on terminal 2.
            const string sql = """
                SELECT TOP (1) NombreCliente
                FROM dbo.CfConfig
                WHERE CodigoLocal = @CodigoLocal
                  AND NombreCliente IS NOT NULL
                  AND LTRIM(RTRIM(NombreCliente)) <> ''
                ORDER BY Terminal
                """;

            // ExecuteScalarAsync yields null when no row matches, which the next line turns into
            // the method's null result.
            var nombre = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Trims the chosen name; the whitespace check also covers the null case.
            return string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfConfig.NombreCliente para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Filas de <c>dbo.ClienteTicket</c> del CodigoLocal con Codigo &gt;= 1 y Nombre no vacío.
    /// Nombre se recorta; el resto de textos se recortan y, si quedan vacíos, pasan a null.
    /// </summary>
    public async Task<IReadOnlyList<ClienteTicketSourceRow>> ReadClientesTicketAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Rows with Codigo below 1 or a blank Nombre are excluded in SQL; the CIF and EMail
            // aliases match the DTO property names.
            const string sql = """
                SELECT CodigoLocal,
                       Codigo,
                       Tarjeta,
                       Nombre,
                       Direccion,
                       Poblacion,
                       Provincia,
                       CPostal,
                       Telefono,
                       Telefono2,
                       CIF AS Cif,
                       EMail AS Email,
                       Activo,
                       Memo,
                       Pais
                FROM dbo.ClienteTicket
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                  AND Nombre IS NOT NULL
                  AND LTRIM(RTRIM(Nombre)) <> ''
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<ClienteTicketDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Nombre is trimmed directly because the SQL guaranteed it is non-blank; every other
            // text goes through NullIfWhiteSpace, so "  " becomes null.
            return rows.Select(r => new ClienteTicketSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Tarjeta = r.Tarjeta,
                Nombre = r.Nombre.Trim(),
                Direccion = NullIfWhiteSpace(r.Direccion),
                Poblacion = NullIfWhiteSpace(r.Poblacion),
                Provincia = NullIfWhiteSpace(r.Provincia),
                CPostal = NullIfWhiteSpace(r.CPostal),
                Telefono = NullIfWhiteSpace(r.Telefono),
                Telefono2 = NullIfWhiteSpace(r.Telefono2),
                Cif = NullIfWhiteSpace(r.Cif),
                Email = NullIfWhiteSpace(r.Email),
                Activo = r.Activo,
                Memo = NullIfWhiteSpace(r.Memo),
                Pais = NullIfWhiteSpace(r.Pais)
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo ClienteTicket para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Filas de dbo.ClienteEnCuenta del CodigoLocal con Codigo &gt;= 1 y Nombre no vacío. Mismos
    /// campos que ClienteTicket, sin Memo/Pais. Nombre se recorta; el resto de textos vacíos pasan a null.
    /// </summary>
    public async Task<IReadOnlyList<ClienteEnCuentaSourceRow>> ReadClientesEnCuentaAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Same filters and projection rules as ReadClientesTicketAsync on ClienteEnCuenta,
            // without Memo and Pais.
            const string sql = """
                SELECT CodigoLocal,
                       Codigo,
                       Tarjeta,
                       Nombre,
                       Direccion,
                       Poblacion,
                       Provincia,
                       CPostal,
                       Telefono,
                       Telefono2,
                       CIF AS Cif,
                       eMail AS Email,
                       Activo
                FROM dbo.ClienteEnCuenta
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                  AND Nombre IS NOT NULL
                  AND LTRIM(RTRIM(Nombre)) <> ''
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<ClienteEnCuentaDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            return rows.Select(r => new ClienteEnCuentaSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Tarjeta = r.Tarjeta,
                Nombre = r.Nombre.Trim(),
                Direccion = NullIfWhiteSpace(r.Direccion),
                Poblacion = NullIfWhiteSpace(r.Poblacion),
                Provincia = NullIfWhiteSpace(r.Provincia),
                CPostal = NullIfWhiteSpace(r.CPostal),
                Telefono = NullIfWhiteSpace(r.Telefono),
                Telefono2 = NullIfWhiteSpace(r.Telefono2),
                Cif = NullIfWhiteSpace(r.Cif),
                Email = NullIfWhiteSpace(r.Email),
                Activo = r.Activo
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo ClienteEnCuenta para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Filas de dbo.Delivery_Cliente con algún nombre o apellido. Las columnas partidas
    /// (Nombre/Apellido1/Apellido2, Direccion/Numero/Escalera/Piso/Puerta/Bloque/Urbanizacion)
    /// se componen en Nombre y Direccion. Se descartan las filas que quedan sin Nombre.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryClienteSourceRow>> ReadDeliveryClientesAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Keeps a customer if any one of Nombre, Apellido1 or Apellido2 is non-blank; the
            // split address columns are read separately and joined in C#.
            const string sql = """
                SELECT CodigoLocal,
                       Codigo,
                       Telefono,
                       Nombre,
                       Apellido1,
                       Apellido2,
                       Direccion,
                       Numero,
                       Escalera,
                       Piso,
                       Puerta,
                       Bloque,
                       Urbanizacion,
                       CPostal,
                       Poblacion,
                       Provincia,
                       EMail AS Email,
                       Observaciones
                FROM dbo.Delivery_Cliente
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                  AND (
                        (Nombre IS NOT NULL AND LTRIM(RTRIM(Nombre)) <> '')
                     OR (Apellido1 IS NOT NULL AND LTRIM(RTRIM(Apellido1)) <> '')
                     OR (Apellido2 IS NOT NULL AND LTRIM(RTRIM(Apellido2)) <> '')
                  )
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<DeliveryClienteDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Builds each row and then drops those whose composed Nombre is blank;
            // BuildDeliveryNombre returns an empty string, not null, when all three parts are
            // blank.
            return rows
                .Select(r =>
                {
                    // For example, Nombre " Ana ", Apellido1 null and Apellido2 "Ruiz" compose to
                    // "Ana Ruiz".
                    var nombreCompleto = BuildDeliveryNombre(r.Nombre, r.Apellido1, r.Apellido2);
                    return new DeliveryClienteSourceRow
                    {
                        CodigoLocal = r.CodigoLocal,
                        Codigo = r.Codigo,
                        Nombre = nombreCompleto,
                        Telefono = NullIfWhiteSpace(r.Telefono),
                        Direccion = BuildDeliveryDireccion(r.Direccion, r.Numero, r.Escalera, r.Piso, r.Puerta, r.Bloque, r.Urbanizacion),
                        Poblacion = NullIfWhiteSpace(r.Poblacion),
                        Provincia = NullIfWhiteSpace(r.Provincia),
                        CPostal = NullIfWhiteSpace(r.CPostal),
                        Email = NullIfWhiteSpace(r.Email),
                        Observaciones = NullIfWhiteSpace(r.Observaciones)
                    };
                })
                .Where(r => !string.IsNullOrWhiteSpace(r.Nombre))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Delivery_Cliente para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Filas de Articulo_Combo (ArticuloID, Posi, Descripcion, ComboID) con los precios de
    /// Tarifa_Cu de cada ComboID referenciado.
    /// </summary>
    public async Task<IReadOnlyList<ArticuloComboSourceRow>> ReadArticuloCombosAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Only lines with a non-blank Descripcion and ArticuloID of 1 or more are read,
            // ordered by parent article and Posi.
            const string sql = """
                SELECT CodigoLocal,
                       ArticuloID AS ArticuloId,
                       Posi,
                       Descripcion,
                       ComboID AS ComboId
                FROM dbo.Articulo_Combo
                WHERE CodigoLocal = @CodigoLocal
                  AND ArticuloID >= 1
                  AND Descripcion IS NOT NULL
                  AND LTRIM(RTRIM(Descripcion)) <> ''
                ORDER BY ArticuloID, Posi
                """;

            var rows = await connection.QueryAsync<ArticuloComboDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Materialised because the rows are enumerated twice: once to gather the distinct
            // positive ComboId values, and again for the projection.
            var comboRows = rows.ToList();

            // Precios (todas las tarifas con precio) de cada ComboId referenciado.
            var comboIds = comboRows
                .Where(c => c.ComboId is > 0)
                .Select(c => c.ComboId!.Value)
                .Distinct()
                .ToArray();

            IReadOnlyDictionary<long, IReadOnlyList<ArticuloPrecioSourceRow>> preciosPorCombo;
            // With no positive ComboId the price query is skipped and an empty map is used, so
            // every line gets an empty price list.
            if (comboIds.Length == 0)
            {
                preciosPorCombo = new Dictionary<long, IReadOnlyList<ArticuloPrecioSourceRow>>();
            }
            else
            {
                const string preciosSql = """
                    SELECT ArticuloID AS ArticuloId, Tarifa, Precio
                    FROM dbo.Tarifa_Cu
                    WHERE CodigoLocal = @CodigoLocal
                      AND ArticuloID IN @ComboIds
                      AND Precio IS NOT NULL
                    ORDER BY ArticuloID, Tarifa, CodigoTarifa
                    """;

                // Dapper expands the ComboIds array into a list of parameters for IN @ComboIds,
                // one per distinct id.
                var precios = await connection.QueryAsync<TarifaCuDto>(new CommandDefinition(
                    preciosSql,
                    new { profile.CodigoLocal, ComboIds = comboIds },
                    cancellationToken: cancellationToken));

                // Grouped the same way as in ReadArticulosAsync: one price list per combo article,
                // in Tarifa and then CodigoTarifa order.
                preciosPorCombo = precios
                    .GroupBy(p => p.ArticuloId)
                    .ToDictionary(
                        g => g.Key,
                        g => (IReadOnlyList<ArticuloPrecioSourceRow>)g.Select(p => new ArticuloPrecioSourceRow
                        {
                            ArticuloId = p.ArticuloId,
                            Tarifa = p.Tarifa,
                            Precio = p.Precio!.Value
                        }).ToList());
            }

            // Lines whose ComboId is null or not above zero get Array.Empty; ComboId itself is
            // still copied as read.
            return comboRows.Select(c => new ArticuloComboSourceRow
            {
                CodigoLocal = c.CodigoLocal,
                ArticuloId = c.ArticuloId,
                Posi = c.Posi,
                Descripcion = c.Descripcion.Trim(),
                ComboId = c.ComboId,
                PreciosCombo = c.ComboId is > 0 && preciosPorCombo.TryGetValue(c.ComboId.Value, out var precios)
                    ? precios
                    : Array.Empty<ArticuloPrecioSourceRow>()
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Articulo_Combo para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Para cada ArticuloID de Articulo_Combo, su primer hijo (menor Posi) cuyo ComboID es un
    /// artículo con Extras distinto de 0.
    /// </summary>
    public async Task<IReadOnlyList<ArticuloComboGrupoCombinadoSourceRow>> ReadArticuloComboGruposCombinadoAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // The INNER JOIN keeps only children that exist in dbo.Articulo with a non-zero
            // Extras. ROW_NUMBER per ArticuloID by Posi then keeps the first such child, so a
            // parent whose children at Posi 1 and 3 both qualify yields only Posi 1, and a parent
            // with none yields no row.
            const string sql = """
                SELECT CodigoLocal, ArticuloId, Posi, ComboId, Extras
                FROM (
                    SELECT c.CodigoLocal,
                           c.ArticuloID AS ArticuloId,
                           c.Posi,
                           c.ComboID AS ComboId,
                           a.Extras,
                           ROW_NUMBER() OVER (
                               PARTITION BY c.ArticuloID
                               ORDER BY c.Posi) AS rn
                    FROM dbo.Articulo_Combo c
                    INNER JOIN dbo.Articulo a
                        ON a.CodigoLocal = c.CodigoLocal
                       AND a.ArticuloID = c.ComboID
                    WHERE c.CodigoLocal = @CodigoLocal
                      AND c.ArticuloID >= 1
                      AND c.ComboID IS NOT NULL
                      AND ISNULL(a.Extras, 0) <> 0
                ) x
                WHERE x.rn = 1
                ORDER BY ArticuloId
                """;

            var rows = await connection.QueryAsync<ArticuloComboGrupoCombinadoDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Copies the winning child's Posi, ComboId and Extras; all are non-null because of the
            // SQL filters.
            return rows.Select(r => new ArticuloComboGrupoCombinadoSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                ArticuloId = r.ArticuloId,
                Posi = r.Posi,
                ComboId = r.ComboId,
                Extras = r.Extras
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo Articulo_Combo→Extras para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Artículos con Menu=2 y familia asignada que tienen al menos una línea activa en Grup_Cu,
    /// con la descripción de su familia y el precio de la tarifa base (CodigoTarifa 1, Tarifa 1).
    /// </summary>
    public async Task<IReadOnlyList<ArticuloMenuSourceRow>> ReadArticulosMenuAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // The INNER JOIN drops articles whose Familia has no Articulo_Familia row. The EXISTS
            // keeps only Menu 2 articles with at least one Grup_Cu line in a group of 1 or more
            // that is active (NULL counts as active). PrecioTarifaBase is null when there is no
            // CodigoTarifa 1, Tarifa 1 price.
            const string sql = """
                SELECT a.CodigoLocal,
                       a.ArticuloID AS ArticuloId,
                       a.Familia,
                       f.Descripcion AS FamiliaDescripcion,
                       a.Impresora,
                       t.Precio AS PrecioTarifaBase
                FROM dbo.Articulo a
                INNER JOIN dbo.Articulo_Familia f
                    ON f.CodigoLocal = a.CodigoLocal
                   AND f.Codigo = a.Familia
                LEFT JOIN dbo.Tarifa_Cu t
                    ON t.CodigoLocal = a.CodigoLocal
                   AND t.ArticuloID = a.ArticuloID
                   AND t.CodigoTarifa = 1
                   AND t.Tarifa = 1
                WHERE a.CodigoLocal = @CodigoLocal
                  AND a.Menu = 2
                  AND a.Familia >= 1
                  AND EXISTS (
                      SELECT 1
                      FROM dbo.Grup_Cu g
                      WHERE g.CodigoLocal = a.CodigoLocal
                        AND g.ArticuloID = a.ArticuloID
                        AND g.Grupo >= 1
                        AND ISNULL(g.Activo, 1) <> 0)
                ORDER BY a.Familia, a.ArticuloID
                """;

            var rows = await connection.QueryAsync<ArticuloMenuDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // A blank family description becomes "Familia n" from the article's Familia code.
            return rows.Select(r => new ArticuloMenuSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                ArticuloId = r.ArticuloId,
                Familia = r.Familia,
                FamiliaDescripcion = string.IsNullOrWhiteSpace(r.FamiliaDescripcion)
                    ? $"Familia {r.Familia}"
                    : r.FamiliaDescripcion.Trim(),
                Impresora = r.Impresora,
                PrecioTarifaBase = r.PrecioTarifaBase
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo artículos Menu=2 activos en Grup_Cu para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// MAX(Extra) de Extra_Ca para este CodigoLocal (0 si no hay filas).
    /// </summary>
    public async Task<int> ReadMaxExtraCodigoAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // ISNULL turns the NULL from MAX over no rows into 0; every Extra code of the local
            // counts here, with no lower bound.
            const string sql = """
                SELECT ISNULL(MAX(Extra), 0)
                FROM dbo.Extra_Ca
                WHERE CodigoLocal = @CodigoLocal
                """;

            // The int conversion never receives NULL because of ISNULL in the query.
            return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo MAX(Extra) Extra_Ca para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Filas de dbo.MvtDesc del CodigoLocal con Codigo &gt;= 1 y Descripcion no vacía
    /// (Codigo/Descripcion/Entrada/Activo).
    /// </summary>
    public async Task<IReadOnlyList<MvtDescSourceRow>> ReadMvtDescAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Excludes codes below 1 and blank descriptions in SQL, which lets the projection trim
            // Descripcion without a fallback.
            const string sql = """
                SELECT CodigoLocal,
                       Codigo,
                       Descripcion,
                       Entrada,
                       Activo
                FROM dbo.MvtDesc
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                  AND Descripcion IS NOT NULL
                  AND LTRIM(RTRIM(Descripcion)) <> ''
                ORDER BY Codigo
                """;

            var rows = await connection.QueryAsync<MvtDescDto>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));

            // Entrada and Activo are copied as nullable bools.
            return rows.Select(r => new MvtDescSourceRow
            {
                CodigoLocal = r.CodigoLocal,
                Codigo = r.Codigo,
                Descripcion = r.Descripcion.Trim(),
                Entrada = r.Entrada,
                Activo = r.Activo
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo MvtDesc para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Cabecera y pie de factura con Codigo 1 (CfCabPieFactura, base Config). Devuelve null si no existe.
    /// </summary>
    public async Task<CabPieFacturaSourceRow?> ReadCabPieFacturaCodigo1Async(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // Reads from Config with no CodigoLocal filter; TOP 1 caps the result at one row, so
            // QuerySingleOrDefaultAsync gets zero or one.
            const string sql = """
                SELECT TOP 1
                       Codigo,
                       Titulo,
                       Cabecera1, Cabecera2, Cabecera3, Cabecera4, Cabecera5, Cabecera6,
                       Pie1, Pie2, Pie3, Pie4, Pie5, Pie6
                FROM dbo.CfCabPieFactura
                WHERE Codigo = 1
                """;

            // QuerySingleOrDefaultAsync returns null when no Codigo 1 row exists.
            var row = await connection.QuerySingleOrDefaultAsync<CabPieFacturaDto>(new CommandDefinition(
                sql,
                cancellationToken: cancellationToken));

            // A missing row is reported as null rather than as an empty object, so callers can
            // tell "not configured" apart from blank texts.
            if (row is null)
            {
                return null;
            }

            // Title, header and footer lines are copied untrimmed, nulls included, unlike most
            // texts in this class.
            return new CabPieFacturaSourceRow
            {
                Codigo = row.Codigo,
                Titulo = row.Titulo,
                Cabecera1 = row.Cabecera1,
                Cabecera2 = row.Cabecera2,
                Cabecera3 = row.Cabecera3,
                Cabecera4 = row.Cabecera4,
                Cabecera5 = row.Cabecera5,
                Cabecera6 = row.Cabecera6,
                Pie1 = row.Pie1,
                Pie2 = row.Pie2,
                Pie3 = row.Pie3,
                Pie4 = row.Pie4,
                Pie5 = row.Pie5,
                Pie6 = row.Pie6
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo CfCabPieFactura Codigo=1");
            throw;
        }
    }

    /// <summary>
    /// MAX(Codigo) de ClienteTicket (Codigo &gt;= 1) para este CodigoLocal; null si no hay filas.
    /// </summary>
    public async Task<int?> ReadMaxClienteTicketCodigoAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            // MAX over no rows yields NULL, which stays null through the int? conversion below;
            // codes below 1 are ignored.
            const string sql = """
                SELECT MAX(Codigo)
                FROM dbo.ClienteTicket
                WHERE CodigoLocal = @CodigoLocal
                  AND Codigo >= 1
                """;

            return await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                sql,
                new { profile.CodigoLocal },
                cancellationToken: cancellationToken));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo MAX(Codigo) ClienteTicket para CodigoLocal {CodigoLocal}", profile.CodigoLocal);
            throw;
        }
    }

    /// <summary>
    /// Joins the non-blank parts with single spaces after trimming each one; it returns "" when all
    /// are blank, and ReadDeliveryClientesAsync filters those rows out.
    /// </summary>
    private static string BuildDeliveryNombre(string? nombre, string? apellido1, string? apellido2)
    {
        // Cast<string> only changes the element type after the null filter, so string.Join
        // receives non-nullable strings.
        var partes = new[] { nombre, apellido1, apellido2 }
            .Select(NullIfWhiteSpace)
            .Where(p => p is not null)
            .Cast<string>();
        return string.Join(' ', partes);
    }

    /// <summary>
    /// Builds one address line from the split delivery columns, or null when every part is blank.
    /// For example, ("Mayor", "3", null, "2", "B", null, null) gives "Mayor, 3 Piso 2 Pt B".
    /// </summary>
    private static string? BuildDeliveryDireccion(
        string? direccion,
        string? numero,
        string? escalera,
        string? piso,
        string? puerta,
        string? bloque,
        string? urbanizacion)
    {
        var partes = new List<string>();

        var calle = NullIfWhiteSpace(direccion);
        var num = NullIfWhiteSpace(numero);
        // Street and number are joined by ", " only when both exist; if one is missing, the other
        // stands alone, so number "3" with no street gives "3".
        if (calle is not null && num is not null)
        {
            partes.Add(calle + ", " + num);
        }
        else if (calle is not null)
        {
            partes.Add(calle);
        }
        else if (num is not null)
        {
            partes.Add(num);
        }

        // The labelled parts are appended in a fixed order: staircase, floor, door, block; blank
        // ones add nothing.
        AppendLabeled(partes, "Esc", escalera);
        AppendLabeled(partes, "Piso", piso);
        AppendLabeled(partes, "Pt", puerta);
        AppendLabeled(partes, "Blq", bloque);

        var urb = NullIfWhiteSpace(urbanizacion);
        if (urb is not null)
        {
            partes.Add(urb);
        }

        // Urbanizacion, when present, goes last without a label; an empty parts list yields null
        // instead of "".
        return partes.Count != 0 ? string.Join(' ', partes) : null;
    }

    /// <summary>
    /// Appends "label value", for example "Piso 2", to parts only when the trimmed value is
    /// non-blank.
    /// </summary>
    private static void AppendLabeled(List<string> parts, string label, string? value)
    {
        var texto = NullIfWhiteSpace(value);
        if (texto is not null)
        {
            parts.Add(label + " " + texto);
        }
    }

    /// <summary>
    /// Accepts only names made of letters, digits, '-' and '_'; any other character, or a blank
    /// name, throws InvalidOperationException. Valid names come back in brackets, for example
    /// "Config_01" becomes "[Config_01]". char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name)
            || name.Any(c => !(char.IsLetterOrDigit(c) || c == '-' || c == '_')))
        {
            throw new InvalidOperationException($"Nombre de base de datos Config no válido: '{name}'.");
        }

        return "[" + name + "]";
    }

    /// <summary>
    /// Internal and static so that other code in the assembly can get the same table name that
    /// ReadMesasPlanoAsync stores; the result is whatever MesaPlanoSourceRow.FormatNombre returns
    /// for the table number and the normalised TextoIni.
    /// </summary>
    internal static string BuildMesaNombre(int mesa, string? textoIni)
    {
        return MesaPlanoSourceRow.FormatNombre(mesa, textoIni);
    }

    /// <summary>
    /// Trims a value, or gives null when it is null or only whitespace: " a " becomes "a", "   "
    /// becomes null. It is also used as a method group in BuildDeliveryNombre.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

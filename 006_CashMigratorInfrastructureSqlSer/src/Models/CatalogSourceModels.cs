/*
 * Defines the flat row types that Dapper fills from the queries in CatalogSourceReader; each class
 * mirrors the column list, including aliases, of one query. Dapper binds result columns to these
 * properties by name, ignoring case, which is why the SQL aliases columns such as ArticuloID AS
 * ArticuloId. Nullability follows the queries: properties whose column a WHERE clause or INNER
 * JOIN rules out as NULL are non-nullable, while columns from LEFT JOINs, OUTER APPLY or optional
 * fields are nullable. The types are internal and only carry data between a query and its
 * SourceRow projection.
 */
namespace CashMigrator.Infrastructure.SqlServer.Models;

internal sealed class FamMayorDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public string Descripcion { get; init; } = string.Empty;
}

internal sealed class FamiliaDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public string Descripcion { get; init; } = string.Empty;
    public int? FamMayor { get; init; }
}

/// <summary>
/// Mirrors the main article query, including FamMayor from the family join and ColorValor and
/// ColorTextoValor from the colour join, which are null when those joins find nothing.
/// </summary>
internal sealed class ArticuloDto
{
    public int CodigoLocal { get; init; }
    public long ArticuloId { get; init; }
    public long Referencia { get; init; }

    public long? Plu { get; init; }
    public string Descripcion { get; init; } = string.Empty;
    public string? DescCorta { get; init; }
    public int? Familia { get; init; }
    public int? FamMayor { get; init; }
    public int? Extras { get; init; }
    public int? CantExtras { get; init; }
    public int? TipoIva { get; init; }
    public bool? Activo { get; init; }
    public int? Menu { get; init; }
    /// <summary>
    /// Non-nullable because the query always produces 0 or 1 through CAST(... AS bit).
    /// </summary>
    public bool EnUsoVenta { get; init; }
    public int? PedirPeso { get; init; }

    public int? Impresora { get; init; }
    public int? Color { get; init; }
    public int? ColorValor { get; init; }
    public int? ColorTextoValor { get; init; }
    public decimal? Coste { get; init; }
    public decimal? PvpInicial { get; init; }
}

/// <summary>
/// Shared by the article and combo price queries; one instance per Tarifa_Cu row.
/// </summary>
internal sealed class TarifaCuDto
{
    public long ArticuloId { get; init; }
    public int Tarifa { get; init; }

    /// <summary>
    /// Nullable in the type although both price queries exclude NULL prices, which is why the
    /// reader can use Precio!.Value.
    /// </summary>
    public decimal? Precio { get; init; }
}

internal sealed class ImpresoraDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

internal sealed class EmpleadoPermiDto
{
    public int CodigoLocal { get; init; }
    public int CodPermi { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

internal sealed class GrupoTarifaDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }

    public string Nombre { get; init; } = string.Empty;
}

internal sealed class ArticuloCodigoBarrasDto
{
    public int CodigoLocal { get; init; }
    public long ArticuloId { get; init; }
    /// <summary>
    /// Never NULL or blank from its query, which filters those rows out before the reader trims the
    /// value.
    /// </summary>
    public string CodigoBarras { get; init; } = string.Empty;
}

internal sealed class GrupoArticuloDto
{
    public int CodigoLocal { get; init; }
    public int Grupo { get; init; }

    public string Descripcion { get; init; } = string.Empty;
    public int? Activo { get; init; }
    public int? ColorCodigo { get; init; }

    public int? ColorValor { get; init; }
    public int? ColorTextoValor { get; init; }
}

internal sealed class GrupoArticuloDetalleDto
{
    public int CodigoLocal { get; init; }
    public int Grupo { get; init; }
    public int Posi { get; init; }

    /// <summary>
    /// Non-nullable because the detail query keeps only ArticuloID of 1 or more.
    /// </summary>
    public long ArticuloId { get; init; }
    public int? Activo { get; init; }
}

internal sealed class GrupoModificadorDto
{
    public int CodigoLocal { get; init; }
    public int Extra { get; init; }

    public string Descripcion { get; init; } = string.Empty;
    public int? Activo { get; init; }
    public int? ColorCodigo { get; init; }

    public int? ColorValor { get; init; }
    public int? ColorTextoValor { get; init; }
}

internal sealed class GrupoModificadorDetalleDto
{
    public int CodigoLocal { get; init; }
    public int Extra { get; init; }
    public int Posi { get; init; }

    /// <summary>
    /// Nullable because Extra_Cu lines are read without an ArticuloID filter.
    /// </summary>
    public long? ArticuloId { get; init; }
    public string Descripcion { get; init; } = string.Empty;
    public int? Activo { get; init; }

    /// <summary>
    /// Comes from a LEFT JOIN to Tarifa_Cu, so it is null when the line has no base tariff price.
    /// </summary>
    public decimal? PrecioTarifaBase { get; init; }
}

internal sealed class PlanoSalaDto
{
    public int Sala { get; init; }

    public string Descripcion { get; init; } = string.Empty;
    public string? Foto { get; init; }
    public int? CentroVenta { get; init; }

    public int? Tarifa { get; init; }
}

internal sealed class ImprePedidoPvDto
{
    public int CodigoImpresion { get; init; }
    public string Descripcion { get; init; } = string.Empty;
}

internal sealed class ImprePedidoTipoPlatoImpresoraDto
{
    public int CodigoImpresion { get; init; }
    public int Logica { get; init; }
    /// <summary>
    /// A plain int because the query drops lines whose Fisica is NULL or 0.
    /// </summary>
    public int Fisica { get; init; }
    public int? CantCopias { get; init; }

    public int? FisicaCopia { get; init; }
    public int? CantCopiasCopia { get; init; }
}

internal sealed class ImpreFacturaRangoDto
{
    public int CodigoImpresion { get; init; }
    public int DesdeMesa { get; init; }
    public int HastaMesa { get; init; }
    /// <summary>
    /// Both Mesa and PedirPersonas are null when no table of dbo.Mesas falls inside the range;
    /// PedirPersonas is cast to int in SQL.
    /// </summary>
    public int? Mesa { get; init; }
    public int? PedirPersonas { get; init; }
}

/// <summary>
/// Sala, Mesa and the layout fields come from CfPlano_Cu; Personas, Bloqueada and TipoMesa come
/// from a LEFT JOIN to dbo.Mesas and are null without a match.
/// </summary>
internal sealed class MesaPlanoDto
{
    public int CodigoLocal { get; init; }
    public int Sala { get; init; }
    public int Mesa { get; init; }
    /// <summary>
    /// The CodigoImpresion of the chosen Terminal 1 range; null when no range covers the table.
    /// </summary>
    public int? IdPv { get; init; }
    public string? TextoIni { get; init; }
    public int? Personas { get; init; }
    public int? Bloqueada { get; init; }
    public int? TipoMesa { get; init; }
    public int? Fila { get; init; }
    public int? Columna { get; init; }
    public int? Alto { get; init; }
    public int? Ancho { get; init; }
}

internal sealed class ClienteTicketDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public int? Tarjeta { get; init; }
    /// <summary>
    /// The query filters out NULL and blank names, so this property always receives a value for
    /// returned rows.
    /// </summary>
    public string Nombre { get; init; } = string.Empty;

    public string? Direccion { get; init; }
    public string? Poblacion { get; init; }
    public string? Provincia { get; init; }
    public string? CPostal { get; init; }
    public string? Telefono { get; init; }
    public string? Telefono2 { get; init; }
    public string? Cif { get; init; }
    public string? Email { get; init; }
    public bool? Activo { get; init; }
    public string? Memo { get; init; }
    public string? Pais { get; init; }
}

internal sealed class ClienteEnCuentaDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public int? Tarjeta { get; init; }
    public string Nombre { get; init; } = string.Empty;

    public string? Direccion { get; init; }
    public string? Poblacion { get; init; }
    public string? Provincia { get; init; }
    public string? CPostal { get; init; }
    public string? Telefono { get; init; }
    public string? Telefono2 { get; init; }
    public string? Cif { get; init; }
    public string? Email { get; init; }
    public bool? Activo { get; init; }
}

internal sealed class DeliveryClienteDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public string? Telefono { get; init; }
    /// <summary>
    /// All three name parts are nullable because a row only needs one of them to be non-blank.
    /// </summary>
    public string? Nombre { get; init; }
    public string? Apellido1 { get; init; }
    public string? Apellido2 { get; init; }
    public string? Direccion { get; init; }
    public string? Numero { get; init; }
    public string? Escalera { get; init; }
    public string? Piso { get; init; }
    public string? Puerta { get; init; }
    public string? Bloque { get; init; }
    public string? Urbanizacion { get; init; }
    public string? CPostal { get; init; }
    public string? Poblacion { get; init; }
    public string? Provincia { get; init; }
    public string? Email { get; init; }
    public string? Observaciones { get; init; }
}

internal sealed class ArticuloComboDto
{
    public int CodigoLocal { get; init; }
    public long ArticuloId { get; init; }
    public int Posi { get; init; }

    public string Descripcion { get; init; } = string.Empty;
    /// <summary>
    /// Nullable and possibly zero or negative; the reader only looks up prices when the value is
    /// above zero.
    /// </summary>
    public long? ComboId { get; init; }
}

internal sealed class ArticuloComboGrupoCombinadoDto
{
    public int CodigoLocal { get; init; }
    public long ArticuloId { get; init; }
    public int Posi { get; init; }
    /// <summary>
    /// Both ComboId and Extras are non-nullable because the query requires ComboID IS NOT NULL and
    /// ISNULL(Extras, 0) &lt;&gt; 0.
    /// </summary>
    public long ComboId { get; init; }

    public int Extras { get; init; }
}

internal sealed class ArticuloMenuDto
{
    public int CodigoLocal { get; init; }
    public long ArticuloId { get; init; }
    /// <summary>
    /// Non-nullable because the menu query requires Familia of 1 or more together with a matching
    /// family row.
    /// </summary>
    public int Familia { get; init; }

    public string? FamiliaDescripcion { get; init; }
    public int? Impresora { get; init; }
    public decimal? PrecioTarifaBase { get; init; }
}

internal sealed class MvtDescDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public string Descripcion { get; init; } = string.Empty;

    public bool? Entrada { get; init; }
    public bool? Activo { get; init; }
}

internal sealed class CabPieFacturaDto
{
    /// <summary>
    /// The query reads only Codigo 1, so this is 1 whenever a row is returned.
    /// </summary>
    public int Codigo { get; init; }
    public string? Titulo { get; init; }
    public string? Cabecera1 { get; init; }

    public string? Cabecera2 { get; init; }
    public string? Cabecera3 { get; init; }
    public string? Cabecera4 { get; init; }
    public string? Cabecera5 { get; init; }
    public string? Cabecera6 { get; init; }

    public string? Pie1 { get; init; }
    public string? Pie2 { get; init; }
    public string? Pie3 { get; init; }
    public string? Pie4 { get; init; }
    public string? Pie5 { get; init; }
    public string? Pie6 { get; init; }
}

internal sealed class ImpreFisicaDto
{
    public int Fisica { get; init; }

    public string Descripcion { get; init; } = string.Empty;
    public int? TipoConexion { get; init; }
    public string? NombreConexion { get; init; }

    public int? PuertoConexion { get; init; }
    public int? FisicaAuxiliar { get; init; }
}

internal sealed class EmpleadoDto
{
    public int CodigoLocal { get; init; }
    public int Codigo { get; init; }
    public string Nombre { get; init; } = string.Empty;

    public string? Direccion { get; init; }
    public string? Poblacion { get; init; }
    public string? Provincia { get; init; }
    public string? Pais { get; init; }
    public string? CPostal { get; init; }
    public string? Nif { get; init; }
    public string? Telefono { get; init; }
    public string? Movil { get; init; }
    public int? Cargo { get; init; }
    public int? ClaveAcceso { get; init; }
    public int? Permisos { get; init; }
    /// <summary>
    /// A long, unlike the other numeric employee fields, which are ints.
    /// </summary>
    public long? TarjetaId { get; init; }
    public bool? Activo { get; init; }
}

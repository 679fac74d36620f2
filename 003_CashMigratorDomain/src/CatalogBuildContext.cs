/*
 * Plain source-row types for a catalog migration, each holding one row read from the source
 * tables, plus a few helpers that turn source values into destination fields.
 * MesaPlanoSourceRow.BuildNombre delegates to FormatNombre to build a table name from its number
 * and detail text. GrupoModificadorDetalleSourceRow.TryComposeCodigo packs an extra code and a
 * position into one integer. FormatoDefinicionDefaults.Create supplies the default format
 * profiles. Article rows carry their per-tariff prices as nested lists, which default to empty
 * arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace CashMigrator.Domain;

/// <summary>Fila Plano_Sala: título y tarifa POST /api/Planos.</summary>
public sealed class PlanoSalaSourceRow
{
    public int Sala { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public string? Foto { get; init; }

    public int? CentroVenta { get; init; }

    /// <summary>
    /// Nullable, so a room row may come without a tariff and consumers must handle the missing
    /// value.
    /// </summary>
    public int? Tarifa { get; init; }
}

/// <summary>ImprePedido_Pv: referenciada por Impresoras y Planos.</summary>
public sealed class ImprePedidoPvSourceRow
{
    public int CodigoImpresion { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

/// <summary>ImpreFactura: rango de mesas / clave de impresión.</summary>
public sealed class ImpreFacturaRangoSourceRow
{
    public int CodigoImpresion { get; init; }

    public int DesdeMesa { get; init; }

    public int HastaMesa { get; init; }

    public int? Mesa { get; init; }

    public int? PedirPersonas { get; init; }
}

/// <summary>ImprePedido_TipoPlato_Pv: mapeo impresora lógica→física por imprimir_pedido (FK Familia.ImpresoraPedido).</summary>
public sealed class ImprePedidoTipoPlatoImpresoraSourceRow
{
    public int CodigoImpresion { get; init; }

    public int Logica { get; init; }

    public int Fisica { get; init; }

    public int? CantCopias { get; init; }

    public int? FisicaCopia { get; init; }

    public int? CantCopiasCopia { get; init; }
}

/// <summary>Mesas de plano.</summary>
public sealed class MesaPlanoSourceRow
{
    public int CodigoLocal { get; init; }

    public int Sala { get; init; }

    /// <summary>
    /// Table number; BuildNombre passes it to FormatNombre as the leading part of the name.
    /// </summary>
    public int Mesa { get; init; }

    /// <summary>Punto de venta como en Cash; en Gartatro se compone con la sala (ver <see cref="IdPvGartatro"/>).</summary>
    public int? IdPv { get; init; }

    /// <summary>Id del punto de venta en Gartatro, compuesto a partir de sala y pv.</summary>
    public int? IdPvGartatro =>
        IdPv is > 0 && PuntoVentaCodigo.TryCompose(Sala, IdPv.Value, out var id) ? id : null;

    /// <summary>Texto de detalle «? 2», «? 8»… Nombre en círculo: <c>Mesa</c> + espacio + texto salvo «?» o vacío.</summary>
    public string? TextoIni { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public int? Personas { get; init; }

    public int? Bloqueada { get; init; }

    public int? TipoMesa { get; init; }

    public int? Fila { get; init; }

    public int? Columna { get; init; }

    public int? Alto { get; init; }

    public int? Ancho { get; init; }

    /// <summary>Campo <c>nombre</c> POST api/Mesas (círculo): número + <see cref="TextoIni"/> cuando aplica.</summary>
    public string BuildNombre() => FormatNombre(Mesa, TextoIni);

    /// <summary>
    /// Builds the table label from its number and optional detail text; e.g. mesa 12 with " ? 8 "
    /// gives "12 ? 8", while mesa 5 with "?", null or blank gives "5".
    /// </summary>
    public static string FormatNombre(int mesa, string? textoIni)
    {
        // Trimming first lets padded values such as " ? " match the placeholder test below.
        var t = textoIni?.Trim();
        // Null, blank and a lone question mark all mean there is no detail text, so the name is
        // the number alone, formatted with the invariant culture.
        if (string.IsNullOrWhiteSpace(t) || t == "?")
            return mesa.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Otherwise the number and the trimmed text are joined by a single space; any text other
        // than a lone "?" is kept as is, question marks included.
        return $"{mesa} {t}";
    }
}

/// <summary>Cliente_Ticket.</summary>
public sealed class ClienteTicketSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Nombre { get; init; } = string.Empty;

    public int? Tarjeta { get; init; }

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

/// <summary>Cliente_EnCuenta_PV.</summary>
public sealed class ClienteEnCuentaSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Nombre { get; init; } = string.Empty;

    public int? Tarjeta { get; init; }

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

/// <summary>Delivery_Cliente.</summary>
public sealed class DeliveryClienteSourceRow
{
    public int CodigoLocal { get; init; }

    /// <summary>Correlativo 1..n.</summary>
    public int Codigo { get; init; }

    public string Nombre { get; init; } = string.Empty;

    public string? Telefono { get; init; }

    public string? Direccion { get; init; }

    public string? Poblacion { get; init; }

    public string? Provincia { get; init; }

    public string? CPostal { get; init; }

    public string? Email { get; init; }

    public string? Observaciones { get; init; }
}

/// <summary>Fila de perfil local ComboDefinicionProfile; valores por defecto en <see cref="FormatoDefinicionDefaults"/>.</summary>
public sealed class FormatoDefinicionProfileRow
{
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Settable, unlike the source rows, so profile rows can be edited after they are created.
    /// </summary>
    public string PrefijoDescripcion { get; set; } = string.Empty;
}

/// <summary>Valores por defecto: Copa, Chupito, Combinado.</summary>
public static class FormatoDefinicionDefaults
{
    /// <summary>
    /// Builds a new list on each call, so a caller may edit or extend the returned profiles without
    /// changing the defaults handed out later; each prefix keeps its trailing space.
    /// </summary>
    public static List<FormatoDefinicionProfileRow> Create() =>
    [
        new FormatoDefinicionProfileRow { Nombre = "Copa", PrefijoDescripcion = "Copa " },
        new FormatoDefinicionProfileRow { Nombre = "Chupito", PrefijoDescripcion = "Chu. " },
        new FormatoDefinicionProfileRow { Nombre = "Combinado", PrefijoDescripcion = "Comb. " }
    ];
}

/// <summary>MVTDesc con Entrada explícita: concepto de caja (POST /api/ConceptosEntradaSalida).</summary>
public sealed class MvtDescSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Nullable bool: null means the row gives no direction, which is distinct from false.
    /// </summary>
    public bool? Entrada { get; init; }

    public bool? Activo { get; init; }
}

public sealed class ArticuloComboSourceRow
{
    public int CodigoLocal { get; init; }

    /// <summary>
    /// Article keys are long here and in the price, combo and barcode rows, while family, printer
    /// and tariff codes are int.
    /// </summary>
    public long ArticuloId { get; init; }

    public int Posi { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public long? ComboId { get; init; }

    /// <summary>Precio combo por tarifa (mismo artículo, posi≥1); POST ArticulosPrecio con CODIGO = Combo.ID.</summary>
    public IReadOnlyList<ArticuloPrecioSourceRow> PreciosCombo { get; init; } = Array.Empty<ArticuloPrecioSourceRow>();
}

public sealed class ArticuloComboGrupoCombinadoSourceRow
{
    public int CodigoLocal { get; init; }

    public long ArticuloId { get; init; }

    public int Posi { get; init; }

    public long ComboId { get; init; }

    public int Extras { get; init; }
}

public sealed class ArticuloMenuSourceRow
{
    public int CodigoLocal { get; init; }

    public long ArticuloId { get; init; }

    public int Familia { get; init; }

    public string FamiliaDescripcion { get; init; } = string.Empty;

    public int? Impresora { get; init; }

    public decimal? PrecioTarifaBase { get; init; }
}

public sealed class ArticuloSourceRow
{
    public int CodigoLocal { get; init; }

    public long ArticuloId { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public long Referencia { get; init; }

    public string? DescCorta { get; init; }

    public int? Familia { get; init; }

    public int? FamMayor { get; init; }

    public int? Extras { get; init; }

    public int? CantExtras { get; init; }

    public int? Impresora { get; init; }

    public int? TipoIva { get; init; }

    public bool? Activo { get; init; }

    public long? Plu { get; init; }

    public int? Menu { get; init; }

    public bool EnUsoVenta { get; init; }

    /// <summary>
    /// Defaults to an empty array, so code that enumerates prices does not meet null when no prices
    /// were set.
    /// </summary>
    public IReadOnlyList<ArticuloPrecioSourceRow> Precios { get; init; } = Array.Empty<ArticuloPrecioSourceRow>();

    public int? PedirPeso { get; init; }

    public int? Color { get; init; }

    public int? ColorValor { get; init; }

    public int? ColorTextoValor { get; init; }

    public decimal? Coste { get; init; }

    public decimal? PvpInicial { get; init; }
}

public sealed class ArticuloPrecioSourceRow
{
    public long ArticuloId { get; init; }

    /// <summary>
    /// One price per article and tariff number; Precio is non-nullable, so every price row carries
    /// an amount.
    /// </summary>
    public int Tarifa { get; init; }

    public decimal Precio { get; init; }
}

/// <summary>Cabecera de grupo de artículos.</summary>
public sealed class GrupoArticuloSourceRow
{
    public int CodigoLocal { get; init; }

    public int Grupo { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Activo is an int here and in the other group rows, while article and client rows use a
    /// nullable bool.
    /// </summary>
    public int? Activo { get; init; }

    public int? ColorCodigo { get; init; }

    public int? ColorValor { get; init; }

    public int? ColorTextoValor { get; init; }
}

/// <summary>Una línea de <c>GrupoArticulo</c>.</summary>
public sealed class GrupoArticuloDetalleSourceRow
{
    public int CodigoLocal { get; init; }

    public int Grupo { get; init; }

    public int Posi { get; init; }

    public long ArticuloId { get; init; }

    public int? Activo { get; init; }
}

/// <summary>Cabecera de grupo de modificadores.</summary>
public sealed class GrupoModificadorSourceRow
{
    public int CodigoLocal { get; init; }

    public int Extra { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public int? Activo { get; init; }

    public int? ColorCodigo { get; init; }

    public int? ColorValor { get; init; }

    public int? ColorTextoValor { get; init; }
}

/// <summary>GrupoExtra en MSSQL: <c>Posi</c> corresponde al segundo componente del código (extra×1000 + posi/10).</summary>
public sealed class GrupoModificadorDetalleSourceRow
{
    public int CodigoLocal { get; init; }

    public int Extra { get; init; }

    /// <summary>
    /// Position within the extra; TryComposeCodigo accepts it only when it is a non-negative
    /// multiple of 10 up to 9990.
    /// </summary>
    public int Posi { get; init; }

    public long? ArticuloId { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    public int? Activo { get; init; }

    public decimal? PrecioTarifaBase { get; init; }

    /// <summary>
    /// Código entero único en Gartatro: extra×1000 + posi/10 (posi múltiplo de 10, posi/10 en 0..999 y resultado ≤ 2147483647).
    /// </summary>
    public static bool TryComposeCodigo(int extra, int posi, out int codigo)
    {
        codigo = 0;
        // Rejects extras below 1, negative positions and positions not on a step of 10; codigo
        // stays 0 on every false return.
        if (extra < 1 || posi < 0 || posi % 10 != 0)
            return false;
        // The position is divided by 10, e.g. posi 250 gives 25; posi 9990 gives 999, the largest
        // value accepted.
        var fin = posi / 10;
        if (fin < 0 || fin > 999)
            return false;
        // Multiplying in long keeps a large extra from wrapping before the range check; e.g. extra
        // 3 with posi 250 gives 3025, and extra 2147483 with posi 6470 gives 2147483647, the
        // largest result that fits.
        var r = (long)extra * 1000L + fin;
        if (r > int.MaxValue)
            return false;
        codigo = (int)r;
        return true;
    }
}

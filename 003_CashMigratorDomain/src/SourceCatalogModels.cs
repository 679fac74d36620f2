/*
 * Source-row shapes for major families, families, logical printers, tariff groups, barcodes and
 * employees, each with init-only properties and a CodigoLocal naming the local it belongs to.
 */
namespace CashMigrator.Domain;

/// <summary>Fila origen familia mayor.</summary>
public sealed class FamMayorSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

/// <summary>Fila origen Familias; <see cref="FamMayor"/> es la familia mayor a la que pertenece.</summary>
public sealed class FamiliaSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so a family may sit under no major family.
    /// </summary>
    public int? FamMayor { get; init; }
}

/// <summary>Impresora lógica (Familias.ImpresoraPedido).</summary>
public sealed class ImpresoraSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

/// <summary>Grupo de tarifas de precio.</summary>
public sealed class GrupoTarifaSourceRow
{
    public int CodigoLocal { get; init; }

    public int Codigo { get; init; }

    public string Nombre { get; init; } = string.Empty;
}

public sealed class ArticuloCodigoBarrasSourceRow
{
    public int CodigoLocal { get; init; }

    /// <summary>
    /// Long, matching ArticuloSourceRow.ArticuloId.
    /// </summary>
    public long ArticuloId { get; init; }

    public string CodigoBarras { get; init; } = string.Empty;
}

public sealed class EmpleadoSourceRow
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
    /// The card id is long here, while the client rows keep Tarjeta as an int.
    /// </summary>
    public long? TarjetaId { get; init; }

    /// <summary>
    /// Nullable bool: null means the source gave no value, which is distinct from false.
    /// </summary>
    public bool? Activo { get; init; }
}

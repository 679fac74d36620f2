/*
 * Source-row shapes for employee permission types, ticket header and footer text, and physical
 * printers, each with init-only properties.
 */
namespace CashMigrator.Domain;

/// <summary>Tipo de empleado.</summary>
public sealed class EmpleadoPermiSourceRow
{
    public int CodigoLocal { get; init; }

    /// <summary>CodPermi en MSSQL.</summary>
    public int CodPermi { get; init; }

    public string Descripcion { get; init; } = string.Empty;
}

/// <summary>Cabecera y pie del ticket (CabPieFactura).</summary>
public sealed class CabPieFacturaSourceRow
{
    public int Codigo { get; init; }

    public string? Titulo { get; init; }

    /// <summary>
    /// Six fixed header lines and six fixed footer lines, each nullable, so a missing line stays
    /// null rather than empty.
    /// </summary>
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

/// <summary>Impresoras físicas (<c>ImpreFisica</c>).</summary>
public sealed class ImpreFisicaSourceRow
{
    public int Fisica { get; init; }

    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Connection type, name and port are all nullable, so a printer may come with none of them.
    /// </summary>
    public int? TipoConexion { get; init; }

    public string? NombreConexion { get; init; }

    public int? PuertoConexion { get; init; }

    /// <summary>
    /// Nullable, so a printer row may have no auxiliary printer number.
    /// </summary>
    public int? FisicaAuxiliar { get; init; }
}

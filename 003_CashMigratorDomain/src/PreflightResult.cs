/*
 * Collects the outcome of pre-migration checks: connection tests for the data and config SQL
 * databases and for JalvoTix, plus the locales, companies and restaurants found for selection and
 * the client and version details read.
 */
namespace CashMigrator.Domain;

public sealed class PreflightResult
{
    /// <summary>
    /// Each connection starts as a failed result, so any check that is never run keeps
    /// IsFullySuccessful false.
    /// </summary>
    public ConnectionTestResult SqlDatos { get; init; } = ConnectionTestResult.Fail("No ejecutado");
    public ConnectionTestResult SqlConfig { get; init; } = ConnectionTestResult.Fail("No ejecutado");
    public ConnectionTestResult JalvoTix { get; init; } = ConnectionTestResult.Fail("No ejecutado");
    public IReadOnlyList<NamedCode> CodigosLocal { get; init; } = Array.Empty<NamedCode>();
    public IReadOnlyList<NamedCode> Empresas { get; init; } = Array.Empty<NamedCode>();
    public IReadOnlyList<NamedCode> Restaurantes { get; init; } = Array.Empty<NamedCode>();
    public int? CodigoCliente { get; init; }
    public string? NombreCliente { get; init; }
    public string? GartatroVersion { get; init; }
    public string? SelectionNotes { get; init; }

    public bool IsFullySuccessful =>
        SqlDatos.Success && SqlConfig.Success && JalvoTix.Success;
}

public sealed class NamedCode
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
    public int? ParentCode { get; init; }
    /// <summary>
    /// Falls back to the bare code when the name is blank: code 5 named "Bar" shows "5 — Bar", with
    /// an empty name just "5".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Code.ToString() : $"{Code} — {Name}";

    public override string ToString() => Display;
}

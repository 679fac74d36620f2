namespace CashMigrator.Domain;

public enum MigrationEnvironment
{
    Production,
    Test
}

/// <summary>
/// Declared order gives Info &lt; Warning &lt; Error as integers, and reordering changes
/// comparisons by value.
/// </summary>
public enum ValidationSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Pending is the zero member and the default status. PendingItems counts only this member.
/// </summary>
public enum MigrationItemStatus
{
    Pending,
    Simulated,
    Created,
    Updated,
    Skipped,
    Failed,
    ManualCompleted
}

/// <summary>
/// Pending is the zero member, so a new MigrationRun starts as Pending.
/// </summary>
public enum MigrationRunStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}

public enum ApiCapabilityStatus
{
    Supported,
    ReadOnly,
    Missing,
    SemanticsUnknown,
    Failed
}

public enum CatalogEntityKind
{
    SeccionVenta,
    Familia,
    Subfamilia,
    Articulo,
    TipoPlato,
    TipoEmpleado,
    TipoIva,
    TipoCliente,
    Empleado,
    GrupoTarifas,
    CodigoEan,
    GrupoArticulo,
    GrupoArticuloDesglose,
    Macrogrupo,
    MacrogrupoGrupo,
    GrupoModificador,
    GrupoModificadorDesglose,
    SubfamiliaGrupoModificador,
    ModificadorGrupoDesglose,
    GrupoCombinado,
    GrupoCombinadoArticulo,
    Sala,
    Mesa,
    PuntoVenta,
    PosicionMesa,
    Cliente,
    Formato,
    ArticuloFormato,
    ArticuloTipoCombinado,
    ArticuloGrupoCombinado,
    MenuGrupoCombinado,
    ConceptoEntradaSalida,
    ConfigCabeceraPieTicket,
    ImpresoraFisica,
    TipoPlatoImpresora,
    CentroNegocio
}

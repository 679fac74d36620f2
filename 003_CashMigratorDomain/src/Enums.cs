/*
 * Defines the shared vocabularies of the migrator domain: target environment, validation severity,
 * item and run statuses, API capability status and catalog entity kinds. Several members are
 * aliases assigned another member's value, so they hold no state of their own; a stored or
 * compared value only ever identifies the underlying member.
 */
namespace CashMigrator.Domain;

public enum MigrationEnvironment
{
    Production,
    Test
}

public enum ValidationSeverity
{
    Info,
    Warning,
    Error
}

public enum MigrationItemStatus
{
    Pending,
    Simulated,
    Created,
    Updated,
    Skipped,
    Failed,
    ManualCompleted,
    /// <summary>
    /// Error, Failure, Invalid and ReviewRequired all equal Failed, so an item marked
    /// ReviewRequired cannot be told apart from a failed one after assignment.
    /// </summary>
    Error = Failed,
    Failure = Failed,
    Invalid = Failed,
    ReviewRequired = Failed,
    DryRun = Simulated,
    Planned = Simulated,
    Prepared = Simulated,
    WouldCreate = Simulated
}

public enum MigrationRunStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled,
    /// <summary>
    /// CompletedWithErrors, CompletedWithWarnings and Faulted all equal Failed, so a run finishing
    /// with only warnings reads as Failed.
    /// </summary>
    Succeeded = Completed,
    CompletedWithErrors = Failed,
    CompletedWithWarnings = Failed,
    Faulted = Failed
}

public enum ApiCapabilityStatus
{
    Supported,
    ReadOnly,
    Missing,
    SemanticsUnknown,
    Failed,
    Unknown = SemanticsUnknown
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
    CentroNegocio,
    /// <summary>
    /// Every member from here on is an alias of an earlier kind, so a switch naming both an alias
    /// and its target fails to compile as a duplicate case.
    /// </summary>
    Seccion = SeccionVenta,
    CodigoEAN = CodigoEan,
    TipoClientePos = TipoCliente,
    CondicionesPago = GrupoTarifas,
    GruposModificadores = GrupoModificador,
    ModificadorArticulo = GrupoModificadorDesglose,
    ArticuloModificador = GrupoModificadorDesglose,
    SubfamiliaModificadorLink = SubfamiliaGrupoModificador,
    ArticuloEnGrupoCombinado = GrupoCombinadoArticulo,
    CombinadoArticulo = GrupoCombinadoArticulo,
    MenuArticuloEnGrupoCombinado = ArticuloGrupoCombinado,
    TipoCombinadoArticulo = ArticuloTipoCombinado,
    CombinadoConfiguracion = ArticuloTipoCombinado,
    FormatoDefinicion = Formato,
    ArticuloFormatoAsignacion = ArticuloFormato
}

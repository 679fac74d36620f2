/*
 * Describes one catalog record to send to the destination API: the kind of entity, its source
 * code, parent code and description, the destination company and code, the resource path and JSON
 * payload, and the outcome status, HTTP status and notes. Most members are settable, so an item
 * can be filled in step by step; EntityKind and DestinationEmpresa are init-only and fixed once
 * the item is created. EntityLabel gives a Spanish display name for the kind.
 */
namespace CashMigrator.Domain;

public sealed class CatalogMigrationItem
{
    public CatalogEntityKind EntityKind { get; init; }

    /// <summary>
    /// Nullable, so an item may have no numeric source code.
    /// </summary>
    public int? SourceCodigo { get; set; }

    /// <summary>Padre lógico (p. e. subfamilia→familia).</summary>
    public int? ParentCodigo { get; set; }

    public string SourceDescripcion { get; set; } = string.Empty;

    /// <summary>Empresa destino POST.</summary>
    public int DestinationEmpresa { get; init; }

    public int DestinationCodigo { get; set; }

    /// <summary>FK numéricas no incluidas en el POST (Impresora, tipos, etc.).</summary>
    public string? SecondaryPayloadJson { get; set; }

    public string ResourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Serialized body for ResourcePath, kept as text and empty by default.
    /// </summary>
    public string PayloadJson { get; set; } = string.Empty;

    public MigrationItemStatus Status { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Nullable, so an item can carry no HTTP status at all.
    /// </summary>
    public int? HttpStatus { get; set; }

    /// <summary>
    /// Maps each listed kind to a fixed label; any kind without an arm falls back to its enum name
    /// through ToString.
    /// </summary>
    public string EntityLabel => EntityKind switch
    {
        CatalogEntityKind.SeccionVenta => "Sección",
        CatalogEntityKind.Familia => "Familia",
        CatalogEntityKind.Subfamilia => "Subfamilia",
        CatalogEntityKind.Articulo => "Artículo",
        CatalogEntityKind.TipoPlato => "Tipo plato",
        CatalogEntityKind.TipoEmpleado => "Tipo empleado",
        CatalogEntityKind.TipoIva => "Tipo IVA",
        CatalogEntityKind.TipoCliente => "Tipo cliente",
        CatalogEntityKind.Empleado => "Empleado",
        CatalogEntityKind.GrupoTarifas => "Grupo tarifas",
        CatalogEntityKind.CodigoEan => "Código barras",
        CatalogEntityKind.GrupoArticulo => "Grupo artículos",
        CatalogEntityKind.GrupoArticuloDesglose => "Artículo en grupo",
        CatalogEntityKind.Macrogrupo => "Macrogrupo",
        CatalogEntityKind.MacrogrupoGrupo => "Grupo en macrogrupo",
        CatalogEntityKind.GrupoModificador => "Grupo modificadores",
        CatalogEntityKind.GrupoModificadorDesglose => "Artículo modificador",
        CatalogEntityKind.SubfamiliaGrupoModificador => "Modificador en subfamilia",
        CatalogEntityKind.ModificadorGrupoDesglose => "Modificador en grupo",
        CatalogEntityKind.GrupoCombinado => "Grupo combinado",
        CatalogEntityKind.GrupoCombinadoArticulo => "Artículo en grupo combinado",
        CatalogEntityKind.Sala => "Plano / sala",
        CatalogEntityKind.Mesa => "Mesa",
        CatalogEntityKind.PuntoVenta => "Punto de venta",
        CatalogEntityKind.PosicionMesa => "Posición mesa",
        CatalogEntityKind.Cliente => "Cliente",
        CatalogEntityKind.Formato => "Formato",
        CatalogEntityKind.ArticuloFormato => "Formato de artículo",
        CatalogEntityKind.ArticuloTipoCombinado => "Artículo tipo combinado",
        CatalogEntityKind.ArticuloGrupoCombinado => "Artículo / grupo combinado",
        CatalogEntityKind.MenuGrupoCombinado => "Grupo menú (combinado)",
        CatalogEntityKind.ConceptoEntradaSalida => "Concepto entrada/salida",
        CatalogEntityKind.ConfigCabeceraPieTicket => "Cabecera/pie ticket",
        CatalogEntityKind.ImpresoraFisica => "Impresora física",
        CatalogEntityKind.TipoPlatoImpresora => "Tipo plato / impresora",
        CatalogEntityKind.CentroNegocio => "Centro de negocio",
        _ => EntityKind.ToString()
    };
}

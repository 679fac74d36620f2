/*
 * Static list of the settings that must be reviewed and recreated by hand in the destination
 * system. Each entry pairs a code and display title with the source table to inspect, a flag for
 * whether that table is in the configuration database, and written instructions. The list is built
 * once and exposed read-only in declaration order.
 */
namespace CashMigrator.Application.Migration;

/// <summary>
/// Secciones de estado manual (checklist).
/// </summary>
public static class ManualChecklistSectionCatalog
{
    /// <summary>
    /// Code is the stable key. Title is the display text. SourceTable is not unique, since "TPV"
    /// and "CASOS_ESPECIALES" both read CfConfig.
    /// </summary>
    public sealed record Definition(
        string Code,
        string Title,
        string SourceTable,
        bool InConfigDatabase,
        string Instructions);

    /// <summary>
    /// Ten entries with distinct codes. The first five have InConfigDatabase true and the other
    /// five false, so the list order also groups the entries by database.
    /// </summary>
    public static IReadOnlyList<Definition> All { get; } =
    [
        new Definition(
            "TPV",
            "TPV",
            "CfConfig",
            true,
            "Configurar en Gartatro Pro+ cada TPV (Terminal) detectado en CfConfig del local. Revisar permisos y periféricos en la sección Atención."),
        new Definition(
            "CASH_MOBILE",
            "CM",
            "CfCashMobile",
            true,
            "Listado de Cash Mobile activos de toda la instalación (Config.CfCashMobile). Configurar equivalentes en Gartatro."),
        new Definition(
            "KDS",
            "KDS",
            "CfKDS",
            true,
            "Sin API de configuración KDS documentada. Listado de toda la instalación (Config.CfKDS). Recrear cada monitor indicando descripción y tipo."),
        new Definition(
            "CASOS_ESPECIALES",
            "Atención",
            "CfConfig",
            true,
            "Revisar uno a uno estos puntos al configurar Gartatro: facturación/proforma, cierre vs liquidación, periféricos, series, datáfono, reservas, identificación camarero (IdentificaCamarero: 1=huella, 2=tarjeta Orderman, 3=presencia), etc."),
        new Definition(
            "IMPRESORAS_FISICAS",
            "Impresoras",
            "CfImpreFisicas",
            true,
            "Validar impresoras físicas y rutas en Gartatro (Gestion/Impresora). Indicar si imprime cabecera (Anagrama)."),
        new Definition(
            "PROCESOS",
            "Procesos",
            "CfProcesos",
            false,
            "Sin equivalente API identificado. Revisar procesos Easy Cash y aplicar la configuración equivalente en Gartatro si existe."),
        new Definition(
            "CENTRO_VENTA",
            "Centros de venta",
            "CfCentroVenta",
            false,
            "Parcial respecto a PuntoVenta. Revisar centros de venta y completar lo no cubierto por la migración de salas/PV."),
        new Definition(
            "ZONAS_FAC",
            "Zonas facturación",
            "CFZonasFac",
            false,
            "Zonas de facturación Easy Cash (Datos.CFZonasFac). Revisar rangos de mesa, terminal y serie al configurar Gartatro."),
        new Definition(
            "PROMOCION",
            "Promociones",
            "CfPromocion",
            false,
            "Promociones Easy Cash (Datos.CfPromocion). Revisar descuentos y familias asociadas al configurar equivalentes en Gartatro."),
        new Definition(
            "FORMAS_COBRO",
            "Formas de cobro",
            "Formas_Cobro",
            false,
            "La API de FormaPago es solo lectura. Crear en Gartatro las formas de pago equivalentes y anotar el mapa EasyCash → Gartatro.")
    ];
}

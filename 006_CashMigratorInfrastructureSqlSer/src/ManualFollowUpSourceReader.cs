using System.Data;
using System.Globalization;
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Migration;
using CashMigrator.Domain;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.SqlServer;

public sealed class ManualFollowUpSourceReader : IManualFollowUpSourceReader
{
    /// <summary>
    /// Matched case-insensitively against column names, in both the generic SELECT list and
    /// ToDetails.
    /// </summary>
    private static readonly HashSet<string> SensitiveColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Password", "Pass", "Pwd", "Clave", "ClaveAcceso", "Contrasena", "Contraseña", "Pin",
        "Secret", "ApiKey", "Token", "PwdBD", "CoverApiKey"
    };

    /// <summary>
    /// The order matters: BuildSourceKey and BuildSummary take the first of these columns that has
    /// a non-blank value.
    /// </summary>
    private static readonly string[] PreferredKeyColumns =
    [
        "Codigo", "CodigoTPV", "TPV", "Terminal", "NumeroKDS", "NumeroCM", "Fisica", "Zona",
        "Id", "IdTPV", "IdMonitor", "Monitor", "Sala", "Numero"
    ];

    /// <summary>
    /// The first non-blank column from this list becomes the descriptive half of a generic row's
    /// summary.
    /// </summary>
    private static readonly string[] PreferredSummaryColumns =
    [
        "Descripcion", "Descripción", "Nombre", "Titulo", "Título", "Name", "Alias", "Texto"
    ];

    private static readonly IReadOnlyDictionary<int, string> TipoKdsLabels =
        new Dictionary<int, string>
        {
            [1] = "Últimos pedidos",
            [2] = "Marcha / Partida",
            [3] = "Pase",
            [4] = "Marcha con pase",
            [5] = "Tipo 5"
        };

    /// <summary>En SQL los flags son columnas; en la sección se muestran solo los que están a true.</summary>
    private static readonly string[] FormasCobroTypeFlags =
        ["Efectivo", "Tarjeta", "Ticket", "Cuenta", "Banco", "Internet", "Pendiente", "Habitacion"];

    private readonly ILogger<ManualFollowUpSourceReader> _logger;

    public ManualFollowUpSourceReader(ILogger<ManualFollowUpSourceReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Sections are read one after another, each on its own connection. Every reader catches its
    /// own errors, so one failing section still lets the rest of the checklist be built.
    /// </summary>
    public async Task<IReadOnlyList<ManualFollowUpSectionResult>> ReadAllAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ManualFollowUpSectionResult>();

        // The output has exactly one result per catalogue entry, in catalogue order. Codes without
        // a dedicated reader go to the generic reader.
        foreach (var def in ManualChecklistSectionCatalog.All)
        {
            results.Add(def.Code switch
            {
                "TPV" => await ReadTpvAsync(profile, def, cancellationToken),
                "CASH_MOBILE" => await ReadCashMobileAsync(profile, def, cancellationToken),
                "KDS" => await ReadKdsAsync(profile, def, cancellationToken),
                "CASOS_ESPECIALES" => await ReadCasosEspecialesAsync(profile, def, cancellationToken),
                "IMPRESORAS_FISICAS" => await ReadImpresorasFisicasAsync(profile, def, cancellationToken),
                _ => await ReadGenericSectionAsync(profile, def, cancellationToken)
            });
        }

        return results;
    }

    /// <summary>
    /// Takes the client code and name from the lowest Terminal of the profile's local. A missing
    /// table, no row or any error gives (null, null), and errors are logged as a warning.
    /// </summary>
    public async Task<(int? CodigoCliente, string? NombreCliente)> ReadClienteInfoAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfConfig", cancellationToken))
                return (null, null);

            const string sql = """
                SELECT TOP (1) CodigoCliente, NombreCliente
                FROM dbo.CfConfig
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Terminal
                """;

            var row = await connection.QueryFirstOrDefaultAsync(new CommandDefinition(
                sql, new { CodigoLocal = profile.CodigoLocal }, cancellationToken: cancellationToken));

            if (row is null)
                return (null, null);

            var dict = (IDictionary<string, object>)row;
            var codigoRaw = FormatValue(Get(dict, "CodigoCliente"));
            var nombreRaw = FormatValue(Get(dict, "NombreCliente"));

            // A blank name is turned into null, and a name with content is trimmed.
            return (TryParseInt(codigoRaw), string.IsNullOrWhiteSpace(nombreRaw) ? null : nombreRaw.Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "No se pudo leer CodigoCliente/NombreCliente de CfConfig");
            return (null, null);
        }
    }

    private async Task<ManualFollowUpSectionResult> ReadTpvAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfConfig", cancellationToken))
                return MissingTable(def, "Config");

            const string sql = """
                SELECT Terminal,
                       PermiteFactura,
                       PermiteProforma,
                       SerieFacturas,
                       SubSerieFacturas,
                       DisplayRemoto,
                       Balanza,
                       Datafono,
                       ForPagoDatafono,
                       CierreZCambioDia
                FROM dbo.CfConfig
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Terminal
                """;

            var rows = await connection.QueryAsync(new CommandDefinition(
                sql, new { CodigoLocal = profile.CodigoLocal }, cancellationToken: cancellationToken));

            var list = new List<ManualFollowUpRow>();
            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object>)row;
                var terminal = FormatValue(Get(dict, "Terminal")) ?? "?";
                var details = ToDetails(dict);
                // Exclusion runs before FormatTpvDetails, so excluded columns never turn into
                // "[Column]" pills.
                ExcludeDetailFields("TPV", details);
                // This must come after the Terminal value is read, because FormatTpvDetails
                // removes Terminal and rewrites details into a single entry.
                FormatTpvDetails(details);

                list.Add(new ManualFollowUpRow
                {
                    SourceKey = terminal,
                    Summary = $"TPV {terminal}",
                    Details = details
                });
            }

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    private async Task<ManualFollowUpSectionResult> ReadCashMobileAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfCashMobile", cancellationToken))
                return MissingTable(def, "Config");

            const string sql = """
                SELECT NumeroCM,
                       Descripcion,
                       IDTerminal,
                       Terminal,
                       Licencia,
                       NumTerminal,
                       ConfigTPV,
                       TipoConexion,
                       IP,
                       Puerto,
                       Activo
                FROM dbo.CfCashMobile
                WHERE ISNULL(Activo, 0) <> 0
                ORDER BY NumeroCM
                """;

            // Only active devices are listed; NULL Activo counts as inactive. No CodigoLocal
            // filter is applied.
            var rows = await connection.QueryAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
            var list = new List<ManualFollowUpRow>();

            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object>)row;
                var configTpv = FormatValue(Get(dict, "ConfigTPV"));
                // ConfigTPV is taken out of the raw row before ToDetails so the raw JSON never
                // shows up as a detail. Only the flags that AppendCashMobileJsonFlags pulls out of
                // it are shown.
                dict.Remove("ConfigTPV");

                var numero = FormatValue(Get(dict, "NumeroCM")) ?? "?";
                var descripcion = FormatValue(Get(dict, "Descripcion")) ?? $"CM {numero}";
                var details = ToDetails(dict);
                details.Remove("IDTerminal");
                details.Remove("Terminal");
                details.Remove("Licencia");
                details.Remove("TipoConexion");
                details.Remove("CodigoLocal");
                details.Remove("SerieFacturas");
                // This runs before ExcludeDetailFields. The keys it adds (PermitirFactura,
                // PermitirProforma, Datafono) are not in the CASH_MOBILE exclude list, so they
                // survive. Datafono is not selected from CfCashMobile, so the JSON is its only
                // source here.
                AppendCashMobileJsonFlags(details, configTpv);
                ExcludeDetailFields("CASH_MOBILE", details);

                list.Add(new ManualFollowUpRow
                {
                    SourceKey = numero,
                    Summary = descripcion,
                    Details = details
                });
            }

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    private async Task<ManualFollowUpSectionResult> ReadKdsAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfKDS", cancellationToken))
                return MissingTable(def, "Config");

            // There is no CodigoLocal filter, so KDS screens of every local are listed, grouped by
            // local.
            const string sql = """
                SELECT NumeroKDS, Descripcion, Tipo_KDS
                FROM dbo.CfKDS
                ORDER BY CodigoLocal, NumeroKDS
                """;

            var rows = await connection.QueryAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
            var list = new List<ManualFollowUpRow>();

            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object>)row;
                var numero = FormatValue(Get(dict, "NumeroKDS")) ?? "?";
                var descripcion = FormatValue(Get(dict, "Descripcion")) ?? $"KDS {numero}";
                var tipo = TryParseInt(FormatValue(Get(dict, "Tipo_KDS")));
                // Example: 3 gives "3 — Pase", 7 (no label) gives "7", and a null or non-integer
                // value gives "Desconocido".
                var tipoLabel = tipo is null
                    ? "Desconocido"
                    : TipoKdsLabels.TryGetValue(tipo.Value, out var label)
                        ? $"{tipo} — {label}"
                        : tipo.Value.ToString(CultureInfo.InvariantCulture);

                // Solo Tipo_KDS en la sección.
                var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Tipo_KDS"] = tipoLabel
                };

                list.Add(new ManualFollowUpRow
                {
                    SourceKey = numero,
                    Summary = descripcion,
                    Details = details
                });
            }

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    /// <summary>
    /// Builds alert and note rows from CfConfig. Per-terminal alerts come first, then the
    /// local-wide summaries for reservations, identification, liquidation, Z close and invoice
    /// series.
    /// </summary>
    private async Task<ManualFollowUpSectionResult> ReadCasosEspecialesAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfConfig", cancellationToken))
                return MissingTable(def, "Config");

            const string sql = """
                SELECT Terminal,
                       PermiteFactura,
                       PermiteProforma,
                       SerieFacturas,
                       SubSerieFacturas,
                       DisplayRemoto,
                       Balanza,
                       BalanzaCOM,
                       CajonInteligente,
                       Cajon_IP,
                       Datafono,
                       ForPagoDatafono,
                       LiquidaForma,
                       CierreZCambioDia,
                       EnlaceCover,
                       CoverRestaurante,
                       ImprimePropinaSugerida,
                       IdentificaCamarero
                FROM dbo.CfConfig
                WHERE CodigoLocal = @CodigoLocal
                ORDER BY Terminal
                """;

            var rows = (await connection.QueryAsync(new CommandDefinition(
                sql, new { CodigoLocal = profile.CodigoLocal }, cancellationToken: cancellationToken))).ToList();

            var list = new List<ManualFollowUpRow>();
            // With no terminals, the section is reported as found with a single note, and none of
            // the summaries below are produced.
            if (rows.Count == 0)
            {
                list.Add(Note("SIN_TPV", "No hay terminales en CfConfig para este local."));
                return Found(def, list);
            }

            var seriesFactura = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var subSeriesFactura = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tpvConLiquidacion = new List<string>();
            var algunCierreZCambioDia = false;
            int? codigoCover = null;
            string? codigoCoverTexto = null;

            var identificaPorCodigo = new Dictionary<int, List<string>>();

            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object>)row;
                var tpv = FormatValue(Get(dict, "Terminal")) ?? "?";

                // PermiteFactura and PermiteProforma alert when they are off. NULL counts as off,
                // so it alerts too.
                if (!IsTruthy(Get(dict, "PermiteFactura")))
                    list.Add(Alert($"TPV-{tpv}-FACTURA", $"TPV {tpv}: NO puede facturar", "PermiteFactura", "0"));

                if (!IsTruthy(Get(dict, "PermiteProforma")))
                    list.Add(Alert($"TPV-{tpv}-PROFORMA", $"TPV {tpv}: NO puede emitir proforma", "PermiteProforma", "0"));

                if (IsTruthy(Get(dict, "DisplayRemoto")))
                    list.Add(Alert($"TPV-{tpv}-DISPLAY", $"TPV {tpv}: tiene display remoto",
                        "DisplayRemoto", FormatValue(Get(dict, "DisplayRemoto"))));

                if (IsTruthy(Get(dict, "Balanza")))
                    list.Add(Alert($"TPV-{tpv}-BALANZA",
                        $"TPV {tpv}: tiene balanza" +
                        (string.IsNullOrWhiteSpace(FormatValue(Get(dict, "BalanzaCOM")))
                            ? string.Empty
                            : $" (COM {FormatValue(Get(dict, "BalanzaCOM"))})"),
                        "Balanza", FormatValue(Get(dict, "Balanza"))));

                if (IsTruthy(Get(dict, "CajonInteligente")))
                    list.Add(Alert($"TPV-{tpv}-CAJON",
                        $"TPV {tpv}: tiene cajón inteligente" +
                        (string.IsNullOrWhiteSpace(FormatValue(Get(dict, "Cajon_IP")))
                            ? string.Empty
                            : $" (IP {FormatValue(Get(dict, "Cajon_IP"))})"),
                        "CajonInteligente", FormatValue(Get(dict, "CajonInteligente"))));

                if (IsTruthy(Get(dict, "Datafono")))
                {
                    var pideProp = IsTruthy(Get(dict, "ImprimePropinaSugerida"));
                    list.Add(Alert($"TPV-{tpv}-DATAFONO",
                        $"TPV {tpv}: datáfono instalado" +
                        (pideProp ? " — pide/sugiere propina al cobrar" : " — sin propina configurada") +
                        (string.IsNullOrWhiteSpace(FormatValue(Get(dict, "ForPagoDatafono")))
                            ? string.Empty
                            : $"; forma pago datáfono={FormatValue(Get(dict, "ForPagoDatafono"))}"),
                        "Datafono", FormatValue(Get(dict, "Datafono"))));
                }

                var enlaceCover = TryParseInt(FormatValue(Get(dict, "EnlaceCover")));
                // Only the first terminal, in Terminal order, with a positive EnlaceCover sets the
                // reservation data. Later terminals are ignored even if they hold a different
                // value.
                if (enlaceCover is > 0 && codigoCover is null)
                {
                    codigoCover = enlaceCover;
                    codigoCoverTexto = FormatValue(Get(dict, "CoverRestaurante"));
                }

                var idCamarero = TryParseInt(FormatValue(Get(dict, "IdentificaCamarero")));
                // Terminals are grouped by identification code. Example: TPV 1 and TPV 3 with 1
                // and TPV 2 with 2 give two alerts, one listing "1, 3" and one listing "2".
                if (idCamarero is > 0)
                {
                    if (!identificaPorCodigo.TryGetValue(idCamarero.Value, out var terminales))
                    {
                        terminales = [];
                        identificaPorCodigo[idCamarero.Value] = terminales;
                    }

                    terminales.Add(tpv);
                }

                var serie = FormatValue(Get(dict, "SerieFacturas"));
                var subSerie = FormatValue(Get(dict, "SubSerieFacturas"));
                // Series are compared case-insensitively, so "A" and "a" count as one series.
                if (!string.IsNullOrWhiteSpace(serie)) seriesFactura.Add(serie);
                if (!string.IsNullOrWhiteSpace(subSerie)) subSeriesFactura.Add(subSerie);

                if (IsTruthy(Get(dict, "LiquidaForma")))
                    tpvConLiquidacion.Add(tpv);

                if (IsTruthy(Get(dict, "CierreZCambioDia")))
                    algunCierreZCambioDia = true;
            }

            if (codigoCover is > 0)
            {
                var tipoCover = codigoCover.Value switch
                {
                    1 => "tipo 1",
                    2 => "tipo 2",
                    3 => "Cover",
                    _ => $"tipo {codigoCover.Value}"
                };

                var coverNombre = string.IsNullOrWhiteSpace(codigoCoverTexto)
                    ? string.Empty
                    : $"; CoverRestaurante={codigoCoverTexto}";

                list.Add(Alert("RESERVAS",
                    $"Reservas activas en el sistema ({tipoCover}, EnlaceCover={codigoCover.Value}){coverNombre}",
                    "EnlaceCover", codigoCover.Value.ToString(CultureInfo.InvariantCulture)));
            }

            // Codes are emitted in ascending order so the output is stable between runs.
            foreach (var (codigoIdentifica, terminales) in identificaPorCodigo.OrderBy(kv => kv.Key))
            {
                var tipo = codigoIdentifica switch
                {
                    1 => "huella",
                    2 => "tarjeta Orderman",
                    3 => "presencia",
                    _ => $"código {codigoIdentifica}"
                };

                var terminalesTexto = string.Join(", ",
                    terminales.OrderBy(t => t, StringComparer.OrdinalIgnoreCase));

                list.Add(Alert($"IDENTIFICACION-{codigoIdentifica}",
                    $"Identificación por {tipo} (IdentificaCamarero={codigoIdentifica}) activa en TPV: {terminalesTexto}",
                    "IdentificaCamarero", $"{codigoIdentifica}|{terminalesTexto}"));
            }

            if (tpvConLiquidacion.Count > 0)
            {
                var tpvs = string.Join(", ", tpvConLiquidacion.OrderBy(t => t, StringComparer.OrdinalIgnoreCase));
                list.Add(Alert("LIQUIDACION", $"Liquidación activa en TPV: {tpvs}",
                    "LiquidaForma", tpvs));
            }
            else
            {
                // A LIQUIDACION row is always added, either as an alert or as an informational
                // note.
                list.Add(Note("LIQUIDACION",
                    "Ningún TPV usa liquidación (LiquidaForma = 0); cierre estándar.",
                    "LiquidaForma=0"));
            }

            if (algunCierreZCambioDia)
            {
                list.Add(Alert("CIERRE-Z", "Hay TPV(s) con CierreZCambioDia activo.",
                    "CierreZCambioDia", "1"));
            }

            // Only a mix of series raises an alert. A single series is noted as info, and no
            // series adds nothing.
            if (seriesFactura.Count > 1)
            {
                list.Add(Alert("SERIES-FACTURA",
                    "Series de factura DIFERENTES entre TPV: " + string.Join(", ", seriesFactura.OrderBy(s => s)),
                    "SerieFacturas", string.Join("|", seriesFactura.OrderBy(s => s))));
            }
            else if (seriesFactura.Count == 1)
            {
                list.Add(Note("SERIES-FACTURA",
                    $"Serie de facturas única en el local: {seriesFactura.First()}",
                    $"SerieFacturas={seriesFactura.First()}"));
            }

            // Unlike series, a single sub-series adds no row.
            if (subSeriesFactura.Count > 1)
            {
                list.Add(Alert("SUBSERIES-FACTURA",
                    "SubSeries de factura DIFERENTES entre TPV: " + string.Join(", ", subSeriesFactura.OrderBy(s => s)),
                    "SubSerieFacturas", string.Join("|", subSeriesFactura.OrderBy(s => s))));
            }

            if (list.Count == 0)
                list.Add(Note("OK", "Sin casos especiales destacados para este local."));

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    private async Task<ManualFollowUpSectionResult> ReadImpresorasFisicasAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, "CfImpreFisicas", cancellationToken))
                return MissingTable(def, "Config");

            const string sql = """
                SELECT f.Fisica,
                       f.Descripcion,
                       f.TipoConexion,
                       f.NombreConexion,
                       f.PuertoConexion,
                       f.Modelo,
                       c.Descripcion AS ModeloDescripcion,
                       f.Anagrama,
                       f.AnagramaPie,
                       f.MensajeCocina,
                       f.Zumbador
                FROM dbo.CfImpreFisicas f
                LEFT JOIN dbo.CfImpreCodigos c ON c.Modelo = f.Modelo
                ORDER BY f.Fisica
                """;

            var rows = await connection.QueryAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
            var list = new List<ManualFollowUpRow>();

            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object>)row;
                var fisica = FormatValue(Get(dict, "Fisica")) ?? "?";
                var descripcion = FormatValue(Get(dict, "Descripcion")) ?? $"Impresora {fisica}";
                var details = FormatImpresoraDetails(dict);

                list.Add(new ManualFollowUpRow
                {
                    SourceKey = fisica,
                    Summary = descripcion,
                    Details = details
                });
            }

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    /// <summary>
    /// Builds one line under the empty key. Example: TipoConexion=2, PuertoConexion=3, Anagrama=1
    /// gives "[Serie] [COM 3] [Anagrama Cab] [Imprime Cabecera]" plus the model text when present.
    /// </summary>
    private static Dictionary<string, string> FormatImpresoraDetails(IDictionary<string, object> dict)
    {
        var parts = new List<string>();

        var tipoConexion = TryParseInt(FormatValue(Get(dict, "TipoConexion")));
        switch (tipoConexion)
        {
            case 0:
                break;
            case 1:
            {
                parts.Add("[Windows]");
                var nombre = FormatValue(Get(dict, "NombreConexion"));
                if (!string.IsNullOrWhiteSpace(nombre))
                    parts.Add($"[{nombre.Trim()}]");
                break;
            }
            case 2:
            {
                parts.Add("[Serie]");
                var puerto = FormatValue(Get(dict, "PuertoConexion"));
                if (!string.IsNullOrWhiteSpace(puerto))
                    parts.Add($"[COM {puerto.Trim()}]");
                break;
            }
            case 3:
                parts.Add("[KDS]");
                break;
            default:
                // Null, zero or negative connection types add nothing, and other positive values
                // are shown raw.
                if (tipoConexion is > 0)
                    parts.Add($"[TipoConexion={tipoConexion}]");
                break;
        }

        var modeloDesc = FormatValue(Get(dict, "ModeloDescripcion"));
        if (!string.IsNullOrWhiteSpace(modeloDesc))
            parts.Add($"[{modeloDesc.Trim()}]");

        if (IsTruthy(Get(dict, "Anagrama")))
        {
            parts.Add("[Anagrama Cab]");
            parts.Add("[Imprime Cabecera]");
        }

        if (IsTruthy(Get(dict, "AnagramaPie")))
            parts.Add("[Anagrama Pie]");

        if (IsTruthy(Get(dict, "MensajeCocina")))
            parts.Add("[Mensaje Cocina]");

        if (IsTruthy(Get(dict, "Zumbador")))
            parts.Add("[Zumbador]");

        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A printer with nothing to show gets an empty details dictionary, not an empty string.
        if (parts.Count > 0)
            details[string.Empty] = string.Join(" ", parts);

        return details;
    }

    private async Task<ManualFollowUpSectionResult> ReadGenericSectionAsync(
        MigrationProfile profile,
        ManualChecklistSectionCatalog.Definition def,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = def.InConfigDatabase
                ? SqlConnectionFactory.CreateConfigConnection(profile)
                : SqlConnectionFactory.CreateDatosConnection(profile);

            await connection.OpenAsync(cancellationToken);

            if (!await TableExistsAsync(connection, def.SourceTable, cancellationToken))
                return MissingTable(def, def.InConfigDatabase ? "Config" : "Datos");

            var columns = await GetColumnNamesAsync(connection, def.SourceTable, cancellationToken);
            var selectColumns = columns.Where(c => !SensitiveColumns.Contains(c)).ToList();

            if (selectColumns.Count == 0)
            {
                return new ManualFollowUpSectionResult
                {
                    SectionCode = def.Code,
                    SourceTable = def.SourceTable,
                    InConfigDatabase = def.InConfigDatabase,
                    TableFound = true,
                    Error = "La tabla no tiene columnas legibles (todas sensibles o vacía).",
                    Rows = []
                };
            }

            // The check runs against all columns, not just the readable ones. A table with
            // CodigoLocal is filtered to the profile's local; any other table returns rows of
            // every local.
            var hasCodigoLocal = columns.Any(c => c.Equals("CodigoLocal", StringComparison.OrdinalIgnoreCase));
            // Column names come from INFORMATION_SCHEMA and are bracket-quoted with "]" doubled,
            // e.g. a]b becomes [a]]b]. Sensitive columns are already filtered out here, so they
            // are never selected.
            var selectList = string.Join(", ", selectColumns.Select(c => $"[{c.Replace("]", "]]")}]"));
            // This gets the readable columns only, so a sensitive column can never end up in ORDER
            // BY.
            var orderBy = ResolveOrderBy(def.Code, selectColumns);
            // The table name gets the same "]" doubling, because it is spliced into the SQL text
            // instead of being passed as a parameter.
            var tableName = def.SourceTable.Replace("]", "]]");

            // TOP (500) caps every generic section at 500 rows. Without ORDER BY, which 500 come
            // back is up to the server.
            string sql = hasCodigoLocal
                ? $"""
                   SELECT TOP (500) {selectList}
                   FROM dbo.[{tableName}]
                   WHERE CodigoLocal = @CodigoLocal
                   {orderBy}
                   """
                : $"""
                   SELECT TOP (500) {selectList}
                   FROM dbo.[{tableName}]
                   {orderBy}
                   """;

            var rows = await connection.QueryAsync(new CommandDefinition(
                sql, new { CodigoLocal = profile.CodigoLocal }, cancellationToken: cancellationToken));

            // Dapper buffers by default, so Count() walks an in-memory list and does not run the
            // query again.
            var list = new List<ManualFollowUpRow>(rows.Count());
            var index = 0;

            foreach (var row in rows)
            {
                // The index goes up before the skip, so row-N and Registro N keep the 1-based
                // position in the result even when a row is skipped.
                index++;
                // Dapper's dynamic rows implement IDictionary<string, object>. Anything that does
                // not is skipped rather than failing the section.
                if (row is not IDictionary<string, object> dict)
                    continue;

                var details = ToDetails(dict);
                // The key and summary are built before ExcludeDetailFields and the per-section
                // trimming. Columns such as Codigo, which FORMAS_COBRO later drops, can still
                // serve as the row key and label.
                var sourceKey = BuildSourceKey(details, index);
                var summary = BuildSummary(details, index);
                ExcludeDetailFields(def.Code, details);

                // Section-specific shaping runs after exclusion. FORMAS_COBRO collapses to flag
                // pills, PROCESOS keeps only Mail and PROMOCION keeps only Descuento and Familias.
                if (def.Code == "FORMAS_COBRO")
                    FormatFormasCobroDetails(details);
                else if (def.Code == "PROCESOS")
                    KeepOnlyDetailFields(details, "Mail");
                else if (def.Code == "PROMOCION")
                    KeepOnlyDetailFields(details, "Descuento", "Familias");

                list.Add(new ManualFollowUpRow
                {
                    SourceKey = sourceKey,
                    Summary = summary,
                    Details = details
                });
            }

            return Found(def, list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failed(def, ex);
        }
    }

    /// <summary>
    /// Collapses a TPV row into one line under the empty key. Example: SerieFacturas=A,
    /// PermiteFactura=0, Balanza=1, DisplayRemoto=0 gives "Serie Facturas = A [NO Permite Factura]
    /// [Balanza]". The series and the negative permits come first, then the active columns in the
    /// order the dictionary lists them.
    /// </summary>
    private static void FormatTpvDetails(IDictionary<string, string> details)
    {
        details.Remove("Terminal");

        var parts = new List<string>();

        if (details.TryGetValue("SerieFacturas", out var serie) && !string.IsNullOrWhiteSpace(serie))
            parts.Add($"Serie Facturas = {serie.Trim()}");

        if (details.TryGetValue("SubSerieFacturas", out var subSerie) && !string.IsNullOrWhiteSpace(subSerie))
            parts.Add($"SubSerie Facturas = {subSerie.Trim()}");

        if (details.TryGetValue("PermiteFactura", out var permiteFactura) && !IsActiveTpvDetailValue(permiteFactura))
            parts.Add("[NO Permite Factura]");

        if (details.TryGetValue("PermiteProforma", out var permiteProforma) && !IsActiveTpvDetailValue(permiteProforma))
            parts.Add("[NO Permite Proforma]");

        // These four are removed before the loop below, so they are not listed a second time as
        // plain "[Column]" pills.
        details.Remove("SerieFacturas");
        details.Remove("SubSerieFacturas");
        details.Remove("PermiteFactura");
        details.Remove("PermiteProforma");

        // Solo valores activos (true / 1 / N distinto de 0).
        foreach (var (column, value) in details.ToList())
        {
            if (!IsActiveTpvDetailValue(value))
                continue;

            parts.Add($"[{column}]");
        }

        // When nothing is active, details ends up empty rather than holding an empty string.
        details.Clear();
        if (parts.Count > 0)
            details[string.Empty] = string.Join(" ", parts);
    }

    /// <summary>Valores que cuentan como activo en secciones de solo lectura (TPV).</summary>
    private static bool IsActiveTpvDetailValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (value.Equals("0", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("N", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Valores numéricos: 0 = inactivo.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numeric))
            return numeric != 0m;

        return true;
    }

    /// <summary>
    /// Flags activos como "[Efectivo] [Tarjeta]".
    /// </summary>
    private static void FormatFormasCobroDetails(IDictionary<string, string> details)
    {
        var activePills = FormasCobroTypeFlags
            .Where(flag => details.TryGetValue(flag, out var value) && IsTruthyString(value))
            .Select(flag => $"[{flag}]")
            .ToList();

        details.Clear();
        if (activePills.Count > 0)
            details[string.Empty] = string.Join(" ", activePills);
    }

    private static void KeepOnlyDetailFields(IDictionary<string, string> details, params string[] keep)
    {
        var keepSet = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var key in details.Keys.ToList())
        {
            if (!keepSet.Contains(key))
                details.Remove(key);
        }
    }

    /// <summary>
    /// This is stricter than IsTruthy. Only 1, true, S or Y, in any case, count as true, so "2" or
    /// "-1" are false here.
    /// </summary>
    private static bool IsTruthyString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("S", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Y", StringComparison.OrdinalIgnoreCase);
    }

    private static void ExcludeDetailFields(string sectionCode, IDictionary<string, string> details)
    {
        string[] exclude = sectionCode switch
        {
            "FORMAS_COBRO" => ["CodigoLocal", "Codigo", "Imagen"],
            "ZONAS_FAC" => ["CodigoLocal", "FEdit"],
            "TPV" => ["CajonInteligente", "LiquidaForma", "Liquidacion", "ImprimePropinaSugerida", "EnlaceCover", "ForPagoDatafono"],
            "CASH_MOBILE" => ["IDTerminal", "Terminal", "Licencia", "CodigoLocal", "SerieFacturas", "TipoConexion"],
            "KDS" => ["CodigoLocal"],
            _ => []
        };

        foreach (var key in exclude)
            details.Remove(key);
    }

    /// <summary>
    /// Only text starting with '{' is parsed, and JSON that fails to parse leaves details
    /// unchanged.
    /// </summary>
    private static void AppendCashMobileJsonFlags(IDictionary<string, string> details, string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson) || configJson[0] != '{')
            return;

        try
        {
            using var doc = JsonDocument.Parse(configJson);
            var root = doc.RootElement;

            CopyJsonBool(root, details, "PermitirFactura");
            CopyJsonBool(root, details, "PermitirProforma");

            if (root.TryGetProperty("Datafono", out var datafono))
                details["Datafono"] = datafono.ToString();
        }
        catch (JsonException)
        {
            // JSON no estándar; se deja sin deducir.
        }
    }

    private static void CopyJsonBool(JsonElement root, IDictionary<string, string> details, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return;

        // JSON booleans become "Sí"/"No", and any other kind is copied as its raw text.
        details[name] = value.ValueKind switch
        {
            JsonValueKind.True => "Sí",
            JsonValueKind.False => "No",
            _ => value.ToString()
        };
    }

    /// <summary>
    /// An empty string leaves the query without ORDER BY. The ordering column is only used when it
    /// is among the readable columns.
    /// </summary>
    private static string? ResolveOrderBy(string sectionCode, IReadOnlyList<string> columns)
    {
        bool Has(IReadOnlyList<string> cols, string name) =>
            cols.Any(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));

        return sectionCode switch
        {
            "ZONAS_FAC" when Has(columns, "Zona") => "ORDER BY [Zona]",
            "PROMOCION" when Has(columns, "Codigo") => "ORDER BY [Codigo]",
            "CENTRO_VENTA" when Has(columns, "Codigo") => "ORDER BY [Codigo]",
            "PROCESOS" when Has(columns, "Codigo") => "ORDER BY [Codigo]",
            "FORMAS_COBRO" when Has(columns, "Codigo") => "ORDER BY [Codigo]",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Logs the exception and reports the section with its message. TableFound is false here even
    /// if the table exists.
    /// </summary>
    private ManualFollowUpSectionResult Failed(
        ManualChecklistSectionCatalog.Definition def,
        Exception ex)
    {
        _logger.LogWarning(ex, "No se pudo leer sección checklist {Code} ({Table})", def.Code, def.SourceTable);
        return new ManualFollowUpSectionResult
        {
            SectionCode = def.Code,
            SourceTable = def.SourceTable,
            InConfigDatabase = def.InConfigDatabase,
            TableFound = false,
            Error = ex.Message
        };
    }

    /// <summary>
    /// The database label is only used in the message, e.g. "Tabla dbo.CfKDS no existe en Config."
    /// </summary>
    private static ManualFollowUpSectionResult MissingTable(
        ManualChecklistSectionCatalog.Definition def,
        string database)
    {
        return new ManualFollowUpSectionResult
        {
            SectionCode = def.Code,
            SourceTable = def.SourceTable,
            InConfigDatabase = def.InConfigDatabase,
            TableFound = false,
            Error = $"Tabla dbo.{def.SourceTable} no existe en {database}."
        };
    }

    /// <summary>
    /// TableFound is true even when Rows is empty.
    /// </summary>
    private static ManualFollowUpSectionResult Found(
        ManualChecklistSectionCatalog.Definition def,
        IReadOnlyList<ManualFollowUpRow> rows)
    {
        return new ManualFollowUpSectionResult
        {
            SectionCode = def.Code,
            SourceTable = def.SourceTable,
            InConfigDatabase = def.InConfigDatabase,
            TableFound = true,
            Rows = rows
        };
    }

    /// <summary>
    /// Every alert carries exactly two details: the source column with its value, and Severidad set
    /// to "Atención".
    /// </summary>
    private static ManualFollowUpRow Alert(string key, string summary, string detailKey, string detailValue)
    {
        return new ManualFollowUpRow
        {
            SourceKey = key,
            Summary = summary,
            Details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [detailKey] = detailValue,
                ["Severidad"] = "Atención"
            }
        };
    }

    /// <summary>
    /// Notes carry an Info detail and Severidad set to "Info", which lets consumers tell notes from
    /// alerts.
    /// </summary>
    private static ManualFollowUpRow Note(string key, string summary, string? detail = null)
    {
        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Info"] = detail,
            ["Severidad"] = "Info"
        };

        return new ManualFollowUpRow
        {
            SourceKey = key,
            Summary = summary,
            Details = details
        };
    }

    /// <summary>
    /// Sensitive columns are dropped a second time here, because the fixed queries and joined rows
    /// bypass the column filter used by the generic section.
    /// </summary>
    private static Dictionary<string, string> ToDetails(IDictionary<string, object> dict)
    {
        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in dict)
        {
            if (SensitiveColumns.Contains(kv.Key))
                continue;

            details[kv.Key] = FormatValue(kv.Value);
        }

        return details;
    }

    private static object? Get(IDictionary<string, object> dict, string key)
    {
        return dict.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Only the dbo schema is checked, which matches the dbo-qualified names in every query here.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        SqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT CASE WHEN EXISTS (
                SELECT 1
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = N'dbo' AND TABLE_NAME = @Table
            ) THEN 1 ELSE 0 END
            """;

        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql, new { Table = table }, cancellationToken: cancellationToken)) == 1;
    }

    /// <summary>
    /// Column names come back in table order, so the generic SELECT list keeps that order.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetColumnNamesAsync(
        SqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT COLUMN_NAME
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_SCHEMA = N'dbo' AND TABLE_NAME = @Table
            ORDER BY ORDINAL_POSITION
            """;

        return (await connection.QueryAsync<string>(new CommandDefinition(
            sql, new { Table = table }, cancellationToken: cancellationToken))).ToList();
    }

    /// <summary>
    /// Falls back to row-N, where N is the 1-based position, when no preferred key column has a
    /// value.
    /// </summary>
    private static string BuildSourceKey(IReadOnlyDictionary<string, string> details, int index)
    {
        foreach (var col in PreferredKeyColumns)
        {
            if (details.TryGetValue(col, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        return $"row-{index}";
    }

    /// <summary>
    /// Example: Codigo=3 and Descripcion=Terraza give "3 — Terraza". With only one of the two you
    /// get that value alone, and with neither you get "Registro N".
    /// </summary>
    private static string BuildSummary(IReadOnlyDictionary<string, string> details, int index)
    {
        string? key = null;
        foreach (var col in PreferredKeyColumns)
        {
            if (details.TryGetValue(col, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                key = value;
                break;
            }
        }

        string? desc = null;
        foreach (var col in PreferredSummaryColumns)
        {
            if (details.TryGetValue(col, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                desc = value;
                break;
            }
        }

        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(desc))
            return $"{key} — {desc}";

        return desc ?? key ?? $"Registro {index}";
    }

    /// <summary>
    /// Works on raw database values. Null and DBNull are false, numbers are true when non-zero, and
    /// strings are true unless blank, "0", "false" or "N". A string like "0.0" is therefore true.
    /// Types not listed and not IConvertible count as true.
    /// </summary>
    private static bool IsTruthy(object? value)
    {
        if (value is null || value is DBNull)
            return false;

        return value switch
        {
            bool b => b,
            byte b => b != 0,
            short s => s != 0,
            int i => i != 0,
            long l => l != 0,
            decimal d => d != 0m,
            float f => Math.Abs(f) > float.Epsilon,
            double d => Math.Abs(d) > double.Epsilon,
            string s => !string.IsNullOrWhiteSpace(s) &&
                        !s.Equals("0", StringComparison.OrdinalIgnoreCase) &&
                        !s.Equals("false", StringComparison.OrdinalIgnoreCase) &&
                        !s.Equals("N", StringComparison.OrdinalIgnoreCase),
            IConvertible conv => Convert.ToDecimal(conv, CultureInfo.InvariantCulture) != 0m,
            _ => true
        };
    }

    /// <summary>
    /// Only plain integer text parses. "3" gives 3, while "3.0", "" or null give null.
    /// </summary>
    private static int? TryParseInt(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static int? TryReadCodigoLocalFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json[0] is not ('[' or '{'))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("CodigoLocal", out var prop) && prop.TryGetInt32(out var value))
                return value;
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Null and DBNull give null so callers can fall back with ??. Bools become "1"/"0", which the
    /// string checks above treat as active/inactive. Binary columns are replaced by "[binario]",
    /// and numbers and dates use the invariant culture so the output does not depend on the machine
    /// locale.
    /// </summary>
    private static string? FormatValue(object? value)
    {
        if (value is null || value is DBNull)
            return null;

        return value switch
        {
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            byte[] => "[binario]",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }
}

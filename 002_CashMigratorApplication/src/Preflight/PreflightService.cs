/*
 * Runs the connection checks for one migration profile and folds their results into a single
 * PreflightResult. RunSqlAsync tests the Datos and Config databases, RunApiAsync tests the
 * back-office API, and RunAsync does both in that order. Each method copies out of the
 * per-connection results the lists and client fields the screen needs. It also attaches selection
 * notes when a code stored in the profile is missing from a list just loaded. The class keeps no
 * state between calls apart from the two injected services.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;

namespace CashMigrator.Application.Preflight;

/// <summary>
/// Connection tests of the Connection screen: the two SQL databases and the back-office API,
/// combined into one <see cref="PreflightResult"/>.
/// </summary>
public sealed class PreflightService
{
    private readonly ISqlPreflightService _sqlPreflight;
    private readonly IGartatroPreflightService _apiPreflight;

    public PreflightService(ISqlPreflightService sqlPreflight, IGartatroPreflightService apiPreflight)
    {
        _sqlPreflight = sqlPreflight;
        _apiPreflight = apiPreflight;
    }

    /// <summary>
    /// Sets only the SQL-side fields of the result; the API fields are not assigned here.
    /// </summary>
    public async Task<PreflightResult> RunSqlAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        // Both SQL tests run through TestSqlAsync, so this method and RunAsync test the databases
        // in the same order.
        var (datos, config) = await TestSqlAsync(profile, cancellationToken);
        return new PreflightResult
        {
            SqlDatos = datos,
            SqlConfig = config,
            CodigosLocal = datos.CodigosLocal,
            CodigoCliente = config.CodigoCliente,
            NombreCliente = config.NombreCliente,
            SelectionNotes = JoinNotes(LocalNote(profile, datos)),
        };
    }

    /// <summary>
    /// Sets only the API-side fields; the SQL databases are not contacted.
    /// </summary>
    public async Task<PreflightResult> RunApiAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        var api = await _apiPreflight.TestApiAsync(profile, cancellationToken);
        return new PreflightResult
        {
            JalvoTix = api,
            Empresas = api.Empresas,
            Restaurantes = api.Restaurantes,
            GartatroVersion = api.GartatroVersion,
            SelectionNotes = JoinNotes(DestinoNotes(profile, api)),
        };
    }

    /// <summary>
    /// Runs the SQL checks and then the API check; a failing SQL check does not skip the API one.
    /// </summary>
    public async Task<PreflightResult> RunAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        var (datos, config) = await TestSqlAsync(profile, cancellationToken);
        // The SQL results are not inspected before this call, so a failed SQL test still leads to
        // the API test.
        var api = await _apiPreflight.TestApiAsync(profile, cancellationToken);
        return new PreflightResult
        {
            SqlDatos = datos,
            SqlConfig = config,
            JalvoTix = api,
            CodigosLocal = datos.CodigosLocal,
            Empresas = api.Empresas,
            Restaurantes = api.Restaurantes,
            CodigoCliente = config.CodigoCliente,
            NombreCliente = config.NombreCliente,
            GartatroVersion = api.GartatroVersion,
            SelectionNotes = JoinNotes(new[] { LocalNote(profile, datos) }.Concat(DestinoNotes(profile, api)).ToArray()),
        };
    }

    private async Task<(ConnectionTestResult Datos, ConnectionTestResult Config)> TestSqlAsync(
        MigrationProfile profile,
        CancellationToken cancellationToken)
    {
        // Datos is tested first and Config after it; Config is still tested when the Datos result
        // reports failure.
        var datos = await _sqlPreflight.TestDatosAsync(profile, cancellationToken);
        var config = await _sqlPreflight.TestConfigAsync(profile, cancellationToken);
        return (datos, config);
    }

    /// <summary>
    /// Notes a stored CodigoLocal that the loaded list does not hold, since the combo will then
    /// select another one.
    /// </summary>
    private static string? LocalNote(MigrationProfile profile, ConnectionTestResult datos)
    {
        // No note when the test failed, when the list is empty because there is nothing to pick
        // from, or when the stored code is in the list.
        if (!datos.Success || datos.CodigosLocal.Count == 0 || datos.CodigosLocal.Any(l => l.Code == profile.CodigoLocal))
        {
            return null;
        }

        // A positive stored code is named in the note. For example, 12 against a list {3, 5} gives
        // the "no figura" message, while zero or a negative value gives the generic prompt.
        return profile.CodigoLocal > 0
            ? $"El CodigoLocal {profile.CodigoLocal} no figura en Datos; seleccione uno de la lista."
            : "Seleccione un CodigoLocal de la lista.";
    }

    private static string?[] DestinoNotes(MigrationProfile profile, ConnectionTestResult api)
    {
        // A failed API test yields no notes, so RunAsync then carries only the local note.
        if (!api.Success)
        {
            return Array.Empty<string?>();
        }

        // All() on a non-empty list means the stored Empresa matched none of the entries; an empty
        // list produces no note.
        var empresa = api.Empresas.Count > 0 && api.Empresas.All(e => e.Code != profile.GartatroEmpresa)
            ? $"La Empresa {profile.GartatroEmpresa} no figura en Gartatro; seleccione una de la lista."
            : null;
        var restaurante = api.Restaurantes.Count > 0 && api.Restaurantes.All(r => r.Code != profile.GartatroRestaurante)
            ? $"El Restaurante {profile.GartatroRestaurante} no figura en Gartatro; seleccione uno de la lista."
            : null;
        // Either slot may be null; JoinNotes drops those.
        return new[] { empresa, restaurante };
    }

    private static string? JoinNotes(params string?[] notes)
    {
        // Null, empty and whitespace-only notes are discarded. For example, [null, "A", "B"]
        // leaves "A" and "B", which are joined as "A B".
        var present = notes.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        // Returns null rather than an empty string when no note remains.
        return present.Count == 0 ? null : string.Join(" ", present);
    }
}

using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Dapper;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.SqlServer;

/// <summary>
/// Connection tests for Datos and Config. Like the API test, it never throws: any failure becomes
/// a failed result whose message carries the provider's reason.
/// </summary>
public sealed class SqlPreflightService : ISqlPreflightService
{
    private readonly ILogger<SqlPreflightService> _logger;

    public SqlPreflightService(ILogger<SqlPreflightService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Lists the store codes of Cab_Empresa. An empty list is still a successful connection.
    /// </summary>
    public async Task<ConnectionTestResult> TestDatosAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateDatosConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT CodigoLocal AS Code, ISNULL(Nombre, N'') AS Name
                FROM dbo.Cab_Empresa
                ORDER BY CodigoLocal
                """;

            var locales = (await connection.QueryAsync<NamedCode>(new CommandDefinition(
                sql, cancellationToken: cancellationToken))).ToList();

            return new ConnectionTestResult
            {
                Success = true,
                Message = $"Conexión a {profile.DatosDatabase} correcta.",
                Details = $"{locales.Count} código(s) de local en Cab_Empresa",
                CodigosLocal = locales
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error conectando a {Database}", profile.DatosDatabase);
            return ConnectionTestResult.Fail($"No se pudo conectar a {profile.DatosDatabase}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the client from CfConfig, the chosen store's row first. Before a store is chosen
    /// (CodigoLocal 0) the lowest store's row is taken.
    /// </summary>
    public async Task<ConnectionTestResult> TestConfigAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var connection = SqlConnectionFactory.CreateConfigConnection(profile);
            await connection.OpenAsync(cancellationToken);

            const string sql = """
                SELECT TOP (1) CodigoCliente, NombreCliente
                FROM dbo.CfConfig
                ORDER BY CASE WHEN CodigoLocal = @CodigoLocal THEN 0 ELSE 1 END, CodigoLocal, Terminal
                """;

            var cliente = await connection.QueryFirstOrDefaultAsync<(int? CodigoCliente, string? NombreCliente)>(new CommandDefinition(
                sql, new { profile.CodigoLocal }, cancellationToken: cancellationToken));

            return ConnectionTestResult.Ok(
                $"Conexión a {profile.ConfigDatabase} correcta.",
                cliente.CodigoCliente is null ? null : $"Cliente {cliente.CodigoCliente} — {cliente.NombreCliente?.Trim()}",
                cliente.CodigoCliente,
                string.IsNullOrWhiteSpace(cliente.NombreCliente) ? null : cliente.NombreCliente!.Trim());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error conectando a {Database}", profile.ConfigDatabase);
            return ConnectionTestResult.Fail($"No se pudo conectar a {profile.ConfigDatabase}: {ex.Message}");
        }
    }
}

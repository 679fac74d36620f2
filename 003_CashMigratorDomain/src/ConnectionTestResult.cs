/*
 * Carries the outcome of a connection test: a success flag, message and details, lists of local,
 * company and restaurant codes, and client and version data. Ok and Fail are the two factories.
 */
using System;
using System.Collections.Generic;

namespace CashMigrator.Domain;

public sealed class ConnectionTestResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? Details { get; init; }

    public IReadOnlyList<NamedCode> CodigosLocal { get; init; } = Array.Empty<NamedCode>();

    public IReadOnlyList<NamedCode> Empresas { get; init; } = Array.Empty<NamedCode>();

    public IReadOnlyList<NamedCode> Restaurantes { get; init; } = Array.Empty<NamedCode>();

    /// <summary>Código de cliente en Gartatro: debería coincidir con Cash <c>Codigo_Cliente</c>.</summary>
    public int? CodigoCliente { get; init; }

    public string? NombreCliente { get; init; }

    public string? GartatroVersion { get; init; }

    /// <summary>
    /// Sets only the message, details and client fields; the code lists stay empty and
    /// GartatroVersion stays null.
    /// </summary>
    public static ConnectionTestResult Ok(string message, string? details = null, int? codigoCliente = null, string? nombreCliente = null) =>
        new()
        {
            Success = true,
            Message = message,
            Details = details,
            CodigoCliente = codigoCliente,
            NombreCliente = nombreCliente
        };

    /// <summary>
    /// Leaves the client fields null and the code lists empty.
    /// </summary>
    public static ConnectionTestResult Fail(string message, string? details = null) =>
        new()
        {
            Success = false,
            Message = message,
            Details = details
        };
}

/*
 * Checks that a migration profile can reach the Gartatro API. It first checks the base URL and
 * key, then reads the Empresa list, the Restaurante list and the version, in that order, through
 * the shared API client. The private helpers parse each JSON body leniently, accepting either case
 * of property name and numbers sent as strings. The two lists become code/name pairs, with each
 * restaurant carrying its Empresa code as parent, and are returned in a ConnectionTestResult with
 * a summary line. Any failure along the way returns a failed result instead of throwing.
 */
using System.Text.Json;
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.JalvoTix;

public sealed class GartatroPreflightService : IGartatroPreflightService
{
    private readonly IJalvoTixClient _apiClient;
    private readonly ILogger<GartatroPreflightService> _logger;

    public GartatroPreflightService(IJalvoTixClient apiClient, ILogger<GartatroPreflightService> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Both profile fields are checked before any request, so a blank URL or key fails at once
    /// without network traffic.
    /// </summary>
    public async Task<ConnectionTestResult> TestApiAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.GartatroBaseUrl))
        {
            return ConnectionTestResult.Fail("URL base de Gartatro no configurada.");
        }

        if (string.IsNullOrWhiteSpace(profile.JalvoTixKey))
        {
            return ConnectionTestResult.Fail("API key de Gartatro no configurada.");
        }

        try
        {
            var empresasResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                "/api/ElementoGestion/Empresa/all?limit=0",
                cancellationToken: cancellationToken);

            // 401 and 403 are tested before the general success check so that a rejected key gets
            // its own message instead of the generic listing failure.
            if (empresasResponse.StatusCode is 401 or 403)
            {
                return ConnectionTestResult.Fail("API key rechazada por Gartatro.", $"HTTP {empresasResponse.StatusCode}");
            }

            if (!empresasResponse.IsSuccessStatusCode)
            {
                return ConnectionTestResult.Fail(
                    "No se pudo leer el listado de Empresas en Gartatro.",
                    $"HTTP {empresasResponse.StatusCode}");
            }

            var empresas = TryParseNamedEntityList(empresasResponse.Body, includeEmpresa: false);
            // An empty list here covers both a valid empty array and a body that would not parse,
            // so the start of the body is returned as detail.
            if (empresas.Count == 0)
            {
                return ConnectionTestResult.Fail(
                    "No se encontraron Empresas en Gartatro.",
                    Truncate(empresasResponse.Body));
            }

            var restaurantesResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                "/api/ElementoGestion/Restaurante/all?limit=0",
                cancellationToken: cancellationToken);

            if (restaurantesResponse.StatusCode is 401 or 403)
            {
                return ConnectionTestResult.Fail("API key rechazada por Gartatro.", $"HTTP {restaurantesResponse.StatusCode}");
            }

            if (!restaurantesResponse.IsSuccessStatusCode)
            {
                return ConnectionTestResult.Fail(
                    "No se pudo leer el listado de Restaurantes en Gartatro.",
                    $"HTTP {restaurantesResponse.StatusCode}");
            }

            // Unlike Empresas, an empty Restaurante list is not an error; the summary simply
            // reports zero restaurants.
            var restaurantes = TryParseNamedEntityList(restaurantesResponse.Body, includeEmpresa: true);

            string? version = null;
            var versionResponse = await _apiClient.SendAsync(
                profile,
                HttpMethod.Get,
                "/api/Sistema/Information/version",
                cancellationToken: cancellationToken);

            // The version is optional: a failed request only logs a warning and leaves it null,
            // which drops the version part from the details.
            if (versionResponse.IsSuccessStatusCode)
            {
                version = TryParseVersion(versionResponse.Body);
            }
            else
            {
                _logger.LogWarning("No se pudo leer la versión de Gartatro (HTTP {StatusCode})", versionResponse.StatusCode);
            }

            var empresaDatos = empresas.Select(e => new NamedCode
            {
                Code = e.Codigo,
                Name = e.Nombre
            }).ToList();

            var restauranteDatos = restaurantes.Select(r => new NamedCode
            {
                Code = r.Codigo,
                Name = r.Nombre,
                ParentCode = r.Empresa
            }).ToList();

            // With 2 empresas, 5 restaurantes and version 4.1 this gives "2 empresa(s), 5
            // restaurante(s); Versión 4.1".
            var details = $"{empresaDatos.Count} empresa(s), {restauranteDatos.Count} restaurante(s)"
                + (string.IsNullOrWhiteSpace(version) ? string.Empty : $"; Versión {version}");

            return new ConnectionTestResult
            {
                Success = true,
                Message = "Conexión a JalvoTix correcta.",
                Details = details,
                GartatroVersion = version,
                Empresas = empresaDatos,
                Restaurantes = restauranteDatos
            };
        }
        catch (Exception ex)
        {
            // Any exception is turned into a failed result with the exception message as detail,
            // including cancellation and timeouts raised by the client.
            _logger.LogWarning(ex, "Error conectando a JalvoTix");
            return ConnectionTestResult.Fail("No se pudo conectar a JalvoTix.", ex.Message);
        }
    }

    /// <summary>
    /// Accepts a bare JSON string, an object with one of four version keys, or anything else as raw
    /// text. For example, a JSON string "3.2" yields 3.2, and a body of 3.2 parses as a number,
    /// skips both branches and is returned as raw text.
    /// </summary>
    private static string? TryParseVersion(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        var trimmed = body.Trim();
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String)
            {
                var value = root.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                // The first key present wins even if its value is null, because ReadString then
                // returns an empty string rather than null, and the method returns null.
                var value = ReadString(root, "version")
                    ?? ReadString(root, "Version")
                    ?? ReadString(root, "VersionSoftware")
                    ?? ReadString(root, "versionSoftware");
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
        }
        catch (JsonException)
        {
            // fallback to raw response below
        }

        // Reached for invalid JSON and for roots that are neither string nor object; surrounding
        // quotes are stripped from the raw text.
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed.Trim('"');
    }

    /// <summary>
    /// A top-level array yields one entity per usable element, and any other root is tried as a
    /// single object. Malformed JSON throws at Parse, so the list stays empty rather than partial.
    /// </summary>
    private static IReadOnlyList<NamedEntity> TryParseNamedEntityList(string? json, bool includeEmpresa)
    {
        var results = new List<NamedEntity>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return results;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    var entity = TryParseNamedEntityElement(element, includeEmpresa);
                    if (entity is not null)
                    {
                        results.Add(entity);
                    }
                }

                return results;
            }

            var single = TryParseNamedEntityElement(root, includeEmpresa);
            if (single is not null)
            {
                results.Add(single);
            }
        }
        catch (JsonException)
        {
            // return empty list when payload cannot be parsed
        }

        return results;
    }

    private static NamedEntity? TryParseNamedEntityElement(JsonElement root, bool includeEmpresa)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Elements without a readable integer code are dropped. A missing or blank name becomes a
        // dash.
        var codigo = ReadInt(root, "codigo") ?? ReadInt(root, "Codigo");
        var nombre = ReadString(root, "nombre") ?? ReadString(root, "Nombre");
        if (codigo is null)
        {
            return null;
        }

        int? empresa = null;
        // Only restaurant parsing reads the Empresa code; for Empresas it stays null.
        if (includeEmpresa)
        {
            empresa = ReadInt(root, "empresa") ?? ReadInt(root, "Empresa");
        }

        return new NamedEntity(codigo.Value, string.IsNullOrWhiteSpace(nombre) ? "—" : nombre.Trim(), empresa);
    }

    private static int? ReadInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Numbers with a fraction, such as 3.5, or outside the Int32 range give null, as do
        // non-numeric strings; a string "12" gives 12.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Non-string values are returned as their JSON text, so a number 7 becomes "7" and a JSON
        // null becomes an empty string.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    private static string Truncate(string? value, int maxLength = 200)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // A 250-character body keeps its first 200 characters plus an ellipsis.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }

    /// <summary>
    /// Codigo and Nombre become Code and Name, and Empresa becomes ParentCode for restaurants.
    /// </summary>
    private sealed record NamedEntity(int Codigo, string Nombre, int? Empresa);
}

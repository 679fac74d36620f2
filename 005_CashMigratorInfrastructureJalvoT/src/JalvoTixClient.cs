/*
 * Sends one HTTP request to the Gartatro API for a profile and returns the status code and body,
 * without throwing on error statuses. It builds the URL from the profile's base URL and key, and
 * uses the named factory client so that the registered resilience handler applies. It logs the
 * method and path before the request and the status after it.
 */
using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Infrastructure.JalvoTix;

public sealed class JalvoTixClient : IJalvoTixClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<JalvoTixClient> _logger;

    public JalvoTixClient(IHttpClientFactory httpClientFactory, ILogger<JalvoTixClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<JalvoTixResponse> SendAsync(
        MigrationProfile profile,
        HttpMethod method,
        string relativePath,
        string? body = null,
        CancellationToken cancellationToken = default)
    {
        var client = _httpClientFactory.CreateClient(JalvoTixServiceCollectionExtensions.HttpClientName);
        // The timeout comes from the profile on every call. The resilience handler's own timeouts
        // are disabled, so this timeout bounds the whole request.
        client.Timeout = TimeSpan.FromSeconds(profile.HttpTimeoutSeconds);

        var baseUrl = profile.GartatroBaseUrl.TrimEnd('/');
        var path = relativePath.TrimStart('/');
        var separator = path.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        var url = $"{baseUrl}/{path}{separator}api_key={Uri.EscapeDataString(profile.JalvoTixKey)}";

        using var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(body))
        {
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        }

        // Dropping the query string keeps the API key out of the log lines.
        var pathForLog = path.Split('?')[0];
        if (!string.IsNullOrWhiteSpace(body))
        {
            _logger.LogInformation("JalvoTix {Method} {Path} body={Body}", method.Method, pathForLog, body);
        }
        else
        {
            _logger.LogInformation("JalvoTix {Method} {Path}", method.Method, pathForLog);
        }

        using var response = await client.SendAsync(request, cancellationToken);
        // The body is read whatever the status, and a non-success status is returned as a number,
        // not thrown.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogInformation(
            "JalvoTix {Method} {Path} → HTTP {StatusCode}",
            method.Method,
            pathForLog,
            (int)response.StatusCode);

        return new JalvoTixResponse
        {
            StatusCode = (int)response.StatusCode,
            Body = responseBody
        };
    }
}

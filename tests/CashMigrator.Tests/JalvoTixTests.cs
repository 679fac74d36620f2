/*
 * Tests the JalvoTix client and the Gartatro preflight service against an in-process back-office,
 * with logs written to a fresh temporary directory. Each test builds a profile that points at that
 * server with the right key unless a test overrides either one. The cases are a successful API
 * test, a rejected key, an unreachable server, a write whose log must not leak the key, and a slow
 * reply that must still arrive within the profile's timeout. Dispose releases the service provider
 * and the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Backoffice;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Logging;
using CashMigrator.Domain;
using CashMigrator.Infrastructure.JalvoTix;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Tests;

public sealed class JalvoTixTests : IDisposable
{
    /// <summary>
    /// The '&amp;' and '=' in the key are characters that need escaping in a query string.
    /// 'secreta' is the part the log test searches for.
    /// </summary>
    private const string Key = "clave&secreta=1";
    private readonly BackofficeServer _server = new(0, Key);
    /// <summary>
    /// A unique directory for each test instance, so the log test finds exactly one file.
    /// </summary>
    private readonly string _logDirectory = Path.Combine(Path.GetTempPath(), "cm-log-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;

    public JalvoTixTests()
    {
        _server.Start();
        // Only the file logger and the JalvoTix infrastructure are registered, so these tests
        // never reach SQL Server.
        _services = new ServiceCollection()
            .AddLogging(b => b.AddProvider(new AppDataFileLoggerProvider(_logDirectory)))
            .AddJalvoTixInfrastructure()
            .BuildServiceProvider();
    }

    private MigrationProfile Profile(string? key = null, string? baseUrl = null) => new()
    {
        GartatroBaseUrl = baseUrl ?? _server.BaseUrl + "ViewOffice",
        JalvoTixKey = key ?? Key
    };

    [Fact]
    public async Task Api_test_reads_empresas_restaurantes_and_version()
    {
        var result = await _services.GetRequiredService<IGartatroPreflightService>().TestApiAsync(Profile());

        Assert.True(result.Success, result.Message + " " + result.Details);
        Assert.Equal(1, Assert.Single(result.Empresas).Code);
        Assert.Equal(1, Assert.Single(result.Restaurantes).ParentCode);
        Assert.False(string.IsNullOrWhiteSpace(result.GartatroVersion));
    }

    [Fact]
    public async Task Api_test_reports_a_rejected_key()
    {
        var result = await _services.GetRequiredService<IGartatroPreflightService>().TestApiAsync(Profile(key: "otra"));

        Assert.False(result.Success);
        Assert.Equal("API key rechazada por Gartatro.", result.Message);
    }

    [Fact]
    public async Task Api_test_reports_an_unreachable_server()
    {
        // The port is read before the server stops, so the request goes to a port where nothing
        // listens.
        var closedPort = _server.Port;
        _server.Stop();

        var result = await _services.GetRequiredService<IGartatroPreflightService>()
            .TestApiAsync(Profile(baseUrl: $"http://127.0.0.1:{closedPort}/ViewOffice"));

        Assert.False(result.Success);
        Assert.StartsWith("No se pudo conectar", result.Message);
    }

    [Fact]
    public async Task Send_writes_and_reads_back_without_logging_the_key()
    {
        var client = _services.GetRequiredService<IJalvoTixClient>();

        var post = await client.SendAsync(Profile(), HttpMethod.Post, "/api/ElementoGestion/Familia/1/10", body: "{\"codigo\":10}");
        var get = await client.SendAsync(Profile(), HttpMethod.Get, "/api/ElementoGestion/Familia/1/10?x=1");

        Assert.Equal(201, post.StatusCode);
        Assert.True(get.IsSuccessStatusCode);
        Assert.Contains("\"codigo\":10", get.Body);
        var log = File.ReadAllText(Directory.GetFiles(_logDirectory).Single());
        // The logged path has no leading slash, and the body is logged in full.
        Assert.Contains("JalvoTix POST api/ElementoGestion/Familia/1/10 body={\"codigo\":10}", log);
        // The key must not appear anywhere in the log.
        Assert.DoesNotContain("secreta", log);
    }

    [Fact]
    public async Task Send_waits_for_a_reply_within_the_profile_timeout()
    {
        // A back-office that answers after 11 s: within the profile's 60 s, past the resilience
        // handler's 10 s per-attempt default.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Reads the request once without parsing it, waits 11 s, then sends a minimal HTTP reply
        // with Connection: close.
        var slowReply = Task.Run(async () =>
        {
            using var connection = await listener.AcceptTcpClientAsync();
            var stream = connection.GetStream();
            await stream.ReadAsync(new byte[8192], 0, 8192);
            await Task.Delay(TimeSpan.FromSeconds(11));
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}");
            await stream.WriteAsync(reply, 0, reply.Length);
        });

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var response = await _services.GetRequiredService<IJalvoTixClient>()
            .SendAsync(Profile(baseUrl: $"http://127.0.0.1:{port}/ViewOffice"), HttpMethod.Get, "/api/Version");
        // Awaiting the fake server here lets any failure inside it surface in the test.
        await slowReply;
        listener.Stop();

        Assert.Equal((200, "{}"), (response.StatusCode, response.Body));
    }

    public void Dispose()
    {
        _services.Dispose();
        _server.Dispose();
    }
}

using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Application.Inventory;
using CashMigrator.Application.Migration;
using CashMigrator.Application.Preflight;
using CashMigrator.Application.Probe;
using CashMigrator.Domain;

namespace CashMigrator.Tests;

[Collection("App")]
public sealed class ApplicationServicesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so each test starts with its own harness and a
    /// back-office that holds only its seed data.
    /// </summary>
    private readonly AppHarness _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Last_session_round_trips_with_secrets_protected()
    {
        var store = _app.Get<LastSessionStore>();
        var profile = _app.Profile();
        // The non-ASCII character and the space check that the key comes back unchanged after it
        // is protected and read again.
        profile.JalvoTixKey = "Clave API ñ";
        profile.Environment = MigrationEnvironment.Test;
        profile.FormatosDefinidos = FormatoDefinicionDefaults.Create();

        await store.SaveAsync(profile);
        var text = File.ReadAllText(store.FilePath);
        var loaded = await store.LoadAsync();

        // The password comes from the harness profile. Neither it nor the key may appear as plain
        // text in the saved file.
        Assert.DoesNotContain("CashDemo2024", text);
        Assert.DoesNotContain("Clave API", text);
        Assert.False(CashMigratorPaths.IsBlankOrMissingSessionFile(store.FilePath));
        // The tuple compares several loaded fields at once. The test expects 3 as the number of
        // formats that the defaults create.
        Assert.Equal(("localhost", "CashDemo2024", "Clave API ñ", MigrationEnvironment.Test, 3),
            (loaded!.SqlServer, loaded.SqlPassword, loaded.JalvoTixKey, loaded.Environment, loaded.FormatosDefinidos.Count));
    }

    [Fact]
    public async Task Unreadable_last_session_loads_as_null()
    {
        var store = _app.Get<LastSessionStore>();
        store.Save(_app.Profile());
        // Truncated JSON replaces the saved file, so LoadAsync is expected to return null on a
        // parse failure instead of throwing.
        File.WriteAllText(store.FilePath, "{\"sqlServer\":");

        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task Read_probe_lists_every_resource_and_exports_it()
    {
        var probe = _app.Get<ApiCapabilityProbe>();

        var report = await probe.ProbeAsync(_app.Profile(), includeWriteProbe: false);
        // Runs the same probe with a key the back-office rejects, and every entry is expected to
        // fail with 401.
        var rejected = await probe.ProbeAsync(_app.Profile(key: "otra"), includeWriteProbe: false);
        var path = await ApiCapabilityProbe.ExportReportAsync(report);

        Assert.False(report.WriteProbeExecuted);
        Assert.Equal(ApiCapabilityProbe.Resources.Count, report.Entries.Count);
        // With no write probe there is one GET entry for each resource in
        // ApiCapabilityProbe.Resources.
        Assert.All(report.Entries, e => Assert.Equal(("GET", ApiCapabilityStatus.Supported, 200), (e.HttpMethod, e.Status, e.HttpStatus!.Value)));
        Assert.All(rejected.Entries, e => Assert.Equal((ApiCapabilityStatus.Failed, 401), (e.Status, e.HttpStatus!.Value)));
        Assert.Equal(CashMigratorPaths.ReportsDirectory, Path.GetDirectoryName(path));
        Assert.Contains("\"Supported\"", File.ReadAllText(path));
    }

    [Fact]
    public async Task Write_probe_runs_only_in_a_test_environment_that_allows_it()
    {
        var probe = _app.Get<ApiCapabilityProbe>();
        var profile = _app.Profile();
        profile.AllowWriteProbe = true;
        // Each snapshot holds every stored document. It shows that the refused run wrote nothing
        // and that the allowed run leaves nothing behind.
        var before = await _app.SnapshotAsync();

        var refused = await probe.ProbeAsync(profile, includeWriteProbe: true);
        var refusedSnapshot = await _app.SnapshotAsync();
        // AllowWriteProbe alone did not run the write step in the default environment. Switching
        // to Test lets it run.
        profile.Environment = MigrationEnvironment.Test;
        var allowed = await probe.ProbeAsync(profile, includeWriteProbe: true);

        Assert.False(refused.WriteProbeExecuted);
        Assert.Equal(before, refusedSnapshot);
        Assert.True(allowed.WriteProbeExecuted);
        // The write entries come after the read ones, in the order POST, PUT, DELETE.
        Assert.Equal(new[] { "POST", "PUT", "DELETE" }, allowed.Entries.Skip(ApiCapabilityProbe.Resources.Count).Select(e => e.HttpMethod));
        Assert.All(allowed.Entries, e => Assert.Equal(ApiCapabilityStatus.Supported, e.Status));
        // The DELETE is expected to remove what the POST created, so the back-office ends as it
        // began.
        Assert.Equal(before, await _app.SnapshotAsync());
    }

    [Fact]
    public async Task Api_preflight_fills_the_destination_and_notes_an_unknown_empresa()
    {
        var profile = _app.Profile();
        // The seeded back-office has no empresa 5. This is expected to appear in SelectionNotes
        // instead of failing the API check.
        profile.GartatroEmpresa = 5;

        var result = await _app.Get<PreflightService>().RunApiAsync(profile);

        Assert.True(result.JalvoTix.Success, result.JalvoTix.Message);
        Assert.Equal((1, 1, "1.0.0"), (result.Empresas.Single().Code, result.Restaurantes.Single().ParentCode!.Value, result.GartatroVersion));
        Assert.Contains("Empresa 5", result.SelectionNotes);
        // RunApiAsync is expected not to report success for the SQL data check.
        Assert.False(result.SqlDatos.Success);
    }

    [Fact]
    public async Task Preflight_passes_all_three_checks_and_a_wrong_key_fails_only_the_api()
    {
        var preflight = _app.Get<PreflightService>();

        var ok = await preflight.RunAsync(_app.Profile());
        var badKey = await preflight.RunAsync(_app.Profile(key: "otra"));

        Assert.True(ok.IsFullySuccessful, $"{ok.SqlDatos.Message} {ok.SqlConfig.Message} {ok.JalvoTix.Message}");
        Assert.Contains(ok.CodigosLocal, l => l.Code == 1);
        Assert.NotNull(ok.CodigoCliente);
        Assert.Null(ok.SelectionNotes);
        // A wrong key fails only the API check, and both SQL checks still pass.
        Assert.Equal((true, true, false), (badKey.SqlDatos.Success, badKey.SqlConfig.Success, badKey.JalvoTix.Success));
        Assert.Equal("API key rechazada por Gartatro.", badKey.JalvoTix.Message);
    }

    [Fact]
    public async Task Pre_analysis_counts_the_source_tables()
    {
        var report = await _app.Get<SourceInventoryService>().GenerateAsync(_app.Profile());

        Assert.Equal(1, report.CodigoLocal);
        Assert.Contains(report.Modules, m => m.RowCount > 0);
    }

    [Fact]
    public async Task Checklist_previews_and_generates_its_three_files()
    {
        var checklist = _app.Get<PostMigrationChecklistService>();

        var preview = await checklist.PreviewAsync(_app.Profile());
        var generated = await checklist.GenerateAndExportAsync(_app.Profile());

        Assert.NotEmpty(preview.Sections);
        Assert.Equal(preview.TotalItems, generated.TotalItems);
        foreach (var path in new[] { generated.JsonExportPath, generated.MarkdownExportPath, generated.HtmlExportPath })
        {
            Assert.True(File.Exists(path), path);
        }
        // The checklist run is recorded in the journal and found by the RunId that the result
        // carries.
        var run = (await _app.Get<IMigrationJournal>().GetRunsAsync()).First(r => r.Id == generated.RunId);
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
    }
}

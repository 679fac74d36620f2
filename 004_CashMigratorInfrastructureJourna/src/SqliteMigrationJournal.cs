/*
 * Stores migration runs and their per-run results in a local SQLite file and reads them back.
 * CreateRunAsync creates a run row and CompleteRunAsync closes it. Capability probes, validation
 * issues and key mappings are stored as child rows keyed by the run's Guid text. InitializeAsync
 * has to run first so the tables exist. Each public method opens its own connection from the
 * stored path, so that path is the only state they share. Enums and timestamps are written as text
 * and parsed back with fallbacks, so reads don't throw on unexpected values.
 */
using System.Globalization;
using CashMigrator.Application.Abstractions;
using CashMigrator.Application.Configuration;
using CashMigrator.Domain;
using Dapper;
using Microsoft.Data.Sqlite;

namespace CashMigrator.Infrastructure.Journal;

public sealed class SqliteMigrationJournal : IMigrationJournal
{
    /// <summary>
    /// Set once at construction; every connection this class opens points at this file.
    /// </summary>
    private readonly string _databasePath;

    /// <summary>
    /// Registered as a singleton, so this setup runs once per container rather than once per
    /// journal call.
    /// </summary>
    public SqliteMigrationJournal()
    {
        CashMigratorPaths.EnsureDirectories();
        _databasePath = CashMigratorPaths.JournalDatabasePath;
    }

    public string DatabasePath => _databasePath;

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, so calling this on each start leaves existing tables and
    /// rows alone. It must run before any save or query, because those statements fail against
    /// missing tables.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            CREATE TABLE IF NOT EXISTS MigrationRun (
                Id TEXT PRIMARY KEY,
                ProfileName TEXT NOT NULL,
                CodigoLocal INTEGER NOT NULL,
                StartedAtUtc TEXT NOT NULL,
                FinishedAtUtc TEXT NULL,
                Status TEXT NOT NULL,
                Mode TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS MigrationStepRun (
                Id TEXT PRIMARY KEY,
                RunId TEXT NOT NULL,
                StepId TEXT NOT NULL,
                Status TEXT NOT NULL,
                StartedAtUtc TEXT NOT NULL,
                FinishedAtUtc TEXT NULL,
                FOREIGN KEY (RunId) REFERENCES MigrationRun(Id)
            );

            CREATE TABLE IF NOT EXISTS ApiCapability (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RunId TEXT NOT NULL,
                ResourcePath TEXT NOT NULL,
                HttpMethod TEXT NOT NULL,
                Status TEXT NOT NULL,
                HttpStatus INTEGER NULL,
                Notes TEXT NULL,
                ProbedAtUtc TEXT NOT NULL,
                FOREIGN KEY (RunId) REFERENCES MigrationRun(Id)
            );

            CREATE TABLE IF NOT EXISTS ValidationIssue (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RunId TEXT NOT NULL,
                Module TEXT NOT NULL,
                Severity TEXT NOT NULL,
                Code TEXT NOT NULL,
                Message TEXT NOT NULL,
                SourceKey TEXT NULL,
                FOREIGN KEY (RunId) REFERENCES MigrationRun(Id)
            );

            CREATE TABLE IF NOT EXISTS KeyMapping (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RunId TEXT NOT NULL,
                EntityType TEXT NOT NULL,
                SourceKey TEXT NOT NULL,
                DestinationKey TEXT NULL,
                PayloadHash TEXT NULL,
                Status TEXT NOT NULL,
                Notes TEXT NULL,
                FOREIGN KEY (RunId) REFERENCES MigrationRun(Id)
            );
            """;

        await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
        // CREATE TABLE IF NOT EXISTS does not alter a KeyMapping table that already exists. The
        // Notes column is therefore checked and added separately, after the schema batch.
        await EnsureKeyMappingNotesColumnAsync(connection, cancellationToken);
    }

    /// <summary>
    /// The run is built in memory first so the caller gets the same Id and start time that are
    /// written. FinishedAtUtc stays NULL until CompleteRunAsync sets it.
    /// </summary>
    public async Task<MigrationRun> CreateRunAsync(
        string profileName,
        int codigoLocal,
        string mode,
        CancellationToken cancellationToken = default)
    {
        var run = new MigrationRun
        {
            Id = Guid.NewGuid(),
            ProfileName = profileName,
            CodigoLocal = codigoLocal,
            StartedAtUtc = DateTime.UtcNow,
            Status = MigrationRunStatus.Running,
            Mode = mode,
        };

        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            INSERT INTO MigrationRun (Id, ProfileName, CodigoLocal, StartedAtUtc, FinishedAtUtc, Status, Mode)
            VALUES (@Id, @ProfileName, @CodigoLocal, @StartedAtUtc, NULL, @Status, @Mode)
            """;

        // The Guid and status are stored as text, and the start time in round-trip "O" format. For
        // UTC values that format has a fixed width ending in Z, so sorting the text matches
        // sorting the times.
        await connection.ExecuteAsync(sql, new
        {
            Id = run.Id.ToString(),
            run.ProfileName,
            run.CodigoLocal,
            StartedAtUtc = run.StartedAtUtc.ToString("O"),
            Status = run.Status.ToString(),
            run.Mode,
        });

        return run;
    }

    /// <summary>
    /// Sets the status and finish time on an existing run. An Id with no matching row updates
    /// nothing and raises no error, because the affected-row count is ignored.
    /// </summary>
    public async Task CompleteRunAsync(Guid runId, MigrationRunStatus status, CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            UPDATE MigrationRun
            SET Status = @Status, FinishedAtUtc = @FinishedAtUtc
            WHERE Id = @Id
            """;

        // The finish time is taken here, at the moment of the update, rather than supplied by the
        // caller.
        await connection.ExecuteAsync(sql, new
        {
            Id = runId.ToString(),
            Status = status.ToString(),
            FinishedAtUtc = DateTime.UtcNow.ToString("O"),
        });
    }

    /// <summary>
    /// Inserts one row per entry, in enumeration order, over a single connection; an empty sequence
    /// writes nothing. The autoincrement Id keeps that order for GetApiCapabilitiesAsync.
    /// </summary>
    public async Task SaveApiCapabilitiesAsync(
        Guid runId,
        IEnumerable<ApiCapabilityEntry> entries,
        CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            INSERT INTO ApiCapability (RunId, ResourcePath, HttpMethod, Status, HttpStatus, Notes, ProbedAtUtc)
            VALUES (@RunId, @ResourcePath, @HttpMethod, @Status, @HttpStatus, @Notes, @ProbedAtUtc)
            """;

        foreach (var entry in entries)
        {
            await connection.ExecuteAsync(sql, new
            {
                RunId = runId.ToString(),
                entry.ResourcePath,
                entry.HttpMethod,
                Status = entry.Status.ToString(),
                entry.HttpStatus,
                entry.Notes,
                ProbedAtUtc = entry.ProbedAtUtc.ToString("O"),
            });
        }
    }

    /// <summary>
    /// Uses the same one-insert-per-item pattern as SaveApiCapabilitiesAsync. Severity is written
    /// by name so ParseEnum can read it back.
    /// </summary>
    public async Task SaveValidationIssuesAsync(
        Guid runId,
        IEnumerable<ValidationIssue> issues,
        CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            INSERT INTO ValidationIssue (RunId, Module, Severity, Code, Message, SourceKey)
            VALUES (@RunId, @Module, @Severity, @Code, @Message, @SourceKey)
            """;

        foreach (var issue in issues)
        {
            await connection.ExecuteAsync(sql, new
            {
                RunId = runId.ToString(),
                issue.Module,
                Severity = issue.Severity.ToString(),
                issue.Code,
                issue.Message,
                issue.SourceKey,
            });
        }
    }

    /// <summary>
    /// Writes the Notes column, which EnsureKeyMappingNotesColumnAsync guarantees exists once
    /// InitializeAsync has run.
    /// </summary>
    public async Task SaveKeyMappingsAsync(
        Guid runId,
        IEnumerable<KeyMappingRecord> mappings,
        CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            INSERT INTO KeyMapping (RunId, EntityType, SourceKey, DestinationKey, PayloadHash, Status, Notes)
            VALUES (@RunId, @EntityType, @SourceKey, @DestinationKey, @PayloadHash, @Status, @Notes)
            """;

        foreach (var mapping in mappings)
        {
            await connection.ExecuteAsync(sql, new
            {
                RunId = runId.ToString(),
                mapping.EntityType,
                mapping.SourceKey,
                mapping.DestinationKey,
                mapping.PayloadHash,
                Status = mapping.Status.ToString(),
                mapping.Notes,
            });
        }
    }

    /// <summary>
    /// Returns the newest runs first. The StartedAtUtc text sorts chronologically because
    /// CreateRunAsync writes it in the fixed-width round-trip form.
    /// </summary>
    public async Task<IReadOnlyList<MigrationRun>> GetRunsAsync(int take = 200, CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT Id, ProfileName, CodigoLocal, StartedAtUtc, FinishedAtUtc, Status, Mode
            FROM MigrationRun
            ORDER BY StartedAtUtc DESC
            LIMIT @Take
            """;

        // The limit is clamped to 1..2000. A take of 0 or a negative value returns at most one
        // run, and a take of 5000 returns at most 2000.
        var rows = await connection.QueryAsync<MigrationRunRow>(
            new CommandDefinition(sql, new { Take = Math.Clamp(take, 1, 2000) }, cancellationToken: cancellationToken));

        return rows.Select(MapRun).ToList();
    }

    /// <summary>
    /// Returns an empty list for a run with no mappings. Rows come back in insertion order through
    /// ORDER BY Id.
    /// </summary>
    public async Task<IReadOnlyList<KeyMappingRecord>> GetKeyMappingsAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT EntityType, SourceKey, DestinationKey, PayloadHash, Status, Notes
            FROM KeyMapping
            WHERE RunId = @RunId
            ORDER BY Id
            """;

        var rows = await connection.QueryAsync<KeyMappingRow>(
            new CommandDefinition(sql, new { RunId = runId.ToString() }, cancellationToken: cancellationToken));

        // Status text that matches no MigrationItemStatus name falls back to Planned instead of
        // throwing.
        return rows.Select(r => new KeyMappingRecord
        {
            EntityType = r.EntityType,
            SourceKey = r.SourceKey,
            DestinationKey = r.DestinationKey,
            PayloadHash = r.PayloadHash,
            Status = ParseEnum(r.Status, MigrationItemStatus.Planned),
            Notes = r.Notes,
        }).ToList();
    }

    public async Task<IReadOnlyList<ValidationIssue>> GetValidationIssuesAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT Module, Severity, Code, Message, SourceKey
            FROM ValidationIssue
            WHERE RunId = @RunId
            ORDER BY Id
            """;

        var rows = await connection.QueryAsync<ValidationIssueRow>(
            new CommandDefinition(sql, new { RunId = runId.ToString() }, cancellationToken: cancellationToken));

        // Severity text that is not recognised reads back as Info.
        return rows.Select(r => new ValidationIssue
        {
            Module = r.Module,
            Severity = ParseEnum(r.Severity, ValidationSeverity.Info),
            Code = r.Code,
            Message = r.Message,
            SourceKey = r.SourceKey,
        }).ToList();
    }

    public async Task<IReadOnlyList<ApiCapabilityEntry>> GetApiCapabilitiesAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT ResourcePath, HttpMethod, Status, HttpStatus, Notes, ProbedAtUtc
            FROM ApiCapability
            WHERE RunId = @RunId
            ORDER BY Id
            """;

        var rows = await connection.QueryAsync<ApiCapabilityRow>(
            new CommandDefinition(sql, new { RunId = runId.ToString() }, cancellationToken: cancellationToken));

        // A null Notes becomes an empty string, and an unparseable probe time becomes the current
        // UTC time at read. Neither of these fields in the result is ever null.
        return rows.Select(r => new ApiCapabilityEntry
        {
            ResourcePath = r.ResourcePath,
            HttpMethod = r.HttpMethod,
            Status = ParseEnum(r.Status, ApiCapabilityStatus.Unknown),
            HttpStatus = r.HttpStatus,
            Notes = r.Notes ?? string.Empty,
            ProbedAtUtc = ParseDate(r.ProbedAtUtc) ?? DateTime.UtcNow,
        }).ToList();
    }

    /// <summary>
    /// Creates a fresh connection per call. Each public method disposes it through using, so no
    /// connection is held between calls.
    /// </summary>
    private SqliteConnection CreateConnection() => new($"Data Source={_databasePath}");

    private static async Task EnsureKeyMappingNotesColumnAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        const string tableColumnsSql = """
            SELECT name FROM pragma_table_info('KeyMapping')
            """;

        var columns = await connection.QueryAsync<string>(new CommandDefinition(
            tableColumnsSql,
            cancellationToken: cancellationToken));

        if (columns.Any(c => string.Equals(c, "Notes", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Added as nullable, so existing KeyMapping rows get NULL for Notes without needing a
        // default.
        const string addColumnSql = "ALTER TABLE KeyMapping ADD COLUMN Notes TEXT NULL";
        await connection.ExecuteAsync(new CommandDefinition(addColumnSql, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Maps leniently so one malformed row doesn't abort GetRunsAsync. An Id that isn't a Guid
    /// becomes Guid.Empty, a bad start time becomes DateTime.MinValue and an unknown status becomes
    /// Failed.
    /// </summary>
    private static MigrationRun MapRun(MigrationRunRow row) => new()
    {
        Id = Guid.TryParse(row.Id, out var id) ? id : Guid.Empty,
        ProfileName = row.ProfileName,
        CodigoLocal = row.CodigoLocal,
        StartedAtUtc = ParseDate(row.StartedAtUtc) ?? DateTime.MinValue,
        FinishedAtUtc = ParseDate(row.FinishedAtUtc),
        Status = ParseEnum(row.Status, MigrationRunStatus.Failed),
        Mode = row.Mode,
    };

    /// <summary>
    /// RoundtripKind reads the Z suffix written by the "O" format as DateTimeKind.Utc instead of
    /// converting to local time. Null or empty input fails TryParse and yields null.
    /// </summary>
    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;

    /// <summary>
    /// Matches the enum name case-insensitively. Enum.TryParse also accepts numeric text, and
    /// anything else returns the caller's fallback.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string value, TEnum fallback)
        where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(value, true, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Dapper fills these properties by column name from the SELECT. Timestamps and status stay as
    /// raw text here and are converted by MapRun.
    /// </summary>
    private sealed class MigrationRunRow
    {
        public string Id { get; init; } = string.Empty;
        public string ProfileName { get; init; } = string.Empty;
        public int CodigoLocal { get; init; }
        public string StartedAtUtc { get; init; } = string.Empty;
        public string? FinishedAtUtc { get; init; }
        public string Status { get; init; } = string.Empty;
        public string Mode { get; init; } = string.Empty;
    }

    /// <summary>
    /// Row shape for GetKeyMappingsAsync. Status is text until ParseEnum converts it.
    /// </summary>
    private sealed class KeyMappingRow
    {
        public string EntityType { get; init; } = string.Empty;
        public string SourceKey { get; init; } = string.Empty;
        public string? DestinationKey { get; init; }
        public string? PayloadHash { get; init; }
        public string Status { get; init; } = string.Empty;
        public string? Notes { get; init; }
    }

    /// <summary>
    /// Row shape for GetValidationIssuesAsync. Severity stays text until it is parsed with an Info
    /// fallback.
    /// </summary>
    private sealed class ValidationIssueRow
    {
        public string Module { get; init; } = string.Empty;
        public string Severity { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public string? SourceKey { get; init; }
    }

    /// <summary>
    /// Row shape for GetApiCapabilitiesAsync. ProbedAtUtc is nullable text so ParseDate can handle
    /// a missing value.
    /// </summary>
    private sealed class ApiCapabilityRow
    {
        public string ResourcePath { get; init; } = string.Empty;
        public string HttpMethod { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        /// <summary>
        /// Nullable to match the HttpStatus column, which allows NULL; the value is passed through
        /// unchanged.
        /// </summary>
        public int? HttpStatus { get; init; }
        public string? Notes { get; init; }
        public string? ProbedAtUtc { get; init; }
    }
}

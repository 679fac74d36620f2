// Stand-in for Microsoft.Data.SqlClient.SqlConnection: each database is a SQLite file opened
// through Microsoft.Data.Sqlite (README: stand-ins; LocalServer.cs says where the files live).
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection, IAsyncDisposable
{
    private readonly HashSet<string> _attached = new(StringComparer.OrdinalIgnoreCase);
    private SqliteConnection? _sqlite;

    public SqlConnection(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public override string ConnectionString { get; set; }

    public override string Database => new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;

    public override string DataSource => new SqlConnectionStringBuilder(ConnectionString).DataSource;

    /// <summary>
    /// ServerVersion gives the SQLite library's version in this stub, not a SQL Server version as
    /// SqlClient reports.
    /// </summary>
    public override string ServerVersion => _sqlite?.ServerVersion ?? string.Empty;

    public override ConnectionState State => _sqlite is null ? ConnectionState.Closed : ConnectionState.Open;

    internal int CommandTimeout => new SqlConnectionStringBuilder(ConnectionString).CommandTimeout;

    /// <summary>
    /// Checks server, login and database in that order, as SQL Server does, and opens the
    /// database's file.
    /// </summary>
    public override void Open()
    {
        if (_sqlite is not null)
            throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");

        var builder = new SqlConnectionStringBuilder(ConnectionString);
        LocalServer.CheckServer(builder.DataSource);
        LocalServer.CheckLogin(builder.UserID, builder.Password);
        var file = LocalServer.OpenDatabaseFile(builder.InitialCatalog)
            ?? throw new SqlException(
                $"Stand-in SQL Server: login '{builder.UserID}' can't open database \"{builder.InitialCatalog}\": " +
                $"no {builder.InitialCatalog}.db in {LocalServer.DataFolder} and no seed script " +
                $"{builder.InitialCatalog}.sql beside the stand-in.");

        var sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        sqlite.Open();
        _sqlite = sqlite;
    }

    public override void Close()
    {
        _sqlite?.Dispose();
        _sqlite = null;
        _attached.Clear();
    }

    /// <summary>
    /// ChangeDatabase always throws NotSupportedException in this stub, whereas SqlClient switches
    /// the open connection to the named database.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    /// <summary>
    /// BeginTransaction always throws NotSupportedException in this stub, while SqlClient starts a
    /// server transaction at the given isolation level.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this, CommandTimeout = CommandTimeout };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Close();
        base.Dispose(disposing);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }

    /// <summary>
    /// Attaches every other database the T-SQL names as [Db].dbo.Table, under that name, then
    /// rewrites the text for SQLite.
    /// </summary>
    internal SqliteCommand CreateSqliteCommand(string commandText, int timeout)
    {
        var sqlite = _sqlite ?? throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");

        foreach (var name in TSqlRewriter.ReferencedDatabases(commandText))
        {
            if (_attached.Contains(name))
                continue;

            var file = LocalServer.OpenDatabaseFile(name)
                ?? throw new SqlException($"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            using var attach = sqlite.CreateCommand();
            attach.CommandText = "ATTACH DATABASE @file AS \"" + name.Replace("\"", "\"\"") + "\"";
            attach.Parameters.AddWithValue("@file", file);
            attach.ExecuteNonQuery();
            _attached.Add(name);
        }

        var command = sqlite.CreateCommand();
        command.CommandText = TSqlRewriter.Rewrite(commandText);
        command.CommandTimeout = timeout;
        return command;
    }
}

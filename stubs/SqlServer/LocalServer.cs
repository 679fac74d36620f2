// Stand-in for the SQL Server instance behind Microsoft.Data.SqlClient: which server names mean
// this machine, the logins it accepts (logins.txt) and where each database's SQLite file lives.
using System.Net;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

internal static class LocalServer
{
    /// <summary>Names the folder that holds one SQLite file per database.</summary>
    public const string DataFolderVariable = "CASHMIGRATOR_SQLSERVER_DATA";

    private static readonly object SeedLock = new();

    /// <summary>
    /// The folder the stand-in's assembly was loaded from. CodeBase is used rather than Location
    /// because a test runner may load a shadow copy that has no seed scripts beside it.
    /// </summary>
    private static string AssemblyFolder =>
        Path.GetDirectoryName(new Uri(typeof(LocalServer).Assembly.CodeBase).LocalPath)!;

    public static string DataFolder =>
        Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(AssemblyFolder, "sqlserver-data");

    /// <summary>
    /// Accepts this machine's names. A port after ',' and an instance after '\' are ignored.
    /// </summary>
    public static void CheckServer(string dataSource)
    {
        var host = dataSource.Split(',')[0].Split('\\')[0].Trim();
        var local = new[] { "localhost", "127.0.0.1", ".", "(local)", Environment.MachineName, Dns.GetHostName() };
        if (!local.Contains(host, StringComparer.OrdinalIgnoreCase))
        {
            throw new SqlException(
                $"Stand-in SQL Server: server '{dataSource}' is not this machine; " +
                $"use localhost, 127.0.0.1, ., (local) or {Dns.GetHostName()}.");
        }
    }

    /// <summary>
    /// logins.txt beside the assembly has one "user:password" per line. Login names compare
    /// without case, passwords with case, as on a default SQL Server collation.
    /// </summary>
    public static void CheckLogin(string user, string password)
    {
        var file = Path.Combine(AssemblyFolder, "logins.txt");
        var logins = File.Exists(file)
            ? File.ReadAllLines(file)
                .Where(l => l.Contains(':') && !l.TrimStart().StartsWith("#", StringComparison.Ordinal))
                .Select(l => (User: l.Substring(0, l.IndexOf(':')).Trim(), Password: l.Substring(l.IndexOf(':') + 1)))
                .ToList()
            : [];

        var login = logins.FirstOrDefault(l => l.User.Equals(user, StringComparison.OrdinalIgnoreCase));
        if (login.User is null)
            throw new SqlException($"Stand-in SQL Server: no login '{user}' in {file}.");
        if (login.Password != password)
            throw new SqlException($"Stand-in SQL Server: wrong password for login '{user}'.");
    }

    /// <summary>
    /// Returns the database's file, first building it from the seed script of the same name when
    /// the file is missing or older than the script. Null when there is neither.
    /// </summary>
    public static string? OpenDatabaseFile(string database)
    {
        if (string.IsNullOrWhiteSpace(database) || database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;

        var folder = DataFolder;
        var file = FindIgnoringCase(folder, database + ".db") ?? Path.Combine(folder, database + ".db");
        var seed = FindIgnoringCase(AssemblyFolder, database + ".sql");

        lock (SeedLock)
        {
            if (seed is not null && (!File.Exists(file) || File.GetLastWriteTimeUtc(seed) > File.GetLastWriteTimeUtc(file)))
                BuildFromSeed(seed, file);
        }

        return File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Builds into a temporary file and moves it into place, so a reader never sees a half-built
    /// database.
    /// </summary>
    private static void BuildFromSeed(string seed, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = File.ReadAllText(seed);
            command.ExecuteNonQuery();
            transaction.Commit();
        }

        try
        {
            if (File.Exists(file))
                File.Delete(file);
            File.Move(temp, file);
        }
        catch (IOException) when (File.Exists(file))
        {
            // Another process built the same database at the same moment; its file is kept.
            File.Delete(temp);
        }
    }

    private static string? FindIgnoringCase(string folder, string name) =>
        Directory.Exists(folder)
            ? Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
}

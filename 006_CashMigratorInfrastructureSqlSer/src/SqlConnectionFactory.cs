using CashMigrator.Application.Abstractions;
using CashMigrator.Domain;
using Microsoft.Data.SqlClient;

namespace CashMigrator.Infrastructure.SqlServer;

/// <summary>
/// Builds unopened connections to the two source databases from the profile. The readers call the
/// static methods; the instance is registered only as <see cref="ISqlConnectionFactory"/>.
/// </summary>
public sealed class SqlConnectionFactory : ISqlConnectionFactory
{
    public static SqlConnection CreateDatosConnection(MigrationProfile profile) => Create(profile, profile.DatosDatabase);

    public static SqlConnection CreateConfigConnection(MigrationProfile profile) => Create(profile, profile.ConfigDatabase);

    /// <summary>
    /// SQL authentication on "server,port". Encrypt is always written, because the provider's own
    /// default is true; SqlTimeoutSeconds becomes the command timeout.
    /// </summary>
    private static SqlConnection Create(MigrationProfile profile, string database)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{profile.SqlServer},{profile.SqlPort}",
            InitialCatalog = database,
            UserID = profile.SqlUser,
            Password = profile.SqlPassword,
            Encrypt = profile.EncryptConnection,
            TrustServerCertificate = profile.TrustServerCertificate,
            CommandTimeout = profile.SqlTimeoutSeconds
        };
        return new SqlConnection(builder.ConnectionString);
    }
}

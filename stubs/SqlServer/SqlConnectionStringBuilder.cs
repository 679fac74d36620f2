// Stand-in for Microsoft.Data.SqlClient.SqlConnectionStringBuilder: the keywords the connection
// factory sets, kept by DbConnectionStringBuilder.
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder()
    {
    }

    public SqlConnectionStringBuilder(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public string DataSource
    {
        get => Get("Data Source", "Server");
        set => this["Data Source"] = value;
    }

    public string InitialCatalog
    {
        get => Get("Initial Catalog", "Database");
        set => this["Initial Catalog"] = value;
    }

    public string UserID
    {
        get => Get("User ID", "UID");
        set => this["User ID"] = value;
    }

    public string Password
    {
        get => Get("Password", "PWD");
        set => this["Password"] = value;
    }

    public bool Encrypt
    {
        // An unset Encrypt reads as false in this stub, while current SqlClient treats an unset
        // Encrypt as true.
        get => GetBool("Encrypt");
        set => this["Encrypt"] = value;
    }

    public bool TrustServerCertificate
    {
        get => GetBool("TrustServerCertificate");
        set => this["TrustServerCertificate"] = value;
    }

    /// <summary>Default timeout, in seconds, of the commands made from the connection; 30 when unset.</summary>
    public int CommandTimeout
    {
        get => Get("Command Timeout") is { Length: > 0 } text ? int.Parse(text, CultureInfo.InvariantCulture) : 30;
        set => this["Command Timeout"] = value;
    }

    private string Get(params string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (TryGetValue(keyword, out var value))
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        return string.Empty;
    }

    private bool GetBool(string keyword) =>
        Get(keyword).ToLowerInvariant() is "true" or "yes" or "mandatory" or "strict";
}

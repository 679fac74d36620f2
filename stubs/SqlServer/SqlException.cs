// Stand-in for Microsoft.Data.SqlClient.SqlException: what the stand-in throws where SQL Server
// would refuse (unknown server, failed login, missing database).
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message)
        : base(message)
    {
    }
}

// Stand-in for Microsoft.Data.SqlClient.SqlCommand: runs the T-SQL, rewritten for SQLite
// (TSqlRewriter), through Microsoft.Data.Sqlite and hands back a SqlDataReader.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private readonly SqlParameterCollection _parameters = new();

    public override string CommandText { get; set; } = string.Empty;

    public override int CommandTimeout { get; set; } = 30;

    /// <summary>
    /// CommandType is stored but never read, so StoredProcedure runs CommandText as a plain
    /// statement in this stub, unlike SqlClient, which calls the named procedure.
    /// </summary>
    public override CommandType CommandType { get; set; } = CommandType.Text;

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    protected override DbConnection? DbConnection { get; set; }

    protected override DbParameterCollection DbParameterCollection => _parameters;

    protected override DbTransaction? DbTransaction { get; set; }

    /// <summary>
    /// Cancel does nothing in this stub, whereas SqlClient's Cancel tries to stop a command that is
    /// running.
    /// </summary>
    public override void Cancel()
    {
    }

    public override void Prepare()
    {
    }

    protected override DbParameter CreateDbParameter() => new SqlParameter();

    public override int ExecuteNonQuery()
    {
        using var command = CreateSqliteCommand();
        return command.ExecuteNonQuery();
    }

    public override object? ExecuteScalar()
    {
        using var reader = ExecuteDbDataReader(CommandBehavior.Default);
        return reader.Read() ? reader.GetValue(0) : null;
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        using var command = CreateSqliteCommand();
        using var reader = command.ExecuteReader();
        return new SqlDataReader(reader, (behavior & CommandBehavior.CloseConnection) != 0 ? (SqlConnection)DbConnection! : null);
    }

    /// <summary>
    /// Parameters arrive with or without '@' (Dapper sends bare names); SQLite gets them with it.
    /// </summary>
    private SqliteCommand CreateSqliteCommand()
    {
        var connection = DbConnection as SqlConnection
            ?? throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
        var command = connection.CreateSqliteCommand(CommandText, CommandTimeout);
        foreach (SqlParameter parameter in _parameters)
        {
            var name = parameter.ParameterName.StartsWith("@", StringComparison.Ordinal)
                ? parameter.ParameterName
                : "@" + parameter.ParameterName;
            command.Parameters.AddWithValue(name, parameter.Value ?? DBNull.Value);
        }

        return command;
    }
}

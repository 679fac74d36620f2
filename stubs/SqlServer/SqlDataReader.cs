// Stand-in for Microsoft.Data.SqlClient.SqlDataReader: the first result set of a SQLite query,
// read at once, each column typed as SQL Server would type it.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// SQLite types a value by what it holds, SQL Server by its column. A column with a declared type
/// (INT, BIGINT, BIT, DECIMAL, NVARCHAR, DATETIME, …) gives every value that column's type; an
/// expression column takes the type of its first non-null value (an integer is Int64), widened to
/// Double when integers and reals mix. GetFieldType is therefore right before the first Read and
/// the same for every row, as Dapper needs.
/// </summary>
public sealed class SqlDataReader : DbDataReader
{
    private static readonly Dictionary<string, Type> DeclaredTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BIT"] = typeof(bool),
        ["TINYINT"] = typeof(byte),
        ["SMALLINT"] = typeof(short),
        ["INT"] = typeof(int),
        ["BIGINT"] = typeof(long),
        ["DECIMAL"] = typeof(decimal),
        ["NUMERIC"] = typeof(decimal),
        ["MONEY"] = typeof(decimal),
        ["SMALLMONEY"] = typeof(decimal),
        ["FLOAT"] = typeof(double),
        ["CHAR"] = typeof(string),
        ["NCHAR"] = typeof(string),
        ["VARCHAR"] = typeof(string),
        ["NVARCHAR"] = typeof(string),
        ["NTEXT"] = typeof(string),
        ["DATE"] = typeof(DateTime),
        ["DATETIME"] = typeof(DateTime),
        ["DATETIME2"] = typeof(DateTime),
        ["SMALLDATETIME"] = typeof(DateTime),
        ["BINARY"] = typeof(byte[]),
        ["VARBINARY"] = typeof(byte[]),
        ["IMAGE"] = typeof(byte[])
    };

    private readonly string[] _names;
    private readonly string[] _typeNames;
    private readonly Type[] _types;
    private readonly List<object[]> _rows = [];
    private readonly SqlConnection? _closeWith;
    private int _position = -1;
    private bool _closed;

    /// <param name="closeWith">The connection to close with the reader (CommandBehavior.CloseConnection).</param>
    internal SqlDataReader(SqliteDataReader reader, SqlConnection? closeWith)
    {
        _closeWith = closeWith;
        var count = reader.FieldCount;
        _names = new string[count];
        _typeNames = new string[count];
        _types = new Type[count];
        for (var i = 0; i < count; i++)
        {
            _names[i] = reader.GetName(i);
            // With no declared type Microsoft.Data.Sqlite names the storage class instead; those
            // names (INTEGER, REAL, TEXT, BLOB) are not in the table and fall through below.
            _typeNames[i] = reader.GetDataTypeName(i).Split('(')[0].Trim();
        }

        while (reader.Read())
        {
            var values = new object[count];
            reader.GetValues(values);
            _rows.Add(values);
        }

        RecordsAffected = reader.RecordsAffected;

        for (var i = 0; i < count; i++)
        {
            var stored = _rows.Select(r => r[i]).Where(v => v is not DBNull).Select(v => v.GetType()).Distinct().ToList();
            _types[i] = DeclaredTypes.TryGetValue(_typeNames[i], out var declared) ? declared
                : stored.Count == 0 ? typeof(object)
                : stored.Contains(typeof(double)) && stored.Contains(typeof(long)) ? typeof(double)
                : stored[0];
            foreach (var row in _rows)
                row[i] = Coerce(row[i], _types[i]);
        }
    }

    public override int Depth => 0;

    public override int FieldCount => _names.Length;

    public override bool HasRows => _rows.Count > 0;

    public override bool IsClosed => _closed;

    public override int RecordsAffected { get; }

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() => ++_position < _rows.Count;

    public override bool NextResult()
    {
        _position = _rows.Count;
        return false;
    }

    public override void Close()
    {
        _closed = true;
        _closeWith?.Close();
    }

    public override string GetName(int ordinal) => _names[ordinal];

    public override int GetOrdinal(string name)
    {
        var index = Array.FindIndex(_names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : throw new IndexOutOfRangeException(name);
    }

    public override Type GetFieldType(int ordinal) => _types[ordinal];

    public override string GetDataTypeName(int ordinal) => _typeNames[ordinal].ToLowerInvariant();

    public override object GetValue(int ordinal) => _rows[_position][ordinal];

    public override int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        Array.Copy(_rows[_position], values, count);
        return count;
    }

    public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

    public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);

    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override string GetString(int ordinal) => (string)GetValue(ordinal);

    public override char GetChar(int ordinal) => GetString(ordinal)[0];

    public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);

    public override Guid GetGuid(int ordinal) => Guid.Parse(GetString(ordinal));

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) =>
        CopyOut((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) =>
        CopyOut(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);

    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    private static long CopyOut<T>(T[] source, long dataOffset, T[]? buffer, int bufferOffset, int length)
    {
        if (buffer is null)
            return source.Length;
        var count = (int)Math.Max(0, Math.Min(length, source.Length - dataOffset));
        Array.Copy(source, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    /// <summary>
    /// Turns what SQLite stored (Int64, Double, String or Byte[]) into the column's type: 0/1 into
    /// Boolean, "yyyy-MM-dd HH:mm:ss" into DateTime, 2.5 into 2.5m, and so on.
    /// </summary>
    private static object Coerce(object value, Type type)
    {
        if (value is DBNull || type == typeof(object) || value.GetType() == type)
            return value;
        if (type == typeof(bool) && value is string text)
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (type == typeof(byte[]) && value is string s)
            return Encoding.UTF8.GetBytes(s);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

// Stand-in for Microsoft.Data.SqlClient.SqlParameter and SqlParameterCollection: plain holders
// that SqlCommand copies into Microsoft.Data.Sqlite parameters when it runs.
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Holds each parameter setting as a plain property with no checks, and its DbType stays String
/// unless set, whereas SqlClient's SqlParameter infers DbType from Value when no type was set.
/// </summary>
public sealed class SqlParameter : DbParameter
{
    public override DbType DbType { get; set; } = DbType.String;

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    public override string ParameterName { get; set; } = string.Empty;

    public override int Size { get; set; }

    public override string SourceColumn { get; set; } = string.Empty;

    public override bool SourceColumnNullMapping { get; set; }

    public override object? Value { get; set; }

    public override void ResetDbType() => DbType = DbType.String;
}

/// <summary>Names match with or without the leading '@', ignoring case, as in SqlClient.</summary>
public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _items = [];

    public override int Count => _items.Count;

    public override object SyncRoot => _items;

    public override bool IsFixedSize => false;

    public override bool IsReadOnly => false;

    public override bool IsSynchronized => false;

    public override int Add(object value)
    {
        // A null value is added here as a null entry, whereas SqlClient's collection throws on a
        // null parameter.
        _items.Add((SqlParameter)value);
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var value in values)
            Add(value);
    }

    public override void Clear() => _items.Clear();

    public override bool Contains(object value) => _items.Contains((SqlParameter)value);

    public override bool Contains(string value) => IndexOf(value) >= 0;

    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

    public override IEnumerator GetEnumerator() => _items.GetEnumerator();

    public override int IndexOf(object value) => _items.IndexOf((SqlParameter)value);

    public override int IndexOf(string parameterName) =>
        _items.FindIndex(p => Bare(p.ParameterName).Equals(Bare(parameterName), StringComparison.OrdinalIgnoreCase));

    public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);

    public override void Remove(object value) => _items.Remove((SqlParameter)value);

    public override void RemoveAt(int index) => _items.RemoveAt(index);

    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOfOrThrow(parameterName));

    protected override DbParameter GetParameter(int index) => _items[index];

    protected override DbParameter GetParameter(string parameterName) => _items[IndexOfOrThrow(parameterName)];

    protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;

    protected override void SetParameter(string parameterName, DbParameter value) =>
        _items[IndexOfOrThrow(parameterName)] = (SqlParameter)value;

    private int IndexOfOrThrow(string parameterName) =>
        IndexOf(parameterName) is var index and >= 0
            ? index
            : throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{parameterName}' is not contained by this SqlParameterCollection.");

    private static string Bare(string name) => name.StartsWith("@", StringComparison.Ordinal) ? name.Substring(1) : name;
}

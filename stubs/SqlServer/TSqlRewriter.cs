// Stand-in for SQL Server's T-SQL dialect: rewrites the T-SQL the readers send into SQLite's,
// for Microsoft.Data.SqlClient's stand-in connection.
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// The rules run in this order; the first four leave string literals alone.
/// 1. [Db].dbo.Table → [Db].Table (the connection has attached Db under that name)
/// 2. dbo.Table → Table
/// 3. N'text' → 'text'
/// 4. ISNULL( → IFNULL(
/// 5. OUTER APPLY (SELECT TOP (1) cols FROM T [a] WHERE w ORDER BY o) x
///    → LEFT JOIN T x ON x.rowid = (SELECT [a.]rowid FROM T [a] WHERE w ORDER BY o LIMIT 1)
/// 6. SELECT TOP (n) / TOP n → SELECT, with LIMIT n at the end of that SELECT
/// 7. INFORMATION_SCHEMA.TABLES / COLUMNS → the same columns built from sqlite_master and
///    pragma_table_info of the connection's own database, names compared without case.
/// </summary>
internal static class TSqlRewriter
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    private const string ThreePartPrefix = @"(?<db>\[[^\]]+\]|\b\w+)\.dbo\.";

    private static readonly Regex OuterApply = new(
        @"OUTER\s+APPLY\s*\(\s*SELECT\s+TOP\s*\(?1\)?\s+(?<cols>.*?)\s+FROM\s+(?<table>\S+)(?:\s+(?!WHERE\b)(?<alias>\w+))?" +
        @"\s+WHERE\s+(?<where>.*?)\s+ORDER\s+BY\s+(?<order>.*?)\s*\)\s*(?<name>\w+)",
        Options);

    private static readonly Regex Top = new(@"\bSELECT\s+TOP\s*(?:\(\s*(?<n>\d+)\s*\)|(?<n>\d+))", Options);

    private const string InformationSchemaTables =
        "(SELECT 'dbo' COLLATE NOCASE AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, " +
        "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE " +
        "FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!')";

    private const string InformationSchemaColumns =
        "(SELECT 'dbo' COLLATE NOCASE AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, " +
        "p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.type AS DATA_TYPE, " +
        "CASE p.\"notnull\" WHEN 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE " +
        "FROM main.sqlite_master m JOIN pragma_table_info(m.name, 'main') p " +
        "WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!')";

    /// <summary>The databases named as [Db].dbo.Table or Db.dbo.Table, without brackets.</summary>
    public static IReadOnlyList<string> ReferencedDatabases(string sql) =>
        Regex.Matches(sql, Literal + "|" + ThreePartPrefix, Options)
            .Cast<Match>()
            .Where(m => m.Groups["db"].Success)
            .Select(m => m.Groups["db"].Value.Trim('[', ']'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string Rewrite(string sql)
    {
        sql = OutsideLiterals(sql, ThreePartPrefix, "${db}.");
        sql = OutsideLiterals(sql, @"\bdbo\.", string.Empty);
        sql = OutsideLiterals(sql, @"(?<![\w'])N(?<text>'(?:[^']|'')*')", "${text}");
        sql = OutsideLiterals(sql, @"\bISNULL\s*\(", "IFNULL(");
        sql = OuterApply.Replace(sql, m =>
        {
            var alias = m.Groups["alias"].Success ? m.Groups["alias"].Value : string.Empty;
            var rowid = alias.Length > 0 ? alias + ".rowid" : "rowid";
            var name = m.Groups["name"].Value;
            return $"LEFT JOIN {m.Groups["table"].Value} {name} ON {name}.rowid = (SELECT {rowid} FROM {m.Groups["table"].Value} {alias} " +
                   $"WHERE {m.Groups["where"].Value} ORDER BY {m.Groups["order"].Value} LIMIT 1)";
        });
        sql = TopToLimit(sql);
        sql = OutsideLiterals(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", InformationSchemaTables);
        return OutsideLiterals(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\b", InformationSchemaColumns);
    }

    private const string Literal = "(?<literal>'(?:[^']|'')*')";

    private static string OutsideLiterals(string sql, string pattern, string replacement) =>
        Regex.Replace(sql, Literal + "|" + pattern, m => m.Groups["literal"].Success ? m.Value : m.Result(replacement), Options);

    /// <summary>
    /// Works from the last TOP back, so each LIMIT goes where that SELECT ends: at the parenthesis
    /// that closes it, at a ';', or at the end of the text.
    /// </summary>
    private static string TopToLimit(string sql)
    {
        foreach (var match in Top.Matches(sql).Cast<Match>().Reverse())
        {
            var end = EndOfSelect(sql, match.Index + match.Length);
            sql = sql.Substring(0, end).TrimEnd() + "\nLIMIT " + match.Groups["n"].Value + sql.Substring(end);
            sql = sql.Substring(0, match.Index) + "SELECT" + sql.Substring(match.Index + match.Length);
        }

        return sql;
    }

    private static int EndOfSelect(string sql, int start)
    {
        var depth = 0;
        for (var i = start; i < sql.Length; i++)
        {
            switch (sql[i])
            {
                case '\'':
                    i = sql.IndexOf('\'', i + 1) is var close and >= 0 ? close : sql.Length;
                    break;
                case '[':
                    i = sql.IndexOf(']', i + 1) is var bracket and >= 0 ? bracket : sql.Length;
                    break;
                case '(':
                    depth++;
                    break;
                case ')' when depth == 0:
                case ';' when depth == 0:
                    return i;
                case ')':
                    depth--;
                    break;
            }
        }

        return sql.Length;
    }
}

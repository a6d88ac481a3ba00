using Microsoft.Data.Sqlite;

namespace CylaVan.Installer;

/// <summary>
/// Closed schema check shared by the installer's SQLite stores: rollback journal mode "delete",
/// exactly the tables of the store's DDL with byte-identical CREATE text, and otherwise only the
/// automatic indexes SQLite itself makes for PRIMARY KEY and UNIQUE columns of those tables (no
/// SQL text, and a name no schema statement can take). Any view, trigger, extra index or table
/// fails before a row is read.
/// </summary>
internal static class SqliteSchema
{
    internal static void RequireExact(SqliteConnection db, SqliteTransaction tx, string ddl, string code)
    {
        SqliteCommand Command(string sql) { var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; return c; }
        using (var journal = Command("PRAGMA journal_mode;"))
            if ((string?)journal.ExecuteScalar() != "delete") throw new InvalidDataException(code);
        var tables = ddl.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var names = tables.Select(t => t["CREATE TABLE ".Length..t.IndexOf('(')]).ToArray();
        using (var header = Command("SELECT count(*),coalesce(max(length(CAST(sql AS BLOB))),0),coalesce(max(length(CAST(name AS BLOB))),0) FROM sqlite_schema;"))
        using (var r = header.ExecuteReader())
            if (!r.Read() || r.GetInt64(0) > 64 || r.GetInt64(1) > 4096 || r.GetInt64(2) > 256) throw new InvalidDataException(code);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        using var rows = Command("SELECT type,name,tbl_name,sql FROM sqlite_schema;");
        using var reader = rows.ExecuteReader();
        while (reader.Read())
        {
            string type = reader.GetString(0), name = reader.GetString(1), table = reader.GetString(2);
            int index = Array.IndexOf(names, table);
            bool ok = index >= 0 && (type == "table"
                ? name == table && !reader.IsDBNull(3) && reader.GetString(3) == tables[index] && seen.Add(name)
                : type == "index" && reader.IsDBNull(3) && name.StartsWith("sqlite_autoindex_" + table + "_", StringComparison.Ordinal));
            if (!ok) throw new InvalidDataException(code);
        }
        if (seen.Count != names.Length) throw new InvalidDataException(code);
    }
}

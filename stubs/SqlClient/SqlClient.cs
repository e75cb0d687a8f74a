// A stand-in for SQL Server: this machine has none. SqlConnection and SqlCommand hand Program's
// statements to SQLite (Microsoft.Data.Sqlite); the connection string's Initial Catalog names the
// database file, <catalog>.db in the working folder, and its other keys are the server's and ignored.
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString)
            : base("Data Source=" + new DbConnectionStringBuilder { ConnectionString = connectionString }["Initial Catalog"] + ".db")
        {
            CreateFunction("getdate", () => DateTime.Now);
        }
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string sql, SqlConnection conn)
            : base(Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline).Replace("@@identity", "last_insert_rowid()"), conn)
        {
        }
    }
}

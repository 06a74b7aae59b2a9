// Stand-in for the OLE DB provider and the Access database, which Mono lacks (its
// System.Data.OleDb throws NotImplementedException). Only the members that
// src/Program.cs calls are here; each hands on to SQLite through Mono.Data.Sqlite.
// The connection string's Data Source is the SQLite file, and it must exist.
using System;
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        public String ConnectionString { get; set; }
        internal SqliteConnection sqlite;

        public void Open()
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder();
            given.ConnectionString = ConnectionString;
            SqliteConnectionStringBuilder target = new SqliteConnectionStringBuilder();
            target.DataSource = (String)given["Data Source"];
            // Like the Access provider, opening a file that does not exist fails.
            target.FailIfMissing = true;
            sqlite = new SqliteConnection(target.ConnectionString);
            sqlite.Open();
        }

        public void Close()
        {
            sqlite.Close();
        }
    }

    public class OleDbParameterCollection
    {
        internal List<Object> values = new List<Object>();

        // OLE DB binds "?" placeholders by position, so the name is ignored.
        public void AddWithValue(String parameterName, Object value)
        {
            values.Add(value);
        }

        public void Clear()
        {
            values.Clear();
        }
    }

    public class OleDbCommand
    {
        public OleDbConnection Connection { get; set; }
        public String CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        SqliteCommand ToSqlite()
        {
            SqliteCommand command = new SqliteCommand(CommandText, Connection.sqlite);
            // Unnamed parameters fill the "?" placeholders in order.
            foreach (Object value in Parameters.values)
            {
                SqliteParameter parameter = new SqliteParameter();
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public int ExecuteNonQuery()
        {
            return ToSqlite().ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(ToSqlite().ExecuteReader());
        }
    }

    public class OleDbDataReader
    {
        SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public Object this[int i]
        {
            get { return reader[i]; }
        }
    }
}

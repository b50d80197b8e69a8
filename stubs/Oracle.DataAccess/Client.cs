// Stand-in for ODP.NET (Oracle.DataAccess) and the Oracle database. Only the members that
// src/operation.cs uses; each hands on to Mono.Data.Sqlite. DATA SOURCE=X opens X.db in the current
// folder, and the Oracle SQL is rewritten for SQLite by OracleSql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Oracle.DataAccess.Types;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        /// <summary>
        /// USER ID, PASSWORD and the pool keys are ignored. A missing database file fails on Open.
        /// </summary>
        public OracleConnection(string connectionString)
        {
            string dataSource = connectionString.Split(';').Select(p => p.Split('='))
                .First(kv => kv[0].Trim().Equals("DATA SOURCE", StringComparison.OrdinalIgnoreCase))[1].Trim();
            Sqlite = new SqliteConnection("Data Source=" + Path.Combine(Environment.CurrentDirectory, dataSource + ".db") + ";FailIfMissing=True");
        }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(Sqlite.BeginTransaction());
        }
    }

    public class OracleTransaction
    {
        private readonly SqliteTransaction sqlite;

        internal OracleTransaction(SqliteTransaction sqlite)
        {
            this.sqlite = sqlite;
        }

        public void Commit()
        {
            sqlite.Commit();
        }

        public void Rollback()
        {
            sqlite.Rollback();
        }
    }

    public class OracleParameter
    {
        public object Value { get; set; }
    }

    public class OracleCommand : IDisposable
    {
        private readonly SqliteCommand sqlite;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            sqlite = new SqliteCommand(OracleSql.ToSqlite(commandText), connection.Sqlite);
            CommandType = CommandType.Text;
        }

        public CommandType CommandType { get; set; }

        /// <summary>
        /// Parameters added here are never passed to the SQLite command in this stub, unlike
        /// ODP.NET, which binds them to the statement.
        /// </summary>
        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        /// <summary>
        /// The SQLite command to run. SQLite has no stored procedures, so a procedure call fails.
        /// </summary>
        internal SqliteCommand Sqlite
        {
            get
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    throw new NotSupportedException("The SQLite stand-in for Oracle cannot run stored procedure " + sqlite.CommandText + ".");
                }
                return sqlite;
            }
        }

        public int ExecuteNonQuery()
        {
            return Sqlite.ExecuteNonQuery();
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(Sqlite.ExecuteReader());
        }

        public object ExecuteScalar()
        {
            return Sqlite.ExecuteScalar();
        }

        public void Dispose()
        {
            sqlite.Dispose();
        }
    }

    /// <summary>
    /// This stub's reader has no Read method or field getters, unlike ODP.NET's OracleDataReader,
    /// which reads the result rows.
    /// </summary>
    public class OracleDataReader
    {
        internal readonly SqliteDataReader Sqlite;

        internal OracleDataReader(SqliteDataReader sqlite)
        {
            Sqlite = sqlite;
        }
    }

    public class OracleDataAdapter
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(string selectCommandText, OracleConnection connection)
            : this(new OracleCommand(selectCommandText, connection))
        {
        }

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// A closed connection is opened for the fill and closed again. Columns come back upper
        /// case, as Oracle names them.
        /// </summary>
        public int Fill(DataSet dataSet)
        {
            int rows = new SqliteDataAdapter(command.Sqlite).Fill(dataSet);
            foreach (DataTable table in dataSet.Tables)
            {
                UpperCaseColumns(table);
            }
            return rows;
        }

        public int Fill(DataTable dataTable)
        {
            int rows = new SqliteDataAdapter(command.Sqlite).Fill(dataTable);
            UpperCaseColumns(dataTable);
            return rows;
        }

        /// <summary>
        /// This always throws in this stub, while ODP.NET fills the data set from the ref cursor.
        /// </summary>
        public int Fill(DataSet dataSet, OracleRefCursor refCursor)
        {
            throw new NotSupportedException("The SQLite stand-in for Oracle has no ref cursors.");
        }

        private static void UpperCaseColumns(DataTable table)
        {
            foreach (DataColumn column in table.Columns)
            {
                column.ColumnName = column.ColumnName.ToUpperInvariant();
            }
        }
    }
}

namespace Oracle.DataAccess.Types
{
    public class OracleRefCursor
    {
    }
}

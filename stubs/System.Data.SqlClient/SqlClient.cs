// Stand-in for Microsoft SQL Server's ADO.NET provider (System.Data.SqlClient): SQL Server can't run
// here, so these types hand every statement to MariaDB through MySqlConnector (NuGet). Only the members
// Pelvitix.Util.SqlClient calls are here; they take precedence over net48's types of the same names.
// The SQL stays as the code builds it (T-SQL). Where MariaDB reads a T-SQL form otherwise, it is carried
// out as SQL Server would: "exec p" calls the procedure, "insert ... select @@IDENTITY" in one batch runs
// as two statements on the same connection, backslashes in literals are plain characters, and a foreign
// key violation reports SQL Server's number 547.
using System;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(connectionString);
            csb.NoBackslashEscapes = true;
            Inner = new MySqlConnection(csb.ConnectionString);
        }

        public void Open()
        {
            SqlCommand.Run(() => Inner.Open());
            new SqlCommand("set sql_mode=concat(@@sql_mode, ',NO_BACKSLASH_ESCAPES')", this).ExecuteNonQuery();
        }

        public void Close()
        {
            Inner.Close();
        }

        public SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(this, SqlCommand.Run(() => Inner.BeginTransaction()));
        }
    }

    public class SqlTransaction
    {
        internal readonly MySqlTransaction Inner;
        private readonly SqlConnection _Connection;

        internal SqlTransaction(SqlConnection connection, MySqlTransaction inner)
        {
            _Connection = connection;
            Inner = inner;
        }

        public SqlConnection Connection { get { return _Connection; } }

        public void Commit() { SqlCommand.Run(() => Inner.Commit()); }

        public void Rollback() { SqlCommand.Run(() => Inner.Rollback()); }
    }

    public class SqlCommand
    {
        private static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+([\w.]+)\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex InsertIdentity = new Regex(@"^(\s*insert\s.*?)\s*(select\s+@@IDENTITY)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly MySqlCommand _Inner = new MySqlCommand();
        private SqlTransaction _Transaction;
        public readonly SqlParameterCollection Parameters;

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction = null)
        {
            _Inner.CommandText = cmdText;
            _Inner.Connection = connection.Inner;
            Parameters = new SqlParameterCollection(_Inner.Parameters);
            Transaction = transaction;
        }

        public int CommandTimeout { get { return _Inner.CommandTimeout; } set { _Inner.CommandTimeout = value; } }

        public CommandType CommandType { get { return _Inner.CommandType; } set { _Inner.CommandType = value; } }

        public SqlTransaction Transaction
        {
            get { return _Transaction; }
            set { _Transaction = value; _Inner.Transaction = value == null ? null : value.Inner; }
        }

        public int ExecuteNonQuery() { return Run(() => Translated().ExecuteNonQuery()); }

        public object ExecuteScalar() { return Run(() => Translated().ExecuteScalar()); }

        public SqlDataReader ExecuteReader() { return new SqlDataReader(Run(() => Translated().ExecuteReader())); }

        /// <summary>
        /// The command in MariaDB's form. A leading insert of an insert-select batch runs here first.
        /// </summary>
        private MySqlCommand Translated()
        {
            string sql = _Inner.CommandText;
            Match m = Exec.Match(sql);
            if (m.Success)
                sql = "call " + m.Groups[1].Value + "()";
            m = InsertIdentity.Match(sql);
            if (m.Success)
            {
                _Inner.CommandText = m.Groups[1].Value;
                _Inner.ExecuteNonQuery();
                sql = m.Groups[2].Value;
            }
            _Inner.CommandText = sql;
            return _Inner;
        }

        /// <summary>
        /// Runs a call to MariaDB; its errors come out as SqlException.
        /// </summary>
        internal static T Run<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch (MySqlException ex)
            {
                // 1451, 1452: a row still referenced, a reference to a missing row.
                int number = ex.Number == 1451 || ex.Number == 1452 ? 547 : ex.Number;
                throw new SqlException(ex.Message, number, ex);
            }
        }

        internal static void Run(Action f)
        {
            Run(() => { f(); return 0; });
        }
    }

    public class SqlDataReader
    {
        private readonly MySqlDataReader _Inner;

        internal SqlDataReader(MySqlDataReader inner)
        {
            _Inner = inner;
        }

        public int FieldCount { get { return _Inner.FieldCount; } }

        public bool Read() { return SqlCommand.Run(() => _Inner.Read()); }

        public object GetValue(int i) { return _Inner.GetValue(i); }

        public void Close() { _Inner.Close(); }
    }

    /// <summary>
    /// The parameters of a command; MariaDB takes the type from the value.
    /// </summary>
    public class SqlParameterCollection
    {
        private readonly MySqlParameterCollection _Inner;

        internal SqlParameterCollection(MySqlParameterCollection inner)
        {
            _Inner = inner;
        }

        public MySqlParameter this[string name] { get { return _Inner[name]; } }

        public MySqlParameter Add(string name, SqlDbType type)
        {
            return _Inner.Add(new MySqlParameter(name, null));
        }

        public MySqlParameter AddWithValue(string name, object value)
        {
            return _Inner.AddWithValue(name, value);
        }
    }

    public class SqlException : Exception
    {
        public readonly int Number;

        public SqlException(string message, int number, Exception inner) : base(message, inner)
        {
            Number = number;
        }
    }
}

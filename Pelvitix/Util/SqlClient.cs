/*
 * Wraps ADO.NET access to the SQL Server database named by a connection string. It runs text
 * commands and queries, reads and writes large binary columns in chunks, and builds SQL literal
 * text from .NET values. A call without a Transaction opens its own connection through
 * GetConnection and closes it when done, while a Transaction keeps one connection and its
 * SqlTransaction open from BeginTransaction until EndTransaction. Queries go through InitQuery,
 * which returns an open Query that the caller reads and must Close; GetValue and GetValues run
 * that cycle for the caller. Statements and failures are reported to the ReportMessage callback
 * passed to the constructor or, without one, to Tracing, and most failures come back as null, -1,
 * false or an errMsg string instead of being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Pelvitix.Util
{
    public class SqlClient
    {
        /// <summary>
        /// Statement has the same value as SqlStatement, so the two compare equal;
        /// ReportSqlStatement passes SqlStatement to the callback and ReportError passes Error.
        /// </summary>
        public enum MessageTypes
        { SqlStatement = 1,
          Error        = 2,
          Statement    = SqlStatement }

        public enum DataTypeGroups
        {
            Undefined = 0,
            Text      = 1,
            Integer   = 2,
            IntNull   = 3,
            Float     = 4,
            DateTime  = 5,
            UnicodeText = 6,
            ByteArray = 7,
            Bool      = 8,
            // Names the callers use: String and Char are Text, the N'' types UnicodeText, IDATYP an
            // id column (0 = none).
            String    = Text,
            Char      = Text,
            Int       = Integer,
            IntNumeric = Integer,
            Date      = DateTime,
            NTATYP    = UnicodeText,
            NCTATYP   = UnicodeText,
            IDATYP    = IntNull
        }

        /// <summary>
        /// Bit flags, tested with a bitwise AND in MakeSqlString; DateMinToNull turns
        /// DateTime.MinValue into the literal null instead of a quoted date.
        /// </summary>
        public enum MakeSQLFlags
        {
            Default = 0,
            DateMinToNull = 1,
        }

        /// <summary>
        /// Server error numbers that ErrorNumberReplace turns into the member name, so a
        /// SqlException whose Number is 547 yields the errMsg "Foreign_Key_Violation", which
        /// ErrorNumberContained can then test for.
        /// </summary>
        public enum ErrorNumbers
        {
            Foreign_Key_Violation = 547,
        }

        /// <summary>
        /// Maps a type byte from SqlServerDataTypes to the group that MakeSqlString formats by.
        /// Types not listed, such as SQLMONEY, SQLDECIMAL, SQLNUMERIC and the SQLAOP values, fall
        /// through to Undefined, and no byte maps to UnicodeText or IntNull.
        /// </summary>
        static public DataTypeGroups ConvertDType(byte sqlType)
        {
            switch (sqlType)
            {
                case SqlServerDataTypes.SQLTEXT:
                case SqlServerDataTypes.SQLVARCHAR:
                case SqlServerDataTypes.SQLCHAR: return DataTypeGroups.Text;

                case SqlServerDataTypes.SQLINTN:
                case SqlServerDataTypes.SQLINT1:
                case SqlServerDataTypes.SQLINT2:
                case SqlServerDataTypes.SQLINT4: return DataTypeGroups.Integer;

                case SqlServerDataTypes.SQLFLT8:
                case SqlServerDataTypes.SQLFLT4:
                case SqlServerDataTypes.SQLFLTN: return DataTypeGroups.Float;

                case SqlServerDataTypes.SQLDATETIME:
                case SqlServerDataTypes.SQLDATETIM4:
                case SqlServerDataTypes.SQLDATETIMN: return DataTypeGroups.DateTime;

                case SqlServerDataTypes.SQLBIT: return DataTypeGroups.Bool;

                case SqlServerDataTypes.SQLIMAGE:
                case SqlServerDataTypes.SQLBINARY:
                case SqlServerDataTypes.SQLVARBINARY: return DataTypeGroups.ByteArray;
            }

            return DataTypeGroups.Undefined;
        }

        /// <summary>
        /// Byte codes consumed by ConvertDType; only the codes named in its switch are grouped, and
        /// all others map to Undefined.
        /// </summary>
        public class SqlServerDataTypes
        {
            public const byte SQLTEXT      = 0x23;
            public const byte SQLARRAY     = 0x24;
            public const byte SQLVARBINARY = 0x25;
            public const byte SQLINTN      = 0x26;
            public const byte SQLVARCHAR   = 0x27;
            public const byte SQLBINARY    = 0x2D;
            public const byte SQLIMAGE     = 0x22;
            public const byte SQLCHAR      = 0x2F;
            public const byte SQLINT1      = 0x30;
            public const byte SQLBIT       = 0x32;
            public const byte SQLINT2      = 0x34;
            public const byte SQLINT4      = 0x38;
            public const byte SQLMONEY     = 0x3C;
            public const byte SQLDATETIME  = 0x3D;
            public const byte SQLFLT8      = 0x3E;
            public const byte SQLFLTN      = 0x6D;
            public const byte SQLFLT4      = 0x3B;
            public const byte SQLMONEYN    = 0x6E;
            public const byte SQLDATETIMN  = 0x6F;
            public const byte SQLAOPCNT    = 0x4B;
            public const byte SQLAOPSUM    = 0x4D;
            public const byte SQLAOPAVG    = 0x4F;
            public const byte SQLAOPMIN    = 0x51;
            public const byte SQLAOPMAX    = 0x52;
            public const byte SQLAOPANY    = 0x53;
            public const byte SQLAOPNOOP   = 0x56;
            public const byte SQLMONEY4    = 0x7A;
            public const byte SQLDATETIM4  = 0x3A;

            public const byte SQLDECIMAL   = 0x6A;
            public const byte SQLNUMERIC   = 0x6C;
        }

        //  Report mechanism

        public delegate void ReportMessage(MessageTypes mtp, string contextInfo, string msg);
        /// <summary>
        /// When this is set, the callback receives all statement and error reports, and Tracing is
        /// not used for them.
        /// </summary>
        private ReportMessage _OnReportMessage;

        //-----------------------------------
        // Init
        //-----------------------------------
        private string _ConnectionString;
        public string ConnectionString { get { return _ConnectionString; } }

        /// <summary>
        /// Maximum number of SQL characters that SqlTraceString passes to reports; a negative value
        /// reports the full statement.
        /// </summary>
        public int SqlTraceLength = -1;
        /// <summary>
        /// Applied to every SqlCommand created here; 0 leaves the SqlCommand default in place.
        /// </summary>
        public int CommandTimeout = 30; // sec

        /// <summary>
        /// fct may be null, in which case reports go to Tracing. No connection is opened until a
        /// method needs one.
        /// </summary>
        public SqlClient(string connectionString, ReportMessage fct = null)
        {
            _ConnectionString = connectionString;
            _OnReportMessage = fct;
        }

        //---------------------------------------
        // Helpers
        //---------------------------------------

        private SqlConnection GetConnection(string contextInfo)
        {
            // Returns an open connection that the caller must close, or null once the failure has
            // been reported as an exception, so callers test for null instead of catching.
            SqlConnection conn;
            try
            {
                conn = new SqlConnection(_ConnectionString);
                conn.Open();
            }
            catch (System.Exception ex)
            {
                ReportError(contextInfo, ex.ToString(), true);
                conn = null;
            }

            return conn;
        }

        //---------------------------------------
        // Transaction
        //---------------------------------------

        public class Transaction
        {
            /// <summary>
            /// Set by BeginTransaction(Transaction); it stays null if the connection or the
            /// transaction could not be started, and EndTransaction then does nothing.
            /// </summary>
            public SqlTransaction Tract = null;
            private string _ContextInfo;

            public string ContextInfo { get { return _ContextInfo; } }

            /// <summary>
            /// contextInfo is passed to every report made for this transaction's work, including
            /// the Execute overloads that take no separate context.
            /// </summary>
            public Transaction(string contextInfo)
            {
                _ContextInfo = contextInfo;
            }

            //-----------------------------------
            // EndTransaction
            //-----------------------------------
            public virtual void EndTransaction(bool result)
            {
                // The transaction owns its connection, so committing or rolling back and then
                // closing the connection ends both. A null Tract means BeginTransaction failed,
                // and nothing is done.
                if (Tract != null)
                {
                    // The connection is read before Commit or Rollback because
                    // SqlTransaction.Connection returns null once the transaction has completed;
                    // read afterwards, it could not be closed.
                    SqlConnection conn = Tract.Connection;

                    if (result) Tract.Commit();
                    else Tract.Rollback();

                    conn.Close();
                }
            }
        }

        //-----------------------------------
        // BeginTransaction (a)
        //-----------------------------------
        public Transaction BeginTransaction(string contextInfo)
        {
            // Returns null when no connection or transaction could be opened, so callers must test
            // the result before using it.
            Transaction t = new Transaction(contextInfo);
            return BeginTransaction(t) ? t : null;
        }

        //-----------------------------------
        // BeginTransaction (b)
        //-----------------------------------
        public bool BeginTransaction(Transaction tract)
        {
            bool result = false;

            if (tract != null)
            {
                // Opens a fresh connection for the transaction that stays open until
                // EndTransaction closes it, so every successful call must be paired with
                // EndTransaction.
                SqlConnection conn = GetConnection(tract.ContextInfo);

                if (conn != null)
                {
                    SqlTransaction t = conn.BeginTransaction();

                    if (t != null)
                    {
                        tract.Tract = t;
                        result = true;
                    }
                }
            }

            return result;
        }

        //-----------------------------------
        // GetValue (a)
        //-----------------------------------
        public SimpleRecord[] GetValues(string sql, string contextInfo)
        {
            string errMsg;
            // ToArray(typeof(SimpleRecord)) in GetValues(c) creates a SimpleRecord[], so the cast
            // succeeds; the result is null only when the query could not be started.
            return GetValues(sql, new RowReaderFct(SimpleRecord.ReadRow), typeof(SimpleRecord), contextInfo, out errMsg) as SimpleRecord[];
        }

        //-----------------------------------
        // GetValue (b)
        //-----------------------------------
        public object GetValue(string sql, string contextInfo)
        {
            string errMsg;
            // A NULL value, an empty result and a failed query all return null here, because
            // defVal is null.
            return GetValue(sql, null, null, contextInfo, out errMsg);
        }

        //-----------------------------------
        // GetValue (c)
        //-----------------------------------
        public object GetValue(string sql, object defVal, Transaction tract, string contextInfo, out string errMsg)
        {
            // defVal is the result for a failed query, an empty result and a NULL first column
            // alike. Only errMsg tells a failed command apart, and a connection that cannot be
            // opened leaves errMsg null.
            object val = defVal;

            Query q = InitQuery(sql, tract, contextInfo, out errMsg);
            if (q != null)
            {
                if (q.Read())
                {
                    // Only column 0 of the first row is read; further rows and columns are
                    // discarded when the query is closed.
                    val = q.GetValue(0, defVal);
                }
                // Close also closes the connection when there is no transaction.
                q.Close();
            }

            return val;
        }

        //-----------------------------------
        // GetValues (a)
        //-----------------------------------
        public object[] GetValues(string sql, RowReaderFct fct, Type destTp, string contextInfo)
        {
            string errMsg;
            return GetValues(sql, fct, destTp, contextInfo, out errMsg);
        }

        //-----------------------------------
        // GetValues (b)
        //-----------------------------------

        public object[] GetValues(string sql, string contextInfo, out string errMsg)
        {
            return GetValues(
              sql,
              new RowReaderFct(SimpleRecord.ReadRow),
              typeof(SimpleRecord),
              contextInfo,
              out errMsg
            );
        }
        
        //-----------------------------------
        // GetValues (c)
        //-----------------------------------

        public object[] GetValues(string sql, RowReaderFct fct, Type destTp, string contextInfo, out string errMsg)
        {
            // Stays null only when the query could not be started, and the method then returns
            // null instead of an empty array.
            ArrayList res = null;

            Query q = InitQuery(sql, null, contextInfo, out errMsg);
            if (q != null)
            {
                res = new ArrayList();
                // Exceptions from fct or Read propagate to the caller, but finally first closes
                // the query and any connection it owns.
                try
                {
                    while (q.Read())
                    {
                        // fct reads the current row from q, and whatever it returns is collected
                        // as one element.
                        object o = fct(q);
                        res.Add(o);
                    }
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
                finally { q.Close(); }
            }

            if (res == null) return null;
            // An empty result still needs an element type for the array. destTp is used if it is
            // given; otherwise fct is called once with a null Query and the type of its result is
            // used, or String when it returns null. fct must therefore accept null whenever destTp
            // is null.
            if (res.Count == 0)
            {
                if (destTp == null)
                {
                    object o = fct(null);
                    destTp = o == null ? typeof(String) : o.GetType();
                }

                return res.ToArray(destTp) as object[];
            }

            // The array type is the runtime type of the first row's object, so every row must
            // share that type or ToArray throws. For example, an fct returning strings gives a
            // string[].
            return res.ToArray(res[0].GetType()) as object[];
        }

        //-----------------------------------
        // Execute
        //-----------------------------------

        public int Execute(string sql, string contextInfo)
        {
            string errMsg; 
            return Execute(sql, null, contextInfo, out errMsg);
        }
        public int Execute(string sql, string contextInfo, out string errMsg)
        {
            return Execute(sql, null, contextInfo, out errMsg);
        }
        /// <summary>
        /// tract.ContextInfo is read before Execute(c) is reached, so tract must not be null in
        /// this overload or the next one.
        /// </summary>
        public int Execute(string sql, Transaction tract)
        {
            string errMsg; 
            return Execute(sql, tract, tract.ContextInfo, out errMsg);
        }
        public int Execute(string sql, Transaction tract, out string errMsg)
        {
            return Execute(sql, tract, tract.ContextInfo, out errMsg);
        }
        public int Execute(string sql, Transaction tract, string contextInfo)
        {
            string errMsg; 
            return Execute(sql, tract, contextInfo, out errMsg);
        }
        public int Execute(string sql, Transaction tract, string contextInfo, out string errMsg)
        {
            // -1 is returned when the command fails or no connection could be opened. Otherwise
            // the count from ExecuteNonQuery is returned, which can be 0.
            int rowsAffected = -1;

            // The statement is reported before it runs, so the report of a failing statement comes
            // just before its error report.
            ReportSqlStatement(contextInfo, sql);
            
            errMsg = null;

            try
            {
                // With a transaction, the command runs on the transaction's connection, which is
                // left open for later statements. Without one, a new connection is opened and is
                // closed below. If GetConnection fails, conn is null and the method returns -1
                // with errMsg still null.
                SqlConnection conn = (tract == null) ? GetConnection(contextInfo) : tract.Tract.Connection;

                if (conn != null)
                {
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    if (CommandTimeout != 0)
                    {
                        cmd.CommandTimeout = CommandTimeout;
                    }
                    if (tract != null)
                    {
                        // A command on a connection that has an open transaction must be enlisted
                        // in it, or ExecuteNonQuery throws.
                        cmd.Transaction = tract.Tract;
                    }
                    cmd.CommandType = CommandType.Text;
                    
                    try
                    {
                        rowsAffected = cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        // A connection opened here is closed even if ExecuteNonQuery throws.
                        if (tract == null)
                            conn.Close();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ReportError(contextInfo, ex.ToString(), true);
                // For a SqlException whose Number is a member of ErrorNumbers, errMsg becomes that
                // member's name instead of the server text, so callers can test it with
                // ErrorNumberContained.
                if ((ex) is SqlException)
                    errMsg = ErrorNumberReplace(((SqlException)ex).Number, ex.Message);
                else errMsg = ex.Message;
            }

            return rowsAffected;
        }

        /// <summary>
        /// Runs the statements in order inside one new transaction, skipping null entries, and
        /// stops at the first statement that sets errMsg. The transaction is committed only when
        /// every statement ran without error; otherwise it is rolled back and none of the
        /// statements persist. Returns null on success, and an empty array begins and commits an
        /// empty transaction.
        /// </summary>
        public string ExecuteTransaction(string[] sql, string contextInfo)
        {
            string errMsg = null;
            Transaction tract = BeginTransaction(contextInfo);
            if (tract != null)
            {
                foreach (string stmt in sql)
                {
                    if (stmt != null)
                    {
                        // Execute resets errMsg to null at its start, so the check below sees only
                        // this statement's result.
                        Execute(stmt, tract, out errMsg);
                        if (errMsg != null)
                            break;
                    }
                }
                tract.EndTransaction(errMsg == null);
            }
            else
            {
                // Returned when no connection or transaction could be opened; nothing was
                // executed.
                errMsg = "Error in BeginTransaction";
            }
            return errMsg;
        }

        //------------------------------
        // SqlStmtNumbersReplace 
        //------------------------------

        private string ErrorNumberReplace(int errNumber, string defTxt)
        {
            // Casting any int to the enum succeeds. An undefined number converts to its digits as
            // a string, while a defined one converts to its member name, and this difference is
            // how membership is tested. For example, 547 gives "Foreign_Key_Violation" against
            // "547", so the member name is returned, while a number such as 1234 gives "1234" both
            // times and defTxt is returned.
            ErrorNumbers en = (ErrorNumbers)errNumber;
        
            if (Convert.ToString(en) != Convert.ToString((int)en))
            {
                return Convert.ToString(ErrorNumbers.Foreign_Key_Violation);
            }
            else
            {
                return defTxt;
            }
        }

        /// <summary>
        /// Matches the member name as a substring of the text that ErrorNumberReplace produces;
        /// errorMsg must not be null.
        /// </summary>
        public static bool ErrorNumberContained(string errorMsg, ErrorNumbers errorNumber)
        {
            return errorMsg.Contains(Convert.ToString(errorNumber));
        }

        //---------------------------------------
        // InitQuery
        //---------------------------------------

        public Query InitQuery(string sql, Transaction tract, string contextInfo)
        {
            string errMsg;
            return InitQuery(sql, tract, contextInfo, out errMsg);
        }

        /// <summary>
        /// Starts a query and returns a Query positioned before its first row, which the caller
        /// must Close. On failure it returns null after reporting the error, and errMsg is set when
        /// the command itself failed.
        /// </summary>
        public Query InitQuery(string sql, Transaction tract, string contextInfo, out string errMsg)
        {
            ReportSqlStatement(contextInfo, sql);

            errMsg = null;

            // With a transaction, the query runs on the transaction's connection, and Query.Close
            // leaves that connection open. Without one, the new connection is owned by the
            // returned Query.
            SqlConnection conn = (tract == null) ? GetConnection(contextInfo) : tract.Tract.Connection;

            if (conn != null)
            {
                Query queryObj = new Query(conn, tract, sql, CommandTimeout);
                // Error() leaves the long message null, so a null ErrMsgLong means ExecuteReader
                // succeeded.
                if (queryObj.ErrMsgLong == null)
                {
                    return queryObj;
                }
                else
                {
                    ReportError(contextInfo, queryObj.ErrMsgLong, false);
                    errMsg = ErrorNumberReplace(queryObj.ErrMsgNumber, queryObj.ErrMsgShort);
                    // The Query constructor clears its connection field on failure, so its Close
                    // would not close this connection; it is closed here when it was opened for
                    // this call.
                    if (tract == null)
                        conn.Close();
                }
            }

            return null;
        }

        /// <summary>
        /// Tests whether a connection can be opened by opening one and closing it again; a failure
        /// is reported through GetConnection and yields false.
        /// </summary>
        public bool IsValid(string contextInfo)
        {
            bool isValid = false;

            try
            {
                SqlConnection conn = GetConnection(contextInfo);
                if (conn != null)
                {
                    isValid = true;
                    conn.Close();
                }
            }
            catch (Exception)
            {
            }

            return isValid;
        }

        /// <summary>
        /// Holds a failed query's exception text, message and SQL Server error number. The
        /// parameterless form stands for no error, with a null long message and Number 0.
        /// </summary>
        private class Error
        {
            private string _MsgLong;

            public override string ToString()
            {
                return _MsgLong;
            }

            private string _Msg = null;

            public string Msg { get { return _Msg; } }

            private int _Number = 0;

            public int Number { get { return _Number; } }
            
            public Error(){}

            public Error(Exception ex)
            {
                _MsgLong = ex.ToString();
                _Msg = ex.Message;
                // Number stays 0 for any exception that is not a SqlException, and
                // ErrorNumberReplace treats 0 as not a member of ErrorNumbers.
                if ((ex) is SqlException)
                    _Number = ((SqlException)ex).Number;
            }
        }

        /// <summary>
        /// Runs a text query in its constructor and exposes the resulting SqlDataReader row by row.
        /// The caller must find ErrMsgLong null before calling Read, GetValue or FieldCount,
        /// because after a failure the reader is null.
        /// </summary>
        public class Query
        {
            private SqlDataReader _reader;
            private SqlConnection _conn;
            private Transaction _tract;

            private Error _Error = new Error();
            public string ErrMsgLong { get { return _Error.ToString(); } }
            public string ErrMsgShort { get { return _Error.Msg; } }
            public int ErrMsgNumber { get { return _Error.Number; } }
            
            public int FieldCount { get { return _reader.FieldCount; } }

            /// <summary>
            /// Exceptions are not thrown from here. Any failure, including a null or closed
            /// connection, is stored in _Error, and the reader and connection fields are cleared. A
            /// timeout of 0 keeps the SqlCommand default.
            /// </summary>
            public Query(SqlConnection conn, Transaction tract,  string sql, int timeout = 0)
            {
                try
                {
                    _conn = conn;
                    _tract = tract;

                    SqlCommand command = new SqlCommand(sql, conn);
                    if (timeout != 0)
                    {
                        command.CommandTimeout = timeout;
                    }
                    if (tract != null)
                    {
                        // Required when the connection has an open transaction, so that the
                        // command joins it.
                        command.Transaction = tract.Tract;
                    }
                    command.CommandType = CommandType.Text;

                    _reader = command.ExecuteReader();
                }
                catch (Exception ex)
                {
                    _conn = null;
                    _reader = null;
                    _Error = new Error(ex);
                }
            }

            public bool Read()
            {
                // Advances to the next row and returns false after the last one.
                return _reader.Read();
            }

            /// <summary>
            /// Reads column index of the current row and maps DBNull to defVal; for example, a NULL
            /// column with defVal 0 returns 0.
            /// </summary>
            public object GetValue(int index, object defVal = null)
            {
                object val = _reader.GetValue(index);

                if (val == DBNull.Value)
                {
                    return defVal;
                }
                else
                {
                    return val;
                }
            }

            /// <summary>
            /// Can be called after a failed constructor, since both fields are null then. The
            /// connection is closed only when no transaction owns it; a transaction's connection is
            /// closed by EndTransaction.
            /// </summary>
            public void Close()
            {
                if (_reader != null)
                {
                    _reader.Close();
                }
                if ((_tract == null) && (_conn != null))
                {
                    _conn.Close();
                }
            }
        }

        /// <summary>
        /// Row type used by the GetValues overloads that take no reader function: one object per
        /// column, in column order.
        /// </summary>
        public class SimpleRecord
        {
            private ArrayList _Items = new ArrayList();
            public ArrayList Items { get { return _Items; } }

            /// <summary>
            /// Matches RowReaderFct. q must not be null, which is why GetValues callers pass
            /// typeof(SimpleRecord), so that an empty result does not call this with null.
            /// </summary>
            static public SimpleRecord ReadRow(Query q)
            {
                SimpleRecord rec = new SimpleRecord();

                for (int i = 0; i < q.FieldCount; i++)
                {
                    // NULL columns become null entries, so Items.Count always equals the field
                    // count.
                    rec.Items.Add(q.GetValue(i, null));
                }

                return rec;
            }
        }

        //-----------------------------------
        // ReportError, ReportDebugInfo
        //-----------------------------------

        private void ReportError(string contextInfo, string msg, bool isException = false)
        {
            // With a callback set, the callback receives every error. Otherwise isException picks
            // the Tracing key: EXCEPTION for caught exceptions with their full text, and SQL for
            // query errors reported by InitQuery.
            if (_OnReportMessage != null)
            {
                _OnReportMessage(MessageTypes.Error, contextInfo, msg);
            }
            else
            {
                if (isException)
                    Tracing.Trace(contextInfo, Tracing.Keys.EXCEPTION, "SqlClient: " + msg);
                else
                    Tracing.Trace(contextInfo, Tracing.Keys.SQL, "SQL Error    ", msg);
            }
        }

        private void ReportSqlStatement(string contextInfo, string sql)
        {
            // The statement is shortened by SqlTraceString before it is passed to either target.
            if (_OnReportMessage != null)
            {
                _OnReportMessage(
                  MessageTypes.SqlStatement, 
                  contextInfo,
                  SqlTraceString(sql, SqlTraceLength)
                );
            }
            else
            {
                Tracing.Trace(contextInfo, Tracing.Keys.SQL, "SQL Statement", SqlTraceString(sql, SqlTraceLength));
            }
        }

        //----------------------------------------
        // Routines for Blobs
        //----------------------------------------

        public delegate object RowReaderFct(Query q);

        /// <summary>
        /// Writes the value of column, in the row whose keyColumn matches key, to a newly created
        /// or truncated file. On failure the file is deleted so that no partial file remains, and
        /// the error goes to Tracing.
        /// </summary>
        public bool ReadBlob(string destFilename, string table, string column, string keyColumn, string key, string contextInfo)
        {
            bool ok = false;
            string errMsg = null;

            FileStream destFile = null;
            try
            {
                destFile = new FileStream(destFilename, FileMode.Create, FileAccess.Write);

                ok = ReadBlob(destFile,  table, column, keyColumn, key, contextInfo, out errMsg);
            }
            catch (Exception ex)
            {
                // An error set by ReadBlob(FileStream) is kept; otherwise the exception text is
                // used, for example from creating the file.
                if (errMsg == null)
                    errMsg = ex.Message;
            }
            finally
            {
                if(destFile != null) destFile.Close();
                if (errMsg != null)
                    Tracing.Trace(contextInfo, Tracing.Keys.DEBUG, "ReadBlob", errMsg);
            }
            
            // Runs after finally has closed the stream, so the file can be deleted.
            if (!ok)
                File.Delete(destFilename);
            
            return ok;
        }

        /// <summary>
        /// Reads the value in chunks of bufSize bytes, each by its own query, and appends them to
        /// destFile; the loop ends on a chunk shorter than bufSize. For example, a 40,000,000-byte
        /// value yields 34,537,472 bytes from position 1, then 5,462,528 bytes from position
        /// 34,537,473, and stops. On failure, bytes already written stay in destFile.
        /// </summary>
        public bool ReadBlob(FileStream destFile, string table, string column, string keyColumn, string key, string contextInfo, out string errMsg)
        {
            const int bufSize = 32 * 1024 * 1024 + 960 * 1024; // 32MB + 960KB

            errMsg = null;

            // SQL substring positions are 1-based, so reading starts at 1 and then advances by the
            // number of bytes received.
            long retIndex = 1;
            // Both sides are cast to varchar(50) so that a key column of any type can be compared
            // with the string key, which is passed as a parameter; a null key is sent as an empty
            // string.
            string whereClause = string.Format(
                    "WHERE cast({0} as varchar(50)) = cast(@key as varchar(50))", QuoteIdentifier(keyColumn));

            bool ok = true;
            try
            {
                byte[] outbyte;
                int startIndex = 0;
                int retBytes;
                do
                {
                    // Table and column names go through QuoteIdentifier because they are placed
                    // into the SQL text; only the key is a parameter.
                    string sql = string.Format(
                        "SELECT substring({1}, {3}, {4}) FROM {0} {2}",
                        QuoteIdentifier(table), QuoteIdentifier(column), whereClause, retIndex, bufSize);

                    // A new connection is opened for each chunk and closed after the chunk is read.
                    SqlConnection conn = GetConnection(contextInfo);
                    // If no connection could be opened, conn is null and ExecuteScalar throws,
                    // which ends the read through the catch below.
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    if (CommandTimeout != 0)
                    {
                        cmd.CommandTimeout = CommandTimeout;
                    }
                    cmd.Parameters.AddWithValue("@key", key ?? string.Empty);

                    try
                    {
                        // ExecuteScalar returns null when no row matches, which ends the loop with
                        // false. A NULL column value fails the byte[] cast and is caught below.
                        // When several rows match, the first row's value is used.
                        outbyte = (byte[])cmd.ExecuteScalar();
                    }
                    finally
                    {
                        if (conn != null)
                            conn.Close();
                    }
                    if (outbyte != null)
                    {
                        retBytes = outbyte.Length;
                    }
                    else
                    {
                        retBytes = 0;
                        ok = false;
                    }

                    if (ok)
                    {
                        retIndex += retBytes;
                        // startIndex stays 0, so each chunk is written whole from the start of
                        // outbyte.
                        destFile.Write(outbyte, startIndex, retBytes);
                    }

                } while (ok && retBytes == bufSize);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                ok = false;
            }

            return ok;
        }

        //------------------------
        // WriteBlob
        //------------------------

        public bool WriteBlob(
          string srcfilename, 
          string table, string column, string keyColumn, string key, 
          Transaction tract, string contextInfo)
        {
            // Reads the whole file through its base stream and writes it with WriteBlob(Stream). A
            // file that cannot be opened throws from the StreamReader constructor instead of
            // returning false.
            bool commited = false;

            using (StreamReader file = new StreamReader(srcfilename))
            {
                if (file != null)
                {
                    string errMsg;
                    // With a caller's tract, true means the data was written, but it is committed
                    // only when the caller ends that transaction.
                    commited = WriteBlob(file.BaseStream, table, column, keyColumn, key, tract, contextInfo, out errMsg);
                    file.Close();

                    if (errMsg != null)
                        Tracing.Trace(contextInfo, Tracing.Keys.DEBUG, "WriteBlob", errMsg);
                }
            }

            return commited;
        }

        public bool WriteBlob(
          Stream srcData,
          string table, string column, string keyColumn, string key,
          Transaction tract, string contextInfo, 
          out string errMsg)
        {
            errMsg = null;
            bool newTract = false;
            int loop = 0;
     
            string whereClause = string.Format(
                "WHERE cast({0} as varchar(50)) = cast(@key as varchar(50))", QuoteIdentifier(keyColumn));

            string firstWriteSql =
                string.Format("UPDATE {0} SET {1} = @bytes {2}", QuoteIdentifier(table), QuoteIdentifier(column), whereClause);

            // The first statement is reported only to the callback: there is no Tracing fallback
            // here, and the append statement is not reported.
            if (_OnReportMessage != null)
            {
                _OnReportMessage(MessageTypes.SqlStatement, contextInfo, SqlTraceString(firstWriteSql, SqlTraceLength));
            }

            string append_write_sql =
              string.Format("UPDATE {0} SET {1} .write(@bytes, null, null) {2}", QuoteIdentifier(table), QuoteIdentifier(column), whereClause);

            SqlCommand dataCmd = null;

            const int buffersize = 32 * 1024 * 1024 + 960 * 1024; // 32MB + 960KB

            int startIndex = 0;
            int retBytes = 0;

            byte[] data = new byte[buffersize];

            // First Chunk: 'Ok' represents the result of the last ExecuteNonQuery():
            int ok = 1;

            try
            {
                // ok holds the rows affected by the last UPDATE, so the loop continues only while
                // each UPDATE changed exactly one row. Zero rows, for example when no key matches,
                // or several matching rows end the loop.
                while (ok == 1 && (retBytes = srcData.Read(data, startIndex, buffersize)) > 0)   // for each chunk
                {
                    // loop counts chunks. Chunk 1 prepares the replacing UPDATE, chunk 2 swaps in
                    // the appending one, and chunks 3 and later reuse that command with new bytes.
                    switch (++loop)
                    {
                        case 1:
                            if (tract == null)
                            {
                                // A transaction begun here is marked by newTract so that finally
                                // ends it; a caller's transaction is left open.
                                tract = BeginTransaction(contextInfo);
                                newTract = true;
                            }
                            
                            if (tract == null)
                            {
                                // No transaction could be started, so the loop is left below with
                                // ok at 0 and false is returned.
                                ok = 0;
                            }
                            else
                            {
                                dataCmd = new SqlCommand(firstWriteSql, tract.Tract.Connection, tract.Tract);
                                if (CommandTimeout != 0)
                                {
                                    dataCmd.CommandTimeout = CommandTimeout;
                                }
                                dataCmd.Parameters.Add("@bytes", SqlDbType.VarBinary);
                                dataCmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                            }
                            break;

                        case 2:
                            dataCmd = new SqlCommand(append_write_sql, tract.Tract.Connection, tract.Tract);
                            if (CommandTimeout != 0)
                            {
                                dataCmd.CommandTimeout = CommandTimeout;
                            }
                            dataCmd.Parameters.Add("@bytes", SqlDbType.VarBinary);
                            dataCmd.Parameters.AddWithValue("@key", key ?? string.Empty);
                            break;
                    }

                    if (ok == 0)
                        break;

                    if (startIndex != 0)
                        throw new Exception("Offset parameter must be zero. Only complete buffers are written.");

                    // Transfer to database
                    dataCmd.Parameters["@bytes"].Size = retBytes;
                    // The whole buffer is assigned, but Size limits the bytes sent to retBytes, so
                    // a short last chunk does not carry stale bytes from the previous read.
                    dataCmd.Parameters["@bytes"].Value = data;
                    ok = dataCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // After an exception, ok is cleared so the finally block rolls back the chunks
                // written before the failure.
                errMsg = ex.Message;
                ok = 0;
            }
            finally
            {
                // Commits only when the last UPDATE affected exactly one row; an exception or any
                // other row count rolls back every chunk written so far.
                if (newTract && tract != null)
                {
                    tract.EndTransaction(ok == 1);
                    tract = null;
                }
            }

            return ok == 1;
        }

        /// <summary>
        /// Brackets a table or column name for use in SQL text. A name that is already bracketed,
        /// including a multi-part one, is kept when every part is a complete bracketed part and the
        /// parts are joined by dots; ]] inside a part is read as an escaped bracket. For example,
        /// [dbo].[T] is returned unchanged, dbo.T becomes the single identifier [dbo.T], and a]b
        /// becomes [a]]b]. Anything else, including an unterminated bracket, is wrapped whole with
        /// each ] doubled.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            name = name ?? string.Empty;
            if (name.StartsWith("["))
            {
                // Already bracketed name, possibly multi-part: [schema].[object]
                StringBuilder sb = new StringBuilder();
                int i = 0;
                while (i < name.Length && name[i] == '[')
                {
                    // Finds the ] that closes the part starting at i, skipping over each ]] pair;
                    // j ends on the closing bracket, or on -1 when there is none.
                    int j = i + 1;
                    while (j >= 0)
                    {
                        j = name.IndexOf(']', j);
                        if (j >= 0 && j + 1 < name.Length && name[j + 1] == ']') j += 2;
                        else break;
                    }
                    // A part without a closing bracket, or followed by anything other than a dot,
                    // abandons sb and falls through to wrapping the whole name.
                    if (j < 0) break;
                    sb.Append(name, i, j + 1 - i);
                    i = j + 1;
                    // Reached only when the whole name has been consumed as bracketed parts.
                    if (i == name.Length) return sb.ToString();
                    if (name[i] != '.') break;
                    sb.Append('.');
                    i++;
                }
            }
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string SqlTraceString(string sql, int sqlTraceLength)
        {
            // A negative length passes sql through unchanged. Otherwise longer text is cut and
            // marked; for example, a length of 10 turns a 25-character statement into its first 10
            // characters followed by "...".
            return (sqlTraceLength < 0 || sql.Length <= sqlTraceLength) ? sql : sql.Substring(0, sqlTraceLength) + "...";
        }

        /// <summary>
        /// Turns a value into SQL literal text according to its group, and a null value becomes the
        /// literal null for every group. Strings are quoted with embedded quotes doubled, so it's
        /// becomes 'it''s', or N'it''s' for UnicodeText. Integer, Undefined and any other group
        /// without a case use ToString.
        /// </summary>
        public static string MakeSqlString(DataTypeGroups dtg, object src, MakeSQLFlags flags=0)
        {
            if (src == null)
                return "null";
            
            switch (dtg)
            {
                case DataTypeGroups.Text:
                    return '\'' + src.ToString().Replace("'", "''") + '\'';

                case DataTypeGroups.UnicodeText:
                    return 'N' +  "\'" + src.ToString().Replace("'", "''") + '\'';

                case DataTypeGroups.DateTime:
                    // Only a DateTime value is formatted, into a quoted yyyy-MM-dd HH:mm:ss form
                    // with 24-hour time. Any other value, such as a date already held in a string,
                    // is quoted as it stands.
                    if (src.GetType() == typeof(DateTime))
                    {
                        DateTime d = (DateTime)src;
                        if ((flags & MakeSQLFlags.DateMinToNull) != 0  &&  d == DateTime.MinValue)
                            return "null";
                        
                        return '\'' +  d.ToString("yyyy'-'MM'-'dd' 'HH:mm:ss") + '\'';
                    }
                    else
                    {
                        return '\'' + src.ToString() + '\'';
                    }

                case DataTypeGroups.Float:
                {
                    // en-US formatting gives a dot as the decimal separator whatever the current
                    // culture, so 1.5 is written rather than 1,5. The value must be a decimal,
                    // float or double; any other boxed type throws InvalidCastException when
                    // unboxed.
                    System.Globalization.CultureInfo cUsEn = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                    System.Globalization.NumberFormatInfo nfi = cUsEn.NumberFormat;

                    if (src is decimal)
                        return ((decimal)src).ToString(nfi);
                    if (src is float)
                        return ((float)src).ToString(nfi);
                    else
                        return ((double)src).ToString(nfi);
                }

                case DataTypeGroups.IntNull:
                    // Treats 0 as no id, so 0 gives null and 42 gives 42. src must be a boxed int,
                    // or the unboxing throws.
                    return (int)src != 0 ? src.ToString() : "null" ;

                case DataTypeGroups.ByteArray:
                    if (src is byte[])
                    {
                        // Builds a hex literal with two uppercase digits per byte; for example,
                        // bytes 10 and 255 give 0x0AFF. An empty array gives 0x, and a value that
                        // is not a byte[] gives null.
                        string retString = "0x";
                        for (int i = 0; i < ((byte[])src).Length; i++)
                            retString += ((byte[])src)[i].ToString("X2");
                        return retString;
                    }
                    return "null";

                case DataTypeGroups.Bool:
                    if(src is Boolean)
                        return ((bool)src) ? "1" : "0" ;
                    return src.ToString();

                default:
                    return src.ToString();
            }
        }

        /// <summary>
        /// Formats the current local time as a quoted DateTime literal through MakeSqlString.
        /// </summary>
        public static string MakeSqlNow()
        {
            return MakeSqlString(DataTypeGroups.DateTime, DateTime.Now);
        }

        /// <summary>
        /// Lets a caller of MakeSqlStringAuto choose a value's group instead of the choice by type,
        /// for example to send a string as Text instead of UnicodeText.
        /// </summary>
        public class TypedParam
        {
            public DataTypeGroups Tp;
            public object Value;
            public TypedParam(DataTypeGroups tp, object value)
            {
                Tp = tp;
                Value = value;
            }
        }

        /// <summary>
        /// Chooses a group from the argument's runtime type. Strings become N'' literals, long, int
        /// and short use ToString, float and double go through Float, and List&lt;int&gt; and
        /// List&lt;string&gt; become comma-separated lists for IN clauses. Every other type,
        /// including decimal, byte and char, is quoted as Text of its ToString.
        /// </summary>
        private static string MakeSqlAutoParameter(object arg, MakeSQLFlags flags)
        {
            string s = null;

            if (arg == null)
            {
                s = MakeSqlString(DataTypeGroups.Undefined, arg, flags);
            }

            else if (arg is TypedParam)
            {
                // The Value is formatted by the given Tp with the same flags, and a null Value
                // gives null.
                s = MakeSqlString(((TypedParam)arg).Tp, ((TypedParam)arg).Value, flags);
            }

            else if (arg is string)
            {
                s = MakeSqlString(DataTypeGroups.UnicodeText, arg, flags);
            }

            else if (arg is long || arg is int || arg is short)
            {
                s = MakeSqlString(DataTypeGroups.Integer, arg, flags);
            }

            else if (arg is float || arg is double)
            {
                s = MakeSqlString(DataTypeGroups.Float, arg, flags);
            }

            else if (arg is DateTime)
            {
                s = MakeSqlString(DataTypeGroups.DateTime, arg, flags);
            }
            else if (arg is Boolean)
            {
                s = MakeSqlString(DataTypeGroups.Bool, arg, flags);
            }

            else if (arg is List<int>)
            {
                List<int> data = arg as List<int>;
                StringBuilder integers = new StringBuilder();
                // For example, 1, 2 and 3 give the text 1, 2, 3, while an empty list gives an
                // empty string.
                for (int i = 0; i < data.Count; i++)
                {
                    integers.Append(data[i]);
                    if (i + 1 < data.Count)
                        integers.Append(", ");
                }
                s = integers.ToString();
            }

            else if (arg is List<string>)
            {
                List<string> data = arg as List<string>;
                StringBuilder strings = new StringBuilder();
                for (int i = 0; i < data.Count; i++)
                {
                    // Each element becomes a quoted N'' literal, and a null element becomes null.
                    strings.Append(MakeSqlString(DataTypeGroups.UnicodeText, data[i], flags));
                    if (i + 1 < data.Count)
                        strings.Append(", ");
                }
                s = strings.ToString();
            }

            else
            {
                s = MakeSqlString(DataTypeGroups.Text, arg.ToString(), flags);
            }
            return s;
        }

        /// <summary>
        /// Formats sqlTemplate with String.Format after turning each argument into a SQL literal,
        /// then rewrites comparisons with null that follow the first where into is null or is not
        /// null. For example, where a = {0} and b = {1} with arguments 5 and null gives where a = 5
        /// and b  is null. A null template returns null.
        /// </summary>
        public static string MakeSqlStringAuto(string sqlTemplate, MakeSQLFlags flags, params object[] args)
        {
            if (sqlTemplate != null)
            {
                string result;
                // A lone null argument binds to args itself, so args is null and the template is
                // returned unformatted, still holding its placeholders.
                if (args != null)
                {
                    string[] param = new string[args.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        param[i] = MakeSqlAutoParameter(args[i], flags);
                    }
                    result = String.Format(sqlTemplate, param);
                }
                else
                {
                    result = sqlTemplate;
                }

                // The first occurrence is used even inside a longer word or a string literal, and
                // everything before it is left unchanged.
                int where = result.IndexOf("where", 0, StringComparison.OrdinalIgnoreCase);  //clause is case insensitive example:WhERE
                if (where >= 0)
                {
                    // The rewrite is skipped unless null appears after the where.
                    int nullPos = result.IndexOf("null", where + 5, StringComparison.OrdinalIgnoreCase); //5 length "where"
                    if (nullPos >= 0)
                    {
                        string subString = result.Substring(where);

                        //quickly modify the string section to where clause
                        subString = ReplaceString(subString, "=null", " is null", true);
                        subString = ReplaceString(subString, "= null", " is null", true);
                        // Both spacings are handled for = and <>, while forms such as != null are
                        // left as they are.
                        subString = ReplaceString(subString, "<>null", " is not null", true);
                        subString = ReplaceString(subString, "<> null", " is not null", true);
                        result = result.Substring(0, where) + subString;
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Replaces every occurrence of oldValue, case-insensitively when ignoreCase is set, and
        /// returns the new string. After each replacement the search resumes after the inserted
        /// text, so newValue is not matched again even when it contains oldValue. For example,
        /// replacing =null with " is null" in a=null AND b=NULL gives a is null AND b is null.
        /// </summary>
        public static string ReplaceString(string s, string oldValue, string newValue, bool ignoreCase=false)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int i = 0;
            while (i >= 0)
            {
                i = s.IndexOf(oldValue, i, comparison);  //get start index of the given oldValue
                if( i >= 0)
                {
                    //string to modify into a StringBuilder
                    StringBuilder sb = new StringBuilder(s, 0, i, s.Length + (newValue.Length - oldValue.Length));

                    sb.Append(newValue);
                    sb.Append(s.Substring(i + oldValue.Length));
                    s = sb.ToString();
                    i += newValue.Length; //goto the end of the string
                }
            }
            return s;
        }
    }
}

/*
 * Wraps one SQL Server, Oracle or OLE DB provider command behind IDbCommand. Assigning a
 * PamDBConnection to Connection picks the provider from its DBType and creates the native command
 * and parameter collection; most members then switch on that type and forward to the matching
 * native command. The Execute methods record start, error and completion in DBPerformanceContainer
 * under a name taken from the first command text. They then run provider helpers that reconnect
 * and retry once on chosen errors outside a transaction. Parameter helpers map FieldType to
 * provider types and add per-provider name prefixes, and static builders turn a one-row DataTable
 * into INSERT, UPDATE or DELETE commands.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Data.OleDb;

namespace BraroRo.Data {
    /// <summary>
    /// Deriving from MarshalByRefObject means that callers in another application domain hold a
    /// proxy to this one instance rather than a copy. The three native command fields are filled by
    /// Connection assignments. A later assignment to a different provider leaves the earlier native
    /// command in its field until Dispose clears it.
    /// </summary>
    public class PamDBCommand : MarshalByRefObject, IDbCommand, ScriptSQLCommand {
        /// <summary>
        /// Key under which DBPerformanceContainer tracks this command's executions. The CommandText
        /// setter fills it from the first non-empty text it receives, cut to at most 50 characters,
        /// and never changes it after that.
        /// </summary>
        private string _name;

        /// <summary>
        /// Provider selector read by every switch in this class. It stays NONE from the
        /// parameterless constructor until Connection is assigned, and while it is NONE those
        /// switches throw ErrorUnknownDatabaseType.
        /// </summary>
        private DatabaseType _dbtype;
        private OleDbCommand _oledbcommand;
        private OracleCommand _oraclecommand;
        private SqlCommand _sqlcommand;
        /// <summary>
        /// Wrapper over the current native command's parameter collection. Each Connection
        /// assignment rebuilds it, and the CommandType setter keeps its IsStoredProcedure flag in
        /// step with the native command type.
        /// </summary>
        private PamDBParameterCollection _paramcoll;
        //-----------------------------------------------------------------------------
        public SqlCommand MSSqlCommand
        {
            // Null unless the assigned connection was SQL Server. Work done directly on this
            // native command skips the performance tracking and the reconnect-and-retry paths of
            // the Execute methods.
            get
            {
                return _sqlcommand;
            }
        }
        //-----------------------------------------------------------------------------
        public OracleCommand OracleCommand
        {
            // Null unless an Oracle connection was assigned; the same bypass of tracking and retry
            // applies to direct use.
            get
            {
                return _oraclecommand;
            }
        }
        //-----------------------------------------------------------------------------
        public OleDbCommand OleDBCommand
        {
            // Null unless an OLE DB connection was assigned; OLE DB has no retry path in any case.
            get
            {
                return _oledbcommand;
            }
        }
        //-----------------------------------------------------------------------------
        #region IDbCommand Members

        public string CommandText
        {
            get
            {
                // On SQL Server this returns the text after the setter's ':' to '@' rewrite, not
                // the exact string the caller assigned.
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.CommandText;
                    case DatabaseType.ORACLE: return _oraclecommand.CommandText;
                    case DatabaseType.OLEDB: return _oledbcommand.CommandText;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                // Only an assignment made while _name is still empty fixes the performance name. A
                // null or empty text leaves _name empty, so the next assignment registers a name
                // again, and once a real name is set, later texts run under that first name.
                if (string.IsNullOrEmpty(_name))
                {
                    var tName = value;

                    // Null becomes an empty string so that the Length check below cannot throw.
                    if (string.IsNullOrEmpty(tName))
                        tName = "";

                    // Example: an 80-character statement is registered under its first 50
                    // characters. Two different statements that share those 50 characters
                    // therefore share one performance entry.
                    if (tName.Length > 50)
                        tName = tName.Substring(0, 50);

                    _name = tName;

                    // Registration runs before the provider switch, so it still happens when
                    // _dbtype is NONE and the switch below then throws.
                    DBPerformanceContainer.RegisterCommand(_name);
                }

                switch (_dbtype)
                {
                    // Every ':' in the text becomes '@', so the ':'-prefixed placeholders written
                    // by the DataTable builders, such as ':ID', turn into SQL Server names such as
                    // '@ID' that match ConvertToMSSQLParamName. Null and empty text pass through
                    // unchanged.
                    case DatabaseType.MSSQL: _sqlcommand.CommandText = string.IsNullOrEmpty(value) ? value : value.Replace(':', '@'); return;
                    case DatabaseType.ORACLE: _oraclecommand.CommandText = value; return;
                    case DatabaseType.OLEDB: _oledbcommand.CommandText = value; return;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>
        /// For Oracle this wrapper has no timeout: the getter reports 0 and the setter drops the
        /// value without error.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.CommandTimeout;
                    case DatabaseType.ORACLE: return 0;
                    case DatabaseType.OLEDB: return _oledbcommand.CommandTimeout;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: _sqlcommand.CommandTimeout = value; return;
                    case DatabaseType.ORACLE: return;
                    case DatabaseType.OLEDB: _oledbcommand.CommandTimeout = value; return;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        public CommandType CommandType
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.CommandType;
                    case DatabaseType.ORACLE: return _oraclecommand.CommandType;
                    case DatabaseType.OLEDB: return _oledbcommand.CommandType;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                // _paramcoll is null until Connection is assigned. In that case only the native
                // switch below runs, and it throws for NONE.
                if (_paramcoll != null)
                {// for oracle
                    // AddParameter, SetParameter and the other by-name members read CommandType
                    // when they build Oracle names ('p' for stored procedures, ':' otherwise). Set
                    // the type before adding Oracle parameters, because names already added keep
                    // the prefix chosen at that time.
                    _paramcoll.IsStoredProcedure = (value == CommandType.StoredProcedure);
                }

                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: _sqlcommand.CommandType = value; return;
                    case DatabaseType.ORACLE: _oraclecommand.CommandType = value; return;
                    case DatabaseType.OLEDB: _oledbcommand.CommandType = value; return;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        public IDbConnection Connection
        {
            // Returns the native provider connection held by the inner command, not the
            // PamDBConnection object that was assigned.
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.Connection;
                    case DatabaseType.ORACLE: return _oraclecommand.Connection;
                    case DatabaseType.OLEDB: return _oledbcommand.Connection;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                // changed because OracleConnection cannot be casted on (IDbConnection)!!!
                var conn = (PamDBConnection)value;
                // The cast requires a PamDBConnection, and any other IDbConnection throws
                // InvalidCastException. A null value passes the cast and then fails with
                // NullReferenceException when DBType is read.
                _dbtype = conn.DBType;

                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        {
                            _sqlcommand = new SqlCommand();
                            _sqlcommand.Connection = conn.MSSqlConnection;
                            // CommandType here reads the brand-new native command, whose default
                            // is Text, so the wrapper starts with IsStoredProcedure false. A later
                            // CommandType assignment updates it.
                            _paramcoll = new PamDBParameterCollection(_sqlcommand.Parameters, CommandType == CommandType.StoredProcedure);
                            break;
                        }
                    case DatabaseType.ORACLE:
                        {
                            _oraclecommand = new OracleCommand();
                            _oraclecommand.Connection = conn.OracleConnection;
                            _paramcoll = new PamDBParameterCollection(_oraclecommand.Parameters, CommandType == CommandType.StoredProcedure);
                            break;
                        }
                    case DatabaseType.OLEDB:
                        {
                            _oledbcommand = new OleDbCommand();
                            _oledbcommand.Connection = conn.OleDbConnection;
                            _paramcoll = new PamDBParameterCollection(_oledbcommand.Parameters, CommandType == CommandType.StoredProcedure);
                            break;
                        }
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        public PamDBParameterCollection Parameters
        {
            // Wrapper collection used by the DataTable helpers below. It is null until Connection
            // is assigned.
            get { return _paramcoll; }
        }

        /// <summary>
        /// Code that holds this object as IDbCommand gets the native provider collection here
        /// instead of the wrapper returned by the public Parameters property.
        /// </summary>
        IDataParameterCollection IDbCommand.Parameters
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.Parameters;
                    case DatabaseType.ORACLE: return _oraclecommand.Parameters;
                    case DatabaseType.OLEDB: return _oledbcommand.Parameters;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        public IDbTransaction Transaction
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.Transaction;
                    case DatabaseType.ORACLE: return _oraclecommand.Transaction;
                    case DatabaseType.OLEDB: return _oledbcommand.Transaction;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                // The value must be the matching provider transaction (for SQL Server a
                // SqlTransaction); any other type throws InvalidCastException, and null clears it.
                // A non-null transaction turns off every reconnect-and-retry path in the Execute
                // helpers.
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: _sqlcommand.Transaction = (SqlTransaction)value; return;
                    case DatabaseType.ORACLE: _oraclecommand.Transaction = (OracleTransaction)value; return;
                    case DatabaseType.OLEDB: _oledbcommand.Transaction = (OleDbTransaction)value; return;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return _sqlcommand.UpdatedRowSource;
                    case DatabaseType.ORACLE: return _oraclecommand.UpdatedRowSource;
                    case DatabaseType.OLEDB: return _oledbcommand.UpdatedRowSource;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: _sqlcommand.UpdatedRowSource = value; return;
                    case DatabaseType.ORACLE: _oraclecommand.UpdatedRowSource = value; return;
                    case DatabaseType.OLEDB: _oledbcommand.UpdatedRowSource = value; return;
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        #endregion


        /// <summary>
        /// Leaves the command without a provider. Connection must be assigned before nearly any
        /// other member is used.
        /// </summary>
        public PamDBCommand()
        {
            _dbtype = DatabaseType.NONE;
        }

        public PamDBCommand(PamDBConnection conn)
        {
            Connection = conn;
        }

        public PamDBCommand(string cmdtext, PamDBConnection conn)
        {
            // Connection comes before CommandText because the text setter dispatches on the
            // provider type that the connection sets.
            Connection = conn;
            CommandText = cmdtext;
        }

        public PamDBCommand(string cmdtext, PamDBConnection conn, IDbTransaction transaction)
        {
            // Transaction is applied last, after Connection has created the native command that
            // receives it and CommandText has fixed the performance name.
            Connection = conn;
            CommandText = cmdtext;
            Transaction = transaction;
        }

        /// <summary>Executes a SQL statement against the Connection object of a .NET data provider and returns the number of rows affected;
        /// if log is true then writes information about the command and the command parameters to the 'log'.
        /// </summary>
        /// <returns>The number of rows affected.</returns>
        /// <remarks>You can use ExecuteNonQuery to perform catalog operations 
        /// (for example, querying the structure of a database or creating database 
        /// objects such as tables), or to change the data in a database without 
        /// using a DataSet by executing UPDATE, INSERT, or DELETE statements.
        /// 
        ///Although ExecuteNonQuery does not return any rows, any output parameters 
        ///or return values mapped to parameters are populated with data.
        ///
        ///For UPDATE, INSERT, and DELETE statements, the return value is the number 
        ///of rows affected by the command. When a trigger exists on a table being 
        ///inserted or updated, the return value includes the number of rows affected 
        ///by both the insert or update operation, and the number of rows affected by 
        ///the trigger or triggers. For all other types of statements, the return value 
        ///is -1. If a rollback occurs, the return value is also -1.
        ///
        ///SQL Server 2005 recommends that instead of using SET NOCOUNT OFF at the 
        ///start of batches, you add SET NOCOUNT ON to the end of batches, stored 
        ///procedures, and triggers to reduce network traffic. This is because the 
        ///.NET Framework SQL Server Data Provider (SqlClient) depends on the presence 
        ///of the DONE_IN_PROC(0x0FF) message that SQL Server 2005 returns after every 
        ///statement. If the server does not return this message, SqlClient does not 
        ///count on the return value being the number of rows actually affected, which 
        ///can potentially cause client applications to become unresponsive or to take 
        ///longer to execute than expected.</remarks>
        public int ExecuteNonQuery(bool log)
        {
            // Logging happens before execution, so output and return-value parameters appear in
            // the trace with their values from before the call.
            if (log)
                LogParams();

            return ExecuteNonQuery();
        }

        /// <summary>Executes the command against the Connection object of a .NET 
        /// data provider, if log is true then writes information about the command
        /// and the command parameters to the 'log'.
        /// </summary>
        /// <returns>A PamDBDataReader created by the command.</returns>
        public PamDBDataReader ExecuteReader(bool log)
        {
            // Logs the command and its parameters first, then goes through the tracked, retrying
            // ExecuteReader, which returns a PamDBDataReader wrapping the provider reader.
            if (log)
                LogParams();

            return ExecuteReader();
        }

        /// <summary>Executes a SQL statement against the Connection object of a .NET data
        /// provider, if log is true then writes information about the command
        /// and the command parameters to the 'log'.
        /// </summary>
        /// <returns>The first column of the first row in the result set returned by 
        /// the database. Additional columns or rows are ignored.</returns>
        /// <remarks>Use the ExecuteScalar method to retrieve a single value (for 
        /// example, an aggregate value) from a database. This requires less code 
        /// than using the ExecuteReader method, and then performing the operations 
        /// necessary to generate the single value using the data returned by a 
        /// IDataReader.
        /// </remarks> 
        public object ExecuteScalar(bool log)
        {
            // Logs first, then delegates to ExecuteScalar, so the scalar call gets the same
            // performance tracking and retry as the unlogged form.
            if (log)
                LogParams();

            return ExecuteScalar();
        }

        /// <summary>
        /// Logged form of the behavior-flag overload; the same cb value reaches whichever provider
        /// helper runs, including its retry.
        /// </summary>
        public PamDBDataReader ExecuteReader(CommandBehavior cb, bool log)
        {
            if (log)
                LogParams();

            return ExecuteReader(cb);
        }

        /// <summary>
        /// Write out info to 'log' about the command and the command parameters.
        /// </summary>
        private void LogParams()
        {
            // Writes through System.Diagnostics.Trace, so output goes only to the configured trace
            // listeners. Each parameter appears as ' - name->DbType->value'. With no provider set,
            // no case matches and nothing is written, because this switch has no default.
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    System.Diagnostics.Trace.WriteLine("CommandText:");
                    System.Diagnostics.Trace.WriteLine(_sqlcommand.CommandText);
                    System.Diagnostics.Trace.WriteLine("Parameters:");
                    for (int i = 0; i < _sqlcommand.Parameters.Count; i++)
                        System.Diagnostics.Trace.WriteLine(" - " + _sqlcommand.Parameters[i].ParameterName + "->" + _sqlcommand.Parameters[i].DbType + "->" + _sqlcommand.Parameters[i].Value);
                    break;
                case DatabaseType.ORACLE:
                    System.Diagnostics.Trace.WriteLine("CommandText:");
                    System.Diagnostics.Trace.WriteLine(_oraclecommand.CommandText);
                    System.Diagnostics.Trace.WriteLine("Parameters:");
                    for (int i = 0; i < _oraclecommand.Parameters.Count; i++)
                        System.Diagnostics.Trace.WriteLine(" - " + _oraclecommand.Parameters[i].ParameterName + "->" + _oraclecommand.Parameters[i].DbType + "->" + _oraclecommand.Parameters[i].Value);
                    break;
                case DatabaseType.OLEDB:
                    System.Diagnostics.Trace.WriteLine("CommandText:");
                    System.Diagnostics.Trace.WriteLine(_oledbcommand.CommandText);
                    System.Diagnostics.Trace.WriteLine("Parameters:");
                    for (int i = 0; i < _oledbcommand.Parameters.Count; i++)
                        System.Diagnostics.Trace.WriteLine(" - " + _oledbcommand.Parameters[i].ParameterName + "->" + _oledbcommand.Parameters[i].DbType + "->" + _oledbcommand.Parameters[i].Value);
                    break;
            }
        }

        IDataReader IDbCommand.ExecuteReader()
        {
            return null;
        }

        IDataReader IDbCommand.ExecuteReader(CommandBehavior cb)
        {
            return null;
        }

        #region Execute helpers

        /// <summary>
        /// Closes and reopens the same connection object. Any failure is traced and swallowed, so
        /// the caller's retry still runs and raises its own exception if the connection is still
        /// unusable.
        /// </summary>
        private void ReconnectMSSQL()
        {
            try
            {
                _sqlcommand.Connection.Close();
                _sqlcommand.Connection.Open();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Reconnect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A command gets at most one retry, and none in a transaction, which the reconnect would
        /// end. Error 11 means the connection was dropped; it is reopened and checked before the
        /// original command runs again.
        /// </summary>
        private int ExecuteMSSQLNonQuery()
        {
            // Captured before the first attempt. The exception filters use it, so inside a
            // transaction no catch clause matches and the provider's exception propagates
            // unchanged.
            bool inTransaction = _sqlcommand.Transaction != null;
            try
            {
                return _sqlcommand.ExecuteNonQuery();
            }
            catch (SqlException sqlException) when (!inTransaction)
            {
                // Example: a dropped connection raises number 11, which leads to Close and Open,
                // the SELECT 1 probe, and then one more run of the command. An exception from that
                // second run goes straight to ExecuteNonQuery.
                if (sqlException.Number == 11) // A transport-level error has occurred when sending the request to the server.
                {
                    ReconnectMSSQL();

                    // The probe uses the reopened connection with a statement that changes
                    // nothing. It checks that the link works before the real command runs a second
                    // time.
                    var probe = new SqlCommand
                    {
                        Connection = _sqlcommand.Connection,
                        CommandText = "SELECT 1"
                    };

                    try
                    {
                        // The probe carries no transaction; a command in a transaction never gets here.
                        probe.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // A second number 11 from the probe earns one more reconnect without a
                        // further check. Any other SQL error from the probe is rethrown, and the
                        // original command is not run again.
                        if (ex.Number == 11)
                            ReconnectMSSQL();
                        else
                            throw ex;
                    }

                    return _sqlcommand.ExecuteNonQuery();
                }
                else
                {
                    // Every other error number returns to the caller with no reconnect and no
                    // retry.
                    throw sqlException;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                // An InvalidOperationException outside a transaction, such as one raised when the
                // connection is not open, gets a reconnect and one rerun but no probe.
                System.Diagnostics.Trace.WriteLine("Invalid Operation Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectMSSQL();

                return _sqlcommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Follows the same retry rules as ExecuteMSSQLNonQuery. The provider reader is wrapped in
        /// a PamDBDataReader both on the first try and on the rerun.
        /// </summary>
        private PamDBDataReader ExecuteMSSQLReader()
        {
            // Inside a transaction the filters below do not match, so reader errors propagate
            // without a reconnect that would end the transaction.
            bool inTransaction = _sqlcommand.Transaction != null;
            try
            {
                return new PamDBDataReader(_sqlcommand.ExecuteReader());
            }
            catch (SqlException sqlException) when (!inTransaction)
            {
                // Error 11 path: reconnect, probe, then a second ExecuteReader on the reopened
                // connection; a failure in that second call is not caught here.
                if (sqlException.Number == 11) // A transport-level error has occurred when sending the request to the server.
                {
                    ReconnectMSSQL();

                    var probe = new SqlCommand
                    {
                        Connection = _sqlcommand.Connection,
                        CommandText = "SELECT 1"
                    };

                    try
                    {
                        probe.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // The same probe rule applies: another 11 gets one more reconnect, and any
                        // other error stops the retry.
                        if (ex.Number == 11)
                            ReconnectMSSQL();
                        else
                            throw ex;
                    }

                    return new PamDBDataReader(_sqlcommand.ExecuteReader());
                }
                else
                {
                    throw sqlException;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                // Reconnects and reruns once with no probe, as in the non-query helper.
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectMSSQL();

                return new PamDBDataReader(_sqlcommand.ExecuteReader());
            }
        }

        /// <summary>
        /// Matches the parameterless reader helper except that cb is passed to both the first run
        /// and the retry.
        /// </summary>
        private PamDBDataReader ExecuteMSSQLReader(CommandBehavior cb)
        {
            bool inTransaction = _sqlcommand.Transaction != null;
            try
            {
                return new PamDBDataReader(_sqlcommand.ExecuteReader(cb));
            }
            catch (SqlException sqlException) when (!inTransaction)
            {
                // Error 11 leads to reconnect, probe and one rerun with the same behavior flags.
                if (sqlException.Number == 11) // A transport-level error has occurred when sending the request to the server.
                {
                    ReconnectMSSQL();

                    var probe = new SqlCommand
                    {
                        Connection = _sqlcommand.Connection,
                        CommandText = "SELECT 1"
                    };

                    try
                    {
                        probe.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // A second 11 from the probe triggers another reconnect; any other number
                        // is rethrown before the retry.
                        if (ex.Number == 11)
                            ReconnectMSSQL();
                        else
                            throw ex;
                    }

                    return new PamDBDataReader(_sqlcommand.ExecuteReader(cb));
                }
                else
                {
                    throw sqlException;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectMSSQL();

                // The rerun after an InvalidOperationException also passes cb.
                return new PamDBDataReader(_sqlcommand.ExecuteReader(cb));
            }
        }

        /// <summary>
        /// Uses the same error-11 and InvalidOperationException handling as the other SQL Server
        /// helpers and returns the scalar from whichever run succeeds.
        /// </summary>
        private object ExecuteMSSQLScalar()
        {
            bool inTransaction = _sqlcommand.Transaction != null;
            try
            {
                return _sqlcommand.ExecuteScalar();
            }
            catch (SqlException sqlException) when (!inTransaction)
            {
                // Only number 11 leads to the reconnect, probe and rerun; every other SQL error is
                // rethrown below.
                if (sqlException.Number == 11) // A transport-level error has occurred when sending the request to the server.
                {
                    ReconnectMSSQL();

                    var probe = new SqlCommand
                    {
                        Connection = _sqlcommand.Connection,
                        CommandText = "SELECT 1"
                    };

                    try
                    {
                        probe.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // Probe failures follow the same rule as in the other helpers.
                        if (ex.Number == 11)
                            ReconnectMSSQL();
                        else
                            throw ex;
                    }

                    return _sqlcommand.ExecuteScalar();
                }
                else
                {
                    throw sqlException;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectMSSQL();

                return _sqlcommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Does the same close-then-open as ReconnectMSSQL on the Oracle connection; failures are
        /// only traced, so the following retry reports the real error.
        /// </summary>
        private void ReconnectOracle()
        {
            try
            {
                _oraclecommand.Connection.Close();
                _oraclecommand.Connection.Open();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Reconnect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Oracle gets one reconnect-and-retry for error code 12571 and for
        /// InvalidOperationException, outside a transaction only; it has no probe step like the
        /// SQL Server path.
        /// </summary>
        private int ExecuteOracleNonQuery()
        {
            // A non-null Oracle transaction disables both retry paths below through the exception
            // filters.
            bool inTransaction = _oraclecommand.Transaction != null;
            try
            {
                return _oraclecommand.ExecuteNonQuery();
            }
            catch (OracleException exc) when (!inTransaction)
            {
                // Only Oracle error code 12571 triggers a reconnect and rerun. The reopened
                // connection is not probed before the command runs again, and any error in the
                // rerun propagates.
                if (exc.Code == 12571)
                {
                    ReconnectOracle();

                    return _oraclecommand.ExecuteNonQuery();
                }
                else
                {
                    // Any other Oracle code returns to the caller without a retry.
                    throw exc;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                // An InvalidOperationException outside a transaction also gets one reconnect and
                // one rerun.
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectOracle();

                return _oraclecommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Applies the same single-retry rules as ExecuteOracleNonQuery, wrapping the provider
        /// reader from either run in a PamDBDataReader.
        /// </summary>
        private PamDBDataReader ExecuteOracleReader()
        {
            bool inTransaction = _oraclecommand.Transaction != null;
            try
            {
                // Except for TableDirect, the CommandBehavior flags can be combined with each other. The CommandBehavior.SequentialAccess
                // behavior allows the consumer to read large column values in chunks using the OracleDataReader.GetChunk method. 
                // OracleConnection does not support the CommandBehavior.CloseConnection.
                return new PamDBDataReader(_oraclecommand.ExecuteReader());
            }
            catch (OracleException exc) when (!inTransaction)
            {
                // Code 12571 is traced, followed by a reconnect and one more ExecuteReader.
                if (exc.Code == 12571)
                {
                    System.Diagnostics.Trace.WriteLine("Trying reconnect ...");
                    ReconnectOracle();

                    return new PamDBDataReader(_oraclecommand.ExecuteReader());
                }
                else
                {
                    throw exc;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                System.Diagnostics.Trace.WriteLine("Trying reconnect ...");
                ReconnectOracle();

                return new PamDBDataReader(_oraclecommand.ExecuteReader());
            }
        }

        /// <summary>
        /// Oracle reader with behavior flags; cb is used on both the first run and the retry.
        /// </summary>
        private PamDBDataReader ExecuteOracleReader(CommandBehavior cb)
        {
            bool inTransaction = _oraclecommand.Transaction != null;
            try
            {
                return new PamDBDataReader(_oraclecommand.ExecuteReader(cb));
            }
            catch (OracleException exc) when (!inTransaction)
            {
                if (exc.Code == 12571)
                {
                    System.Diagnostics.Trace.WriteLine("Trying reconnect ...");
                    ReconnectOracle();

                    return new PamDBDataReader(_oraclecommand.ExecuteReader(cb));
                }
                else
                {
                    throw exc;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectOracle();

                return new PamDBDataReader(_oraclecommand.ExecuteReader(cb));
            }
        }

        /// <summary>
        /// Oracle scalar with the same 12571 and InvalidOperationException retry rules; the value
        /// from whichever run succeeds is returned.
        /// </summary>
        private object ExecuteOracleScalar()
        {
            bool inTransaction = _oraclecommand.Transaction != null;
            try
            {
                return _oraclecommand.ExecuteScalar();
            }
            catch (OracleException exc) when (!inTransaction)
            {
                if (exc.Code == 12571)
                {
                    ReconnectOracle();

                    return _oraclecommand.ExecuteScalar();
                }
                else
                {
                    throw exc;
                }
            }
            catch (InvalidOperationException exc) when (!inTransaction)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + exc.Message + "\nTrying reconnect ...");
                ReconnectOracle();

                return _oraclecommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// OLE DB has no reconnect. The catch only rethrows, so provider errors reach the tracking
        /// wrapper unchanged and are counted there.
        /// </summary>
        private int ExecuteOLEDBNonQuery()
        {
            try
            {
                return _oledbcommand.ExecuteNonQuery();
            }
            catch (OleDbException)
            {
                throw;
            }
        }

        /// <summary>
        /// OLE DB reader; errors pass through without a retry.
        /// </summary>
        private PamDBDataReader ExecuteOLEDBReader()
        {
            try
            {
                return new PamDBDataReader(_oledbcommand.ExecuteReader());
            }
            catch (OleDbException)
            {
                throw;
            }
        }

        /// <summary>
        /// OLE DB reader with behavior flags; errors pass through without a retry.
        /// </summary>
        private PamDBDataReader ExecuteOLEDBReader(CommandBehavior cb)
        {
            try
            {
                return new PamDBDataReader(_oledbcommand.ExecuteReader(cb));
            }
            catch (OleDbException)
            {
                throw;
            }
        }

        /// <summary>
        /// OLE DB scalar; errors pass through without a retry.
        /// </summary>
        private object ExecuteOLEDBScalar()
        {
            try
            {
                return _oledbcommand.ExecuteScalar();
            }
            catch (OleDbException)
            {
                throw;
            }
        }
        #endregion
        //-------------------------------------------------------------------------------
        //----------------------------------------------------------------------------
        public PamDBDataReader Execute()
        {
            // Shorthand for ExecuteReader, with the same performance tracking and retry.
            return ExecuteReader();
        }
        #region IDbCommand Members

        public int ExecuteNonQuery()
        {
            // The start value from CommandStarted is handed back to CommandCompleted in the
            // finally block, so completion is recorded for success and failure alike. A failure
            // also gets CommandError before the rethrow, and the retries inside the helpers count
            // as one execution.
            var start = DBPerformanceContainer.CommandStarted(_name);

            try
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return ExecuteMSSQLNonQuery();
                    case DatabaseType.ORACLE: return ExecuteOracleNonQuery();
                    case DatabaseType.OLEDB: return ExecuteOLEDBNonQuery();
                    // With no provider set, this exception is thrown inside the try, so it is
                    // recorded as a command error and a completion too.
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            catch (Exception)
            {
                DBPerformanceContainer.CommandError(_name);
                throw;
            }
            finally
            {
                DBPerformanceContainer.CommandCompleted(_name, start);
            }
        }

        public PamDBDataReader ExecuteReader()
        {
            // For readers, completion is recorded as soon as the reader is returned, before any
            // rows are read, so the timing covers only the start of the query.
            var start = DBPerformanceContainer.CommandStarted(_name);

            try
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return ExecuteMSSQLReader();
                    case DatabaseType.ORACLE: return ExecuteOracleReader();
                    case DatabaseType.OLEDB: return ExecuteOLEDBReader();
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            catch (Exception)
            {
                DBPerformanceContainer.CommandError(_name);
                throw;
            }
            finally
            {
                DBPerformanceContainer.CommandCompleted(_name, start);
            }
        }

        public PamDBDataReader ExecuteReader(CommandBehavior cb)
        {
            // Same tracking as the parameterless form; cb is forwarded to the provider helper
            // unchanged.
            var start = DBPerformanceContainer.CommandStarted(_name);

            try
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return ExecuteMSSQLReader(cb);
                    case DatabaseType.ORACLE: return ExecuteOracleReader(cb);
                    case DatabaseType.OLEDB: return ExecuteOLEDBReader(cb);
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            catch (Exception)
            {
                DBPerformanceContainer.CommandError(_name);
                throw;
            }
            finally
            {
                DBPerformanceContainer.CommandCompleted(_name, start);
            }
        }

        public object ExecuteScalar()
        {
            // Scalar execution with the same start, error and completion bookkeeping around the
            // provider helper.
            var start = DBPerformanceContainer.CommandStarted(_name);

            try
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL: return ExecuteMSSQLScalar();
                    case DatabaseType.ORACLE: return ExecuteOracleScalar();
                    case DatabaseType.OLEDB: return ExecuteOLEDBScalar();
                    default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            catch (Exception)
            {
                DBPerformanceContainer.CommandError(_name);
                throw;
            }
            finally
            {
                DBPerformanceContainer.CommandCompleted(_name, start);
            }
        }

        public XmlReader ExecuteXmlReader()
        {
            // Runs only on SQL Server, directly on the native command, without performance
            // tracking or the reconnect retry; Oracle and OLE DB throw NotImplementedException.
            switch (_dbtype)
            {
                case DatabaseType.MSSQL: return _sqlcommand.ExecuteXmlReader();
                case DatabaseType.ORACLE: throw new NotImplementedException();
                case DatabaseType.OLEDB: throw new NotImplementedException();
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public void Cancel()
        {
            // Forwards the cancel request to the current native command; with no provider it
            // throws like the other members.
            switch (_dbtype)
            {
                case DatabaseType.MSSQL: _sqlcommand.Cancel(); return;
                case DatabaseType.ORACLE: _oraclecommand.Cancel(); return;
                case DatabaseType.OLEDB: _oledbcommand.Cancel(); return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public IDbDataParameter CreateParameter()
        {
            // Returns a new native parameter that is not yet in any collection; the caller must
            // add it.
            switch (_dbtype)
            {
                case DatabaseType.MSSQL: return _sqlcommand.CreateParameter();
                case DatabaseType.ORACLE: return _oraclecommand.CreateParameter();
                case DatabaseType.OLEDB: return _oledbcommand.CreateParameter();
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public void Prepare()
        {
            // Forwards to the provider's Prepare on the current native command.
            switch (_dbtype)
            {
                case DatabaseType.MSSQL: _sqlcommand.Prepare(); return;
                case DatabaseType.ORACLE: _oraclecommand.Prepare(); return;
                case DatabaseType.OLEDB: _oledbcommand.Prepare(); return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            // Disposes each native command that exists, including one left from an earlier
            // Connection assignment to another provider, and nulls each field. Afterwards, members
            // that reach a native command fail with NullReferenceException. A second call is
            // harmless because of the null checks.
            if (_oledbcommand != null)
            {
                _oledbcommand.Dispose();
                _oledbcommand = null;
            }
            if (_oraclecommand != null)
            {
                _oraclecommand.Dispose();
                _oraclecommand = null;
            }
            if (_sqlcommand != null)
            {
                _sqlcommand.Dispose();
                _sqlcommand = null;
            }

            GC.SuppressFinalize(this);
        }


        #endregion


        #region Parameters

        /// <summary>
        /// The index addresses the native collection in the order parameters were added; an index
        /// out of range throws from the provider collection.
        /// </summary>
        public void SetParameter(int i, object param)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:

                    // For parameters whose DbType is AnsiString (SqlDbType.VarChar, which
                    // AddParameter uses for VARCHAR and LONGVARCHAR), null or a value whose text
                    // is empty is stored as DBNull. Example: SetParameter(0, "") on a VARCHAR
                    // parameter sends NULL, while on an NVARCHAR parameter it sends an empty
                    // string.
                    if (_sqlcommand.Parameters[i].DbType == DbType.AnsiString)
                    {
                        if (param == null || param.ToString() == String.Empty)
                        {
                            _sqlcommand.Parameters[i].Value = DBNull.Value; return;
                        }
                    }
                    // Values for other parameter types, null included, are assigned exactly as
                    // given.
                    _sqlcommand.Parameters[i].Value = param;
                    return;
                case DatabaseType.ORACLE:
                    // Oracle applies the same empty-to-DBNull rule to parameters whose DbType is
                    // AnsiString.
                    if (_oraclecommand.Parameters[i].DbType == DbType.AnsiString)
                    {
                        if (param == null || param.ToString() == String.Empty)
                        {
                            _oraclecommand.Parameters[i].Value = DBNull.Value; return;
                        }
                    }
                    _oraclecommand.Parameters[i].Value = param; return;
                case DatabaseType.OLEDB:
                    // OLE DB stores the value as given, with no empty-string conversion.
                    _oledbcommand.Parameters[i].Value = param; return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public void SetParameter(string name, object param)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:

                    // The bare name gets the '@' prefix first. A name with no matching parameter
                    // makes the provider indexer throw.
                    paramName = ConvertToMSSQLParamName(name);

                    if (_sqlcommand.Parameters[paramName].DbType == DbType.AnsiString)
                    {
                        if (param == null || param.ToString() == String.Empty)
                        {
                            _sqlcommand.Parameters[paramName].Value = DBNull.Value; return;
                        }
                    }
                    _sqlcommand.Parameters[paramName].Value = param;
                    return;
                case DatabaseType.ORACLE:
                    // The Oracle prefix depends on CommandType at this moment ('pID' for stored
                    // procedures, ':ID' otherwise). It must match the setting that was in force
                    // when the parameter was added, or the lookup fails.
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);

                    if (_oraclecommand.Parameters[paramName].DbType == DbType.AnsiString)
                    {
                        if (param == null || param.ToString() == String.Empty)
                        {
                            _oraclecommand.Parameters[paramName].Value = DBNull.Value; return;
                        }
                    }
                    _oraclecommand.Parameters[paramName].Value = param; return;
                case DatabaseType.OLEDB:
                    // Setting a value by name is refused for OLE DB; the index overload works
                    // there.
                    throw new Exception("DatabaseType.OLEDB !!!");
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Converts the value with Convert.ToString, so DBNull and null both come back as an empty
        /// string; GetParameterValueEx can tell them apart.
        /// </summary>
        public string GetParameterValue(string name)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    paramName = ConvertToMSSQLParamName(name);
                    return Convert.ToString(_sqlcommand.Parameters[paramName].Value);
                case DatabaseType.ORACLE:
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);
                    return Convert.ToString(_oraclecommand.Parameters[paramName].Value);
                case DatabaseType.OLEDB:
                    // Every OLE DB name converts to '?', so this lookup uses that one name
                    // whatever name was asked for.
                    paramName = ConvertToOLEDBParamName(name);
                    return Convert.ToString(_oledbcommand.Parameters[paramName].Value);
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Returns the raw provider value, so a null output parameter comes back as DBNull.Value
        /// and typed values keep their .NET type.
        /// </summary>
        public object GetParameterValueEx(string name)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    paramName = ConvertToMSSQLParamName(name);
                    return _sqlcommand.Parameters[paramName].Value;
                case DatabaseType.ORACLE:
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);
                    return _oraclecommand.Parameters[paramName].Value;
                case DatabaseType.OLEDB:
                    paramName = ConvertToOLEDBParamName(name);
                    return _oledbcommand.Parameters[paramName].Value;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public void SetParameterDirection(string ParameterName, ParameterDirection direction)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    paramName = ConvertToMSSQLParamName(ParameterName);
                    // Prefixed as in SetParameter; the direction must be set before execution for
                    // output values to be filled.
                    _sqlcommand.Parameters[paramName].Direction = direction;
                    return;
                case DatabaseType.ORACLE:
                    // The Oracle name again depends on the current CommandType.
                    paramName = ConvertToOracleParamName(ParameterName, CommandType == CommandType.StoredProcedure);
                    _oraclecommand.Parameters[paramName].Direction = direction;
                    return;
                case DatabaseType.OLEDB:
                    paramName = ConvertToOLEDBParamName(ParameterName);
                    _oledbcommand.Parameters[paramName].Direction = direction;
                    return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        public void SetParameterDirection(int i, ParameterDirection direction)
        {
            switch (_dbtype)
            {
                // Index-based direction change; works the same way for all three providers.
                case DatabaseType.MSSQL: _sqlcommand.Parameters[i].Direction = direction; return;
                case DatabaseType.ORACLE: _oraclecommand.Parameters[i].Direction = direction; return;
                case DatabaseType.OLEDB: _oledbcommand.Parameters[i].Direction = direction; return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// srcColumn becomes the parameter's SourceColumn, which a data adapter uses to bind the
        /// parameter to a DataTable column. Each parameter added by this and the other AddParameter
        /// overloads is marked nullable.
        /// </summary>
        public void AddParameter(string name, FieldType paramtype, int size, string srcColumn)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:

                    paramName = ConvertToMSSQLParamName(name);
                    _sqlcommand.Parameters.Add(paramName, GetMSSQLDbType(paramtype), size, srcColumn).IsNullable = true;
                    return;
                case DatabaseType.ORACLE:

                    // The Oracle prefix follows CommandType at the moment of adding ('p' or ':').
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);
                    _oraclecommand.Parameters.Add(paramName, GetOracleType(paramtype), size, srcColumn).IsNullable = true;
                    return;
                case DatabaseType.OLEDB:

                    // OLE DB parameters all receive the name '?' and so are matched by position.
                    paramName = ConvertToOLEDBParamName(name);
                    _oledbcommand.Parameters.Add(paramName, GetOLEDBType(paramtype), size, srcColumn).IsNullable = true;
                    return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Adds a parameter with a size but no source column; names and types are converted per
        /// provider as in the overload above.
        /// </summary>
        public void AddParameter(string name, FieldType paramtype, int size)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    paramName = ConvertToMSSQLParamName(name);
                    _sqlcommand.Parameters.Add(paramName, GetMSSQLDbType(paramtype), size).IsNullable = true;
                    return;
                case DatabaseType.ORACLE:
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);
                    _oraclecommand.Parameters.Add(paramName, GetOracleType(paramtype), size).IsNullable = true;
                    return;
                case DatabaseType.OLEDB:
                    paramName = ConvertToOLEDBParamName(name);
                    _oledbcommand.Parameters.Add(paramName, GetOLEDBType(paramtype), size).IsNullable = true;
                    return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Adds a parameter with a type only; the provider chooses the size.
        /// </summary>
        public void AddParameter(string name, FieldType paramtype)
        {
            string paramName;

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    paramName = ConvertToMSSQLParamName(name);
                    _sqlcommand.Parameters.Add(paramName, GetMSSQLDbType(paramtype)).IsNullable = true;

                    return;
                case DatabaseType.ORACLE:
                    paramName = ConvertToOracleParamName(name, CommandType == CommandType.StoredProcedure);
                    _oraclecommand.Parameters.Add(paramName, GetOracleType(paramtype)).IsNullable = true;

                    return;
                case DatabaseType.OLEDB:
                    paramName = ConvertToOLEDBParamName(name);
                    _oledbcommand.Parameters.Add(paramName, GetOLEDBType(paramtype)).IsNullable = true;

                    return;
                default: throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Several FieldTypes collapse onto one SQL Server type: the identity variants map to their
        /// base integer type, LONGVARCHAR to VarChar, and NUMERIC_IDENTITY to Float. CURSOR has no
        /// case, so it throws ErrorUnknownDataType.
        /// </summary>
        internal static SqlDbType GetMSSQLDbType(FieldType ftype)
        {
            switch (ftype)
            {
                case FieldType.INTEGER:
                    return SqlDbType.Int;
                case FieldType.LONGINT:
                    return SqlDbType.BigInt;
                case FieldType.FLOAT:
                    return SqlDbType.Float;
                case FieldType.NUMERIC_IDENTITY:
                    return SqlDbType.Float;
                case FieldType.BOOLEAN:
                    return SqlDbType.Bit;
                case FieldType.VARCHAR:
                    return SqlDbType.VarChar;
                case FieldType.LONGVARCHAR:
                    return SqlDbType.VarChar;
                case FieldType.DATE:
                    return SqlDbType.DateTime;
                case FieldType.TEXT:
                    return SqlDbType.Text;
                case FieldType.SMALLINT:
                    return SqlDbType.SmallInt;
                case FieldType.CHAR:
                    return SqlDbType.Char;
                case FieldType.SMALLDATE:
                    return SqlDbType.SmallDateTime;
                case FieldType.VARBINARY:
                    return SqlDbType.VarBinary;
                case FieldType.INTEGER_IDENTITY:
                    return SqlDbType.Int;
                case FieldType.LONGINT_IDENTITY:
                    return SqlDbType.BigInt;
                case FieldType.SMALLINT_IDENTITY:
                    return SqlDbType.SmallInt;
                case FieldType.BLOB:
                    return SqlDbType.Image;
                case FieldType.DECIMAL:
                    return SqlDbType.Decimal;
                case FieldType.NVARCHAR:
                    return SqlDbType.NVarChar;
                case FieldType.NTEXT:
                    return SqlDbType.NText;
                case FieldType.NCHAR:
                    return SqlDbType.NChar;
                default: throw new Exception(PamDBConnection.ErrorUnknownDataType);
            }
        }

        /// <summary>
        /// INTEGER, LONGINT, DECIMAL and the integer identities all become Number, BOOLEAN becomes
        /// Int16, and both TEXT and NTEXT become NClob. VARBINARY has no case here, so it throws.
        /// </summary>
        internal static OracleType GetOracleType(FieldType ftype)
        {
            switch (ftype)
            {
                case FieldType.INTEGER:
                    return OracleType.Number;
                case FieldType.LONGINT:
                    return OracleType.Number;
                case FieldType.FLOAT:
                    return OracleType.Float;
                case FieldType.BOOLEAN:
                    return OracleType.Int16;
                case FieldType.VARCHAR:
                    return OracleType.VarChar;
                case FieldType.LONGVARCHAR:
                    return OracleType.LongVarChar;
                case FieldType.DATE:
                    return OracleType.DateTime;
                case FieldType.TEXT:
                    return OracleType.NClob;
                case FieldType.SMALLINT:
                    return OracleType.Int16;
                case FieldType.CHAR:
                    return OracleType.Char;
                case FieldType.SMALLDATE:
                    return OracleType.DateTime;
                // CURSOR appears only in this Oracle mapping; the SQL Server and OLE DB maps throw
                // for it.
                case FieldType.CURSOR:
                    return OracleType.Cursor;
                case FieldType.INTEGER_IDENTITY:
                    return OracleType.Number;
                case FieldType.LONGINT_IDENTITY:
                    return OracleType.Number;
                case FieldType.SMALLINT_IDENTITY:
                    return OracleType.Int16;
                case FieldType.NUMERIC_IDENTITY:
                    return OracleType.Float;
                case FieldType.BLOB:
                    return OracleType.Blob;
                case FieldType.DECIMAL:
                    return OracleType.Number;
                case FieldType.NVARCHAR:
                    return OracleType.NVarChar;
                case FieldType.NTEXT:
                    return OracleType.NClob;
                case FieldType.NCHAR:
                    return OracleType.NChar;
                default: throw new Exception(PamDBConnection.ErrorUnknownDataType);
            }
        }
        /// <summary>
        /// Narrower than the other maps. NVARCHAR maps to VarChar, BLOB to VarBinary and both date
        /// types to Date. CURSOR, VARBINARY, NTEXT, NCHAR, NUMERIC_IDENTITY and the integer
        /// identity types throw ErrorUnknownDataType.
        /// </summary>
        internal static OleDbType GetOLEDBType(FieldType ftype)
        {
            switch (ftype)
            {
                case FieldType.INTEGER:
                    return OleDbType.Integer;
                case FieldType.LONGINT:
                    return OleDbType.BigInt;
                case FieldType.FLOAT:
                    return OleDbType.Double;
                case FieldType.BOOLEAN:
                    return OleDbType.Boolean;
                case FieldType.VARCHAR:
                    return OleDbType.VarChar;
                case FieldType.LONGVARCHAR:
                    return OleDbType.VarChar;
                case FieldType.DATE:
                    return OleDbType.Date;
                case FieldType.TEXT:
                    return OleDbType.LongVarChar;
                case FieldType.SMALLINT:
                    return OleDbType.SmallInt;
                case FieldType.CHAR:
                    return OleDbType.Char;
                case FieldType.SMALLDATE:
                    return OleDbType.Date;
                case FieldType.BLOB:
                    return OleDbType.VarBinary;
                case FieldType.DECIMAL:
                    return OleDbType.Decimal;
                case FieldType.NVARCHAR:
                    return OleDbType.VarChar;
                default: throw new Exception(PamDBConnection.ErrorUnknownDataType);
            }
        }

        #endregion

        /// <summary>
        /// Example: 'ID' becomes 'pID' for a stored procedure and ':ID' for text, which matches the
        /// ':' placeholders the DataTable builders write.
        /// </summary>
        internal static string ConvertToOracleParamName(string pname, bool storedprocedure)
        {
            if (storedprocedure)
                return ("p" + pname);

            return (":" + pname);
        }

        internal static string ConvertToMSSQLParamName(string pname)
        {
            return ("@" + pname);
        }

        internal static string ConvertToOLEDBParamName(string pname)
        {
            // Ignores pname and returns the positional marker '?', so OLE DB parameters line up
            // with the text by order of addition.
            return "?";
        }

        #region Data table support

        /// <summary>
        /// Chooses the key column and requires exactly one row. Tables whose extended properties
        /// contain 'archiveunit' use the column named DOCID; all other tables need exactly one
        /// PrimaryKey column. Example: a two-column key throws 'Only one primary key is allowed',
        /// and two rows throw 'has more than one row'.
        /// </summary>
        private static void CheckDataTable(System.Data.DataTable table, out System.Data.DataColumn primaryKey)
        {
            primaryKey = null;

            // archivska datoteka ne mora imati primary key za sada
            if (table.ExtendedProperties.Contains("archiveunit"))
            {
                // For these tables the table's PrimaryKey setting is not consulted; a missing
                // DOCID column is the only failure.
                primaryKey = table.Columns["DOCID"];
                if (primaryKey == null)
                    throw new System.ApplicationException("Primary key is not defined for the " + table.TableName + " table !");
            }
            else
            {
                // DataTable.PrimaryKey yields an empty array when no key is set, so the Length
                // check below is the one that normally fires.
                if (table.PrimaryKey == null)
                    throw new System.ApplicationException("Primary key is not defined for the " + table.TableName + " table !");

                var pk = table.PrimaryKey;
                if (pk.Length == 0)
                    throw new System.ApplicationException("Primary key is not defined for the " + table.TableName + " table !");

                if (pk.Length > 1)
                    throw new System.ApplicationException("Only one primary key is allowed (table: " + table.TableName + ")!");

                primaryKey = pk[0];
            }

            // Zero rows and more than one row are both refused, so the builders can read Rows[0]
            // directly.
            if (table.Rows.Count == 0)
                throw new System.ApplicationException("Table: " + table.TableName + " has no row to update !");

            if (table.Rows.Count > 1)
                throw new System.ApplicationException("Table: " + table.TableName + " has more than one row !");

        }

        /// <summary>
        /// Get InsertCommand (insert data into the DataTable)
        /// </summary>
        /// <param name="table">A table holding exactly one row.</param>
        /// <returns>PamDBCommand</returns>
        public static PamDBCommand GetInsertCommand(PamDBConnection connection, System.Data.DataTable table)
        {
            // Create command
            var command = new PamDBCommand(connection);

            try
            {
                // Text type keeps Oracle names on the ':' prefix, which matches the placeholders
                // written into the statement below.
                command.CommandType = System.Data.CommandType.Text;

                System.Data.DataColumn primaryKey = null;
                CheckDataTable(table, out primaryKey);

                //Get the first row (the only one)
                System.Data.DataRow row = table.Rows[0];

                // Command text
                string commandText = "INSERT INTO " + table.TableName;
                //run thought column collection, create sql command
                bool first = true;

                string strCols = "";
                string strVals = "";

                foreach (System.Data.DataColumn column in table.Columns)
                {
                    bool isIdentity = false;

                    // The key column is left out only when its IDENTITY extended property converts
                    // to true, so the database supplies that value. Every other column, a
                    // non-identity key included, is inserted. Example: columns ID (identity), NAME
                    // and AGE on table T give 'INSERT INTO T (NAME, AGE) VALUES (:NAME, :AGE)'.
                    if (column.ColumnName == primaryKey.ColumnName && column.ExtendedProperties.Contains("IDENTITY"))
                        isIdentity = System.Convert.ToBoolean(column.ExtendedProperties["IDENTITY"]);

                    if (!isIdentity)
                    {
                        strCols += (first == true ? "" : ", ") + column.ColumnName;
                        // The placeholders use ':'; on SQL Server the CommandText setter turns
                        // them into '@'.
                        strVals += (first == true ? "" : ", ") + ":" + column.ColumnName;

                        //for the 'column' this call adds a parameter with: 
                        //- correct name, d/f type
                        //- correct origoname & datarowversion
                        command.AddParameterForDataTable(column, row);
                        // After the first added column, later names and placeholders are preceded
                        // by ', '.
                        first = false;
                    }
                }
                commandText += " (" + strCols + ") VALUES (" + strVals + ")";

                // The text is set after all parameters exist. On this fresh command, setting it
                // also fixes the performance name from the statement.
                command.CommandText = commandText;
            }
            catch (Exception ex)
            {
                // Any failure, including CheckDataTable's ApplicationException, reaches the caller
                // as a plain Exception that carries only the message.
                throw new Exception(ex.Message);
            }

            return command;
        }

        /// <summary>
        /// Get UpdateCommand (update data in the DataTable)
        /// </summary>
        /// <param name="table">A table holding exactly one row.</param>
        /// <returns>PamDBCommand</returns>
        public static PamDBCommand GetUpdateCommand(PamDBConnection connection, System.Data.DataTable table, string userName, string userHostName)
        {
            // Create command
            var command = new PamDBCommand(connection);

            try
            {
                // Text type is required here too, so that ':' names added for Oracle match the
                // placeholders.
                command.CommandType = System.Data.CommandType.Text;

                System.Data.DataColumn primaryKey = null;
                CheckDataTable(table, out primaryKey);

                //Get the first row (the only one)
                System.Data.DataRow row = table.Rows[0];

                // Command text
                string commandText = "UPDATE " + table.TableName + " SET ";
                //run thought column collection, create sql command
                bool first = true;
                // Stays false when no column differs, and in that case the method returns null
                // instead of a command.
                bool anythingToUpdate = false;

                foreach (System.Data.DataColumn column in table.Columns)
                {
                    bool isIdentity = false;
                    if (column.ColumnName == primaryKey.ColumnName && column.ExtendedProperties.Contains("IDENTITY"))
                        isIdentity = System.Convert.ToBoolean(column.ExtendedProperties["IDENTITY"]);

                    // Only columns whose Current and Original values differ as text are put in
                    // SET, and an identity key is never set. Example: NAME changed from 'A' to 'B'
                    // on table T with key ID gives 'UPDATE T SET NAME = :NAME WHERE ID = :ID_O'.
                    if (!isIdentity && IsColumnChanged(column, row))
                    {
                        commandText += (first == true ? "" : ", ") + column.ColumnName + " = :" + column.ColumnName;

                        //for the 'column' this call adds a parameter with: 
                        //- correct name, d/f type
                        //- correct origoname & datarowversion
                        command.AddParameterForDataTable(column, row);

                        first = false;
                        anythingToUpdate = true;
                    }
                }

                if (anythingToUpdate)
                {
                    // archivska datoteka ne mora imati primary key za sada
                    if (table.ExtendedProperties.Contains("archiveunit"))
                    {
                        // OLE DB has no one date function for all its providers: it gets this
                        // machine's time as a parameter.
                        string getDateFunc = "";
                        // This choice decides whether the timestamp comes from the database clock
                        // or from a parameter, as the comment above explains.
                        if (connection.DBType == DatabaseType.MSSQL)
                            getDateFunc = "GetDate()";
                        else if (connection.DBType == DatabaseType.ORACLE)
                            getDateFunc = "SYSDATE";
                        else
                        {
                            getDateFunc = ":DOCLASTMODIFIEDDATE_U";
                            command.Parameters.Add("DOCLASTMODIFIEDDATE_U", FieldType.DATE).Value = DateTime.Now;
                        }

                        // DOCVER is incremented inside the same statement, so each saved change to
                        // such a table raises its version by exactly one, together with the name
                        // and machine of the modifier.
                        commandText += ", DOCVER = DOCVER + 1, DOCLASTMODIFIEDDATE = " + getDateFunc + ", DOCLASTMODIFIEDNAME = :DOCLASTMODIFIEDNAME_U, DOCLASTMODIFIEDMACHINE = :DOCLASTMODIFIEDMACHINE_U";
                        // Null user and host names are stored as empty strings rather than DBNull.
                        command.Parameters.Add("DOCLASTMODIFIEDNAME_U", FieldType.NVARCHAR).Value = userName ?? "";
                        command.Parameters.Add("DOCLASTMODIFIEDMACHINE_U", FieldType.NVARCHAR).Value = userHostName ?? "";
                    }
                    // The key is matched on its Original value under a separate '_O' name. A key
                    // that changed can therefore appear in SET with its new value and in WHERE
                    // with its old one without a name clash.
                    commandText += " WHERE " + primaryKey.ColumnName + " = :" + primaryKey.ColumnName + "_O";

                    // The Original row version is read here, so the row must still hold its
                    // original values when this runs.
                    command.AddParameterForDataTable(primaryKey, row, System.Data.DataRowVersion.Original, primaryKey.ColumnName + "_O");

                    System.Diagnostics.Trace.WriteLine("GetUpdateCommand >> command text: " + commandText);
                    command.CommandText = commandText;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("PamDataAccess.GetUpdateCommand >> no update is reuired for table:'" + table.TableName + "'.");
                    // Callers must handle null, which means that nothing changed and nothing
                    // should be executed.
                    return null;
                }
            }
            catch (Exception ex)
            {
                // As in the insert builder, the caller sees only a plain Exception with the
                // original message.
                throw new Exception(ex.Message);
            }

            return command;
        }

        /// <summary>
        /// Get DeleteCommand (delete data from the DataTable)
        /// </summary>
        /// <param name="table">A table holding exactly one row.</param>
        /// <returns>PamDBCommand</returns>
        public static PamDBCommand GetDeleteCommand(PamDBConnection connection, System.Data.DataTable table)
        {
            // Create command
            var command = new PamDBCommand(connection);

            try
            {
                command.CommandType = System.Data.CommandType.Text;

                System.Data.DataColumn primaryKey = null;
                // Example: key ID on table T gives 'DELETE FROM T WHERE ID = :ID', valued from the
                // row's Current version.
                CheckDataTable(table, out primaryKey);

                //Get the first row (the only one)
                System.Data.DataRow row = table.Rows[0];

                // Command text
                string commandText = "DELETE FROM " + table.TableName + " WHERE " + primaryKey.ColumnName + " = :" + primaryKey.ColumnName;

                //for the 'column' this call adds a parameter with: 
                //- correct name, d/f type
                //- correct origoname & datarowversion
                command.AddParameterForDataTable(primaryKey, row);

                command.CommandText = commandText;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception with the same message.
                throw new Exception(ex.Message);
            }

            return command;
        }
        /// <summary>Adds an IDataParameter to an instance of our data provider Command class based on the Origin & Value  a particular column of a DataRow.
        /// </summary>
        /// <param name="column">An instance of a System.Data.DataColumn base on which Parameter properties will be set.</param>
        /// <param name="row">An instance of a System.Data.DataRow from which the Value will be extracted.</param>
        public void AddParameterForDataTable(System.Data.DataColumn column, System.Data.DataRow row)
        {
            // Binds the Current version under the column's own name. GetUpdateCommand uses the
            // four-argument overload to bind the Original key value under another name.
            AddParameterForDataTable(column, row, System.Data.DataRowVersion.Current, column.ColumnName);
        }

        /// <summary>Adds an IDataParameter to an instance of our data provider Command class .</summary>
        public void AddParameterForDataTable(System.Data.DataColumn column, System.Data.DataRow row, System.Data.DataRowVersion rowVersion, string parameterName)
        {
            System.Diagnostics.Trace.WriteLine("AddParameterForDataTable >> column.ColumnName:" + parameterName);

            // An existing parameter with that name is left untouched, so a second call for the
            // same column does not replace its value.
            if (Parameters.Contains(parameterName) == false)
            {
                // Each branch picks a FieldType from the column's .NET type and reads the row at
                // rowVersion; a DBNull value is sent as DBNull.
                if (column.DataType == typeof(string))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.NVARCHAR).Value = System.DBNull.Value;
                    }
                    else
                    {
                        this.Parameters.Add(parameterName, FieldType.NVARCHAR).Value = row[column.ColumnName, rowVersion].ToString();
                    }
                }
                else if (column.DataType == typeof(char))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.NCHAR).Value = System.DBNull.Value;
                    }
                    else
                    {
                        this.Parameters.Add(parameterName, FieldType.NCHAR).Value = row[column.ColumnName, rowVersion].ToString();
                    }
                }
                else if (column.DataType == typeof(short) || column.DataType == typeof(int) ||
                    column.DataType == typeof(long) || column.DataType == typeof(ushort) || column.DataType == typeof(uint) || column.DataType == typeof(ulong))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.INTEGER).Value = System.DBNull.Value;
                    }
                    else
                    {
                        // Signed and unsigned integers all go through Convert.ToInt64 into an
                        // INTEGER parameter; a ulong above long.MaxValue throws OverflowException.
                        this.Parameters.Add(parameterName, FieldType.INTEGER).Value = System.Convert.ToInt64(row[column.ColumnName, rowVersion]);
                    }
                }
                else if (column.DataType == typeof(decimal) || column.DataType == typeof(float) || column.DataType == typeof(double) ||
                    column.DataType == typeof(decimal))
                {
                    // This branch matches decimal, float and double columns, and non-null values
                    // go through Convert.ToDecimal into a FLOAT parameter.
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.FLOAT).Value = System.DBNull.Value;
                    }
                    else
                    {
                        this.Parameters.Add(parameterName, FieldType.FLOAT).Value = System.Convert.ToDecimal(row[column.ColumnName, rowVersion]);
                    }
                }
                else if (column.DataType == typeof(double))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.FLOAT).Value = System.DBNull.Value;
                    }
                    else
                    {
                        this.Parameters.Add(parameterName, FieldType.FLOAT).Value = System.Convert.ToDouble(row[column.ColumnName, rowVersion]);
                    }
                }
                else if (column.DataType == typeof(bool))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.BOOLEAN).Value = System.DBNull.Value;
                    }
                    else
                    {
                        // Booleans are sent as numbers: true becomes 1 and false becomes 0.
                        this.Parameters.Add(parameterName, FieldType.BOOLEAN).Value = System.Convert.ToInt64(row[column.ColumnName, rowVersion]);
                    }
                }
                else if (column.DataType == typeof(System.DateTime) || column.DataType == typeof(System.TimeSpan))
                {
                    if (row[column.ColumnName, rowVersion] == System.DBNull.Value)
                    {
                        this.Parameters.Add(parameterName, FieldType.DATE).Value = System.DBNull.Value;
                    }
                    else
                    {
                        // Dates are sent as they are, with their milliseconds; a TimeSpan, which
                        // also lands here, as its text.
                        object value = row[column.ColumnName, rowVersion];
                        this.Parameters.Add(parameterName, FieldType.DATE).Value = value is DateTime ? value : value.ToString();
                    }
                }
                else
                {
                    // Any other column type, such as byte[] or Guid, is refused with an
                    // ApplicationException.
                    throw new System.ApplicationException("Invalid column data type !");
                }
            }
        }

        /// <summary>
        /// Declares a typed parameter with no value, using the same type mapping as the row-based
        /// overload. An existing parameter with the same name is kept as it is.
        /// </summary>
        public void AddParameterForDataTable(System.Data.DataColumn column, string parameterName)
        {
            System.Diagnostics.Trace.WriteLine("AddParameterForDataTable >> column.ColumnName:" + parameterName);

            if (Parameters.Contains(parameterName) == false)
            {
                if (column.DataType == typeof(string))
                {
                    this.Parameters.Add(parameterName, FieldType.NVARCHAR);
                }
                else if (column.DataType == typeof(char))
                {
                    this.Parameters.Add(parameterName, FieldType.NCHAR);
                }
                else if (column.DataType == typeof(short) || column.DataType == typeof(int) ||
                    column.DataType == typeof(long) || column.DataType == typeof(ushort) || column.DataType == typeof(uint) || column.DataType == typeof(ulong))
                {
                    this.Parameters.Add(parameterName, FieldType.INTEGER);
                }
                else if (column.DataType == typeof(decimal) || column.DataType == typeof(float) || column.DataType == typeof(double) ||
                    column.DataType == typeof(decimal))
                {
                    this.Parameters.Add(parameterName, FieldType.FLOAT);
                }
                else if (column.DataType == typeof(double))
                {
                    this.Parameters.Add(parameterName, FieldType.FLOAT);
                }
                else if (column.DataType == typeof(bool))
                {
                    this.Parameters.Add(parameterName, FieldType.BOOLEAN);
                }
                else if (column.DataType == typeof(System.DateTime) || column.DataType == typeof(System.TimeSpan))
                {
                    this.Parameters.Add(parameterName, FieldType.DATE);
                }
                else
                {
                    throw new System.ApplicationException("Invalid column data type !");
                }
            }
        }

        /// <summary>Update value of original datarow based on the type of its column</summary>
        public static void UpdateColumn(System.Data.DataRow itemRow, System.Data.DataColumn column, string val, string datePattern, string dateSeparator)
        {
            // String and char columns take val exactly as given, including an empty string.
            if (column.DataType == typeof(string) || column.DataType == typeof(char))
            {
                itemRow[column] = val;
            }
            else if (column.DataType == typeof(short) || column.DataType == typeof(int) || column.DataType == typeof(long) ||
                column.DataType == typeof(ushort) || column.DataType == typeof(uint) || column.DataType == typeof(ulong) || column.DataType == typeof(bool))
            {
                // For integer and bool columns, blank or whitespace input becomes 0 when the
                // column forbids nulls and DBNull otherwise. val must not be null, because Trim is
                // called on it.
                if (val.Trim() == "")
                {
                    if (!column.AllowDBNull)
                    {
                        itemRow[column] = 0;
                    }
                    else
                    {
                        itemRow[column] = System.DBNull.Value;
                    }
                }
                else
                {
                    // Commas become dots before parsing, but Convert.ToInt64 accepts only whole
                    // numbers. Example: '1,5' becomes '1.5' and throws FormatException.
                    string tempVal = val.Replace(',', '.');
                    itemRow[column] = System.Convert.ToInt64(tempVal);
                }
            }
            else if (column.DataType == typeof(decimal))
            {
                if (val.Trim() == "")
                {
                    if (!column.AllowDBNull)
                    {
                        itemRow[column] = 0;
                    }
                    else
                    {
                        itemRow[column] = System.DBNull.Value;
                    }
                }
                else
                {
                    // Example: '1,5' becomes '1.5' and parses as 1.5 under the invariant culture,
                    // whatever the machine's locale.
                    string tempVal = val.Replace(',', '.');
                    itemRow[column] = System.Convert.ToDecimal(tempVal, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else if (column.DataType == typeof(double))
            {
                if (val.Trim() == "")
                {
                    if (!column.AllowDBNull)
                    {
                        itemRow[column] = 0;
                    }
                    else
                    {
                        itemRow[column] = System.DBNull.Value;
                    }
                }
                else
                {
                    string tempVal = val.Replace(',', '.');
                    // Double columns use the same comma-to-dot step and invariant parsing as
                    // decimal columns.
                    itemRow[column] = System.Convert.ToDouble(tempVal, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else if (column.DataType == typeof(System.DateTime) || column.DataType == typeof(System.TimeSpan))
            {
                if (val.Trim() != "")
                {
                    // A fresh format object holding the caller's short date pattern and separator
                    // drives DateTime.Parse, so the input follows datePattern rather than the
                    // machine culture. Text that does not parse throws FormatException.
                    System.Globalization.DateTimeFormatInfo tempDtfi = new System.Globalization.DateTimeFormatInfo();
                    tempDtfi.ShortDatePattern = datePattern;
                    tempDtfi.DateSeparator = dateSeparator;

                    System.Diagnostics.Trace.WriteLine("New date pattern is: '" + tempDtfi.ShortDatePattern + "', value is: '" + val + "'");

                    System.DateTime dt = System.DateTime.Parse(val, tempDtfi);
                    itemRow[column] = dt;
                }
                else if (column.AllowDBNull)
                {
                    itemRow[column] = System.DBNull.Value;
                }
                else
                {
                    // Blank input for a date column that forbids nulls is refused instead of being
                    // set to a default.
                    throw new System.ApplicationException("Column:" + column.ColumnName + " doesn't allow NULL values.");
                }
            }
            else
            {
                // Column types outside the handled set are refused, matching the rule in
                // AddParameterForDataTable.
                throw new System.ApplicationException("Invalid column data type !");
            }
        }

        private static bool IsColumnChanged(System.Data.DataColumn column, System.Data.DataRow row)
        {
            // Compares the Current and Original values as text, so DBNull and an empty string
            // count as equal. A row without an Original version, such as a newly added one, makes
            // the indexer throw.
            return row[column.ColumnName, System.Data.DataRowVersion.Current].ToString() != row[column.ColumnName, System.Data.DataRowVersion.Original].ToString();
        }
        #endregion
    }
}

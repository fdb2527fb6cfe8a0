using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Data.OracleClient;

namespace BraroRo.Data
{
    /// <summary>
    /// PamDBConnection instance represents a connection to a database.
    /// </summary>
    public class PamDBConnection :
        MarshalByRefObject, IDbConnection
    {
        /// <summary>
        /// These messages are shared by the adapter and command builder classes, which throw them
        /// for any DatabaseType outside MSSQL, ORACLE and OLEDB.
        /// </summary>
        internal static string ErrorUnknownDatabaseType = "unknown database type!!!";

        internal static string ErrorUnknownDataType = "unknown data type!!!";

        internal static string WarningConnectionAlreadyOpen =
            "The connection is already open. Did you close it last time?";
        // determines the type of database to connect to

        internal string FullConnectionString;
        /// <summary>
        /// Exactly one of the three provider connections is non-null after initialized runs, chosen
        /// by this value; NONE leaves all three null.
        /// </summary>
        private DatabaseType _dbtype;
        private OracleConnection _oracleconn = null;
        private SqlConnection _sqlconn = null;
        private OleDbConnection _oledbconn = null;

        /// <summary>
        /// Gets the database type.<br>
        /// </summary>
        /// <value>The DB type.</value>
        public DatabaseType DBType
        {
            get
            {
                return _dbtype;
            }
        }

        /// <summary>  
        /// Gets or sets the string used to open a database.<br>
        /// </summary>
        public string ConnectionString
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        return _sqlconn.ConnectionString;
                    case DatabaseType.ORACLE:
                        return _oracleconn.ConnectionString;
                    case DatabaseType.OLEDB:
                        return _oledbconn.ConnectionString;
                    default:
                        throw new Exception(ErrorUnknownDatabaseType);
                }
            }
            set
            {
                // The raw string is kept so the adapter can build a fresh provider connection when
                // it reconnects after a dropped link.
                FullConnectionString = value;
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        _sqlconn.ConnectionString = value;
                        break;
                    case DatabaseType.ORACLE:
                        _oracleconn.ConnectionString = value;
                        break;
                    case DatabaseType.OLEDB:
                        _oledbconn.ConnectionString = value;
                        break;
                    default:
                        // On an unknown type the stored string is cleared before throwing, so a
                        // later reconnect never uses a string that was not applied to any
                        // connection.
                        FullConnectionString = "";
                        throw new Exception(ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets the time to wait while trying to establish a connection before terminating the
        /// attempt and generating an error.
        /// </summary>
        public int ConnectionTimeout
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        return _sqlconn.ConnectionTimeout;
                    case DatabaseType.ORACLE:
                        // Oracle reports no timeout here; 0 is returned rather than reading the
                        // Oracle connection.
                        return 0;
                    case DatabaseType.OLEDB:
                        return _oledbconn.ConnectionTimeout;
                    default:
                        throw new Exception(ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets the name of the current database or the database to be used after a
        /// connection is opened.
        /// </summary>
        public string Database
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        return _sqlconn.Database;
                    case DatabaseType.ORACLE:
                        // Oracle has no current-database name through this class, so an empty
                        // string is returned.
                        return "";
                    case DatabaseType.OLEDB:
                        return _oledbconn.Database;
                    default:
                        throw new Exception(ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets the current state of the connection.
        /// </summary>
        /// <value>The state.</value>
        public ConnectionState State
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        return _sqlconn.State;
                    case DatabaseType.ORACLE:
                        return _oracleconn.State;
                    case DatabaseType.OLEDB:
                        return _oledbconn.State;
                    default:
                        throw new Exception(ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>
        /// Operator that represents an SqlConection.        
        /// </summary>
        public SqlConnection MSSqlConnection
        {
            get { return _sqlconn; }
        }

        /// <summary>
        /// Operator that represents an OracleConnection.        
        /// </summary>
        public OracleConnection OracleConnection
        {
            get { return _oracleconn; }
        }


        /// <summary>
        /// Operator that represents an OleDbConnection.        
        /// </summary>
        public OleDbConnection OleDbConnection
        {
            get { return _oledbconn; }
        }

        /// <summary>  
        /// Initializes a new instance of the PamDBConnection class with no dbtype.<br>       
        /// </summary>
        public PamDBConnection()
        {
            // With NONE no provider connection exists, so every member that switches on the type
            // throws until initialized is called.
            _dbtype = DatabaseType.NONE;
        }
        /// <summary>  
        /// Initializes a new instance of the PamDBConnection class.<br>
        /// </summary>
        /// <param name="dbtype">DatabaseType as an instance of <see cref="DatabaseType"/> class.</param> 
        public PamDBConnection(DatabaseType dbtype)
        {
            // Throws for NONE or any unknown type, so a connection built this way always has its
            // provider connection.
            initialized(dbtype);
        }
        /// <summary>  
        /// Begins a database transaction with the specified IsolationLevel value.
        /// </summary>
        /// <param name="IsolationLevel">The transaction IsolationLevel.</param>
        /// <returns>An object representing the new transaction.</returns>
        public IDbTransaction BeginTransaction(IsolationLevel IsolationLevel)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    return _sqlconn.BeginTransaction(IsolationLevel);
                case DatabaseType.ORACLE:
                    return _oracleconn.BeginTransaction(IsolationLevel);
                case DatabaseType.OLEDB:
                    return _oledbconn.BeginTransaction(IsolationLevel);
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }
        /// <summary>  
        /// Begins a database transaction.
        /// </summary>
        /// <returns>An object representing the new transaction.</returns>
        public IDbTransaction BeginTransaction()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    return _sqlconn.BeginTransaction();
                case DatabaseType.ORACLE:
                    return _oracleconn.BeginTransaction();
                case DatabaseType.OLEDB:
                    return _oledbconn.BeginTransaction();
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }
        /// <summary>  
        /// Closes the connection to the database.<br>
        /// This is the preferred method of closing any open connection.
        /// </summary>
        public void Close()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    _sqlconn.Close();
                    break;
                case DatabaseType.ORACLE:
                    _oracleconn.Close();
                    break;
                case DatabaseType.OLEDB:
                    _oledbconn.Close();
                    break;
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }
        /// <summary>  
        /// Creates and returns a command object associated with the underlying connection.
        /// </summary>
        /// <returns>A command object.</returns>
        public IDbCommand CreateCommand()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    return _sqlconn.CreateCommand();
                case DatabaseType.ORACLE:
                    return _oracleconn.CreateCommand();
                case DatabaseType.OLEDB:
                    return _oledbconn.CreateCommand();
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }

        /// <summary>  
        /// Opens a database connection.
        /// </summary>    
        public void Open()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    // Opening an already open connection only writes a trace warning instead of
                    // letting the provider throw, so a repeated Open is harmless.
                    if (_sqlconn.State != ConnectionState.Open)
                    {
                        _sqlconn.Open();
                    }
                    else
                    {
                        Trace.WriteLine(WarningConnectionAlreadyOpen);
                    }
                    break;
                case DatabaseType.ORACLE:
                    if (_oracleconn.State != ConnectionState.Open)
                    {
                        _oracleconn.Open();
                    }
                    else
                    {
                        Trace.WriteLine(WarningConnectionAlreadyOpen);
                    }
                    break;
                case DatabaseType.OLEDB:
                    if (_oledbconn.State != ConnectionState.Open)
                    {
                        _oledbconn.Open();
                    }
                    else
                    {
                        Trace.WriteLine(WarningConnectionAlreadyOpen);
                    }

                    break;
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }
        /// <summary>  
        /// Changes the current database for an open PamDBConnection.<br> 
        /// Note:The databaseName argument must represent a legitimate database name if its database type
        /// is MSSQL or OLEDB.
        /// </summary> 
        /// <param name="databaseName">
        /// The name of the database for a connection. 
        /// The name cannot contain a null value, an empty string, or a database name that is missing from
        /// the database server.
        /// </param>
        public void ChangeDatabase(string databaseName)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    _sqlconn.ChangeDatabase(databaseName);
                    break;
                case DatabaseType.ORACLE:
                    // Oracle ignores the request, so the name is neither checked nor applied.
                    break;
                case DatabaseType.OLEDB:
                    _oledbconn.ChangeDatabase(databaseName);
                    break;
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }

        /// <summary>  
        /// Releases all resources used by the PamDBConnection.
        /// </summary>    
        public void Dispose()
        {
            // Each provider connection is disposed and nulled, so a second Dispose does nothing;
            // members used after Dispose meet null fields.
            if (_oracleconn != null)
            {
                _oracleconn.Dispose();
                _oracleconn = null;
            }
            if (_sqlconn != null)
            {
                _sqlconn.Dispose();
                _sqlconn = null;
            }
            if (_oledbconn != null)
            {
                _oledbconn.Dispose();
                _oledbconn = null;
            }
        }

        /// <summary>  
        /// Initialize database connections.
        /// </summary> 
        public void initialized(DatabaseType dbtype)
        {
            // Calling this again replaces the type but does not dispose a connection made for an
            // earlier type.
            _dbtype = dbtype;

            switch (_dbtype)
            {
                case DatabaseType.ORACLE:
                    _oracleconn = new OracleConnection();
                    break;
                case DatabaseType.MSSQL:
                    _sqlconn = new SqlConnection();
                    break;
                case DatabaseType.OLEDB:
                    _oledbconn = new OleDbConnection();
                    break;
                default:
                    throw new Exception(ErrorUnknownDatabaseType);
            }
        }
    } // end of class PamDBConnection
}

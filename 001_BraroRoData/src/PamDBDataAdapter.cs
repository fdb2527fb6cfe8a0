using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Data.OleDb;

namespace BraroRo.Data
{
    /// <summary>
    /// PamDBDataAdapter instance represents aset of data commands and a database connection that are used to fill the DataSet 
    /// and update a data source.
    /// </summary>
    public class PamDBDataAdapter :
        MarshalByRefObject, IDataAdapter
    {
        /// <summary>
        /// Used only by the parameterless Fill and TypedDataSet; the other Fill overloads take
        /// their own data set.
        /// </summary>
        private DataSet _DS;
        private string tableName;
        /// <summary>
        /// Only the provider adapter matching this type is created; the other two stay null.
        /// </summary>
        private DatabaseType _dbtype;
        private OleDbDataAdapter _oledbda = null;
        private OracleDataAdapter _oracleda = null;
        private SqlDataAdapter _sqlda = null;
        private PamDBCommand _selectCommand = null;
        private PamDBCommand _insertCommand = null;
        private PamDBCommand _updateCommand = null;
        private PamDBCommand _deleteCommand = null;

        internal DatabaseType DBType
        {
            get { return _dbtype; }
        }

        internal OleDbDataAdapter OleDBDA
        {
            get { return _oledbda; }
        }

        internal OracleDataAdapter OracleDA
        {
            get { return _oracleda; }
        }

        internal SqlDataAdapter MSSQLDA
        {
            get { return _sqlda; }
        }

        /// <summary>  
        /// Initializes a new instance of the PamDBDataAdapter class.
        /// </summary>
        public PamDBDataAdapter()
        {
        }

        /// <summary>  
        /// Gets TypedDataSet.<br>
        /// This property accesses the following instance variable:_DS.
        /// </summary>
        /// <value>The typed data set.</value>
        public DataSet TypedDataSet
        {
            get
            {
                if (_DS == null)
                {
                    // Reading before a data set is assigned throws rather than returning null.
                    throw new Exception("DataSet is empty");
                }
                return _DS;
            }
            set
            {
                _DS = value;
            }

        }


        /// <summary>
        /// Gets or sets the name of the source table to map to the DataTable; unset, the fills
        /// take the providers' default name, "Table".
        /// </summary>  
        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }
        /// <summary>
        /// Adds or refreshes rows in the System.Data.DataSet to match those in the data source using
        /// the System.Data.DataSet and System.Data.DataTable names, and retrieves a set of
        /// primary key columns.
        /// </summary>
        /// <returns>The number of rows successfully added to or refreshed in the <see cref="DataSet" />.</returns>
        public int Fill()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Fill(_DS, tableName ?? "Table");
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Fill(_DS, tableName ?? "Table");
                }
                case DatabaseType.OLEDB:
                {
                    // OLE DB fills nothing and reports zero rows, even though an OLE DB adapter
                    // exists.
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }
        /// <summary> 
        /// Adds or refreshes rows in the specified System.Data.DataSet.
        /// </summary>
        /// <param name="dataSet">A <see cref="DataSet" /> to fill with records and, if necessary, schema.</param>
        /// <returns>The number of rows successfully added to or refreshed in the <see cref="DataSet" />.</returns>
        public int Fill(DataSet dataSet)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Fill(dataSet, tableName ?? "Table");
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Fill(dataSet, tableName ?? "Table");
                }
                case DatabaseType.OLEDB:
                {
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }
        /// <summary>  
        /// Adds or refreshes rows in a specified range in the specified <see cref="DataTable" />.
        /// </summary>
        /// <param name="tbl">The System.Data.DataTable to fill with records.</param>
        /// <returns>The number of rows successfully added to or refreshed in the <see cref="DataSet" />.</returns>
        public int Fill(DataTable tbl)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Fill(tbl);
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Fill(tbl);
                }
                case DatabaseType.OLEDB:
                {
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Adds or refreshes rows in a specified range in the specified DataSet.
        /// </summary>
        /// <param name="dataSet">A <see cref="DataSet" /> to fill with records and, if necessary, schema.</param>
        /// <param name="srctable">The source table name.</param>
        /// <returns>The number of rows successfully added to or refreshed in the <see cref="DataSet" />.</returns>
        public int Fill(DataSet dataSet, string srctable)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    try
                    {
                        // The table name is stored before filling, so it stays changed even if the
                        // fill throws.
                        tableName = srctable;
                        return _sqlda.Fill(dataSet, tableName);
                    }
                    catch (SqlException e)
                    {
                        // On SQL Server error 11 the select command gets a new connection built
                        // from the stored full connection string and the fill is retried once; a
                        // second failure escapes as a SqlException.
                        if (e.Number == 11)
                        {
                            // SelectCommand is set only by the command-based constructors or the
                            // setter; when null, or when its Connection is not a PamDBConnection,
                            // this line throws instead of retrying.
                            string FullConnectionString = (this.SelectCommand.Connection as PamDBConnection).FullConnectionString;
                            _sqlda.SelectCommand.Connection = new SqlConnection(FullConnectionString);

                            tableName = srctable;
                            return _sqlda.Fill(dataSet, tableName);
                        }
                        // Other errors go to the caller as they are.
                        throw;
                    }
                }
                case DatabaseType.ORACLE:
                {
                    try
                    {
                        tableName = srctable;
                        return _oracleda.Fill(dataSet, tableName);
                    }
                    catch (OracleException e)
                    {
                        // Oracle error 12571 gets the same single reconnect and retry as SQL
                        // Server error 11.
                        if (e.Code == 12571)
                        {
                            string FullConnectionString = (this.SelectCommand.Connection as PamDBConnection).FullConnectionString;
                            _oracleda.SelectCommand.Connection = new OracleConnection(FullConnectionString);
                            tableName = srctable;
                            return _oracleda.Fill(dataSet, tableName);
                        }
                        throw;
                    }
                }
                case DatabaseType.OLEDB:
                {
                    tableName = srctable;
                    // OLE DB records the table name but reads no rows.
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>  
        /// Adds or refreshes rows in a specified range in the <see cref="DataSet" />  to match those in the data source using the
        /// specified DataSet and System.Data.DataTable names.
        /// </summary>
        /// <param name="dataSet">A <see cref="DataSet" /> to fill with records and, if necessary, schema.</param>
        /// <param name="startRecord">The zero-based record number to start with.</param>
        /// <param name="maxRecords">The maximum number of records to retrieve.</param>
        /// <param name="srctable">The source table name.</param>
        /// <returns>The number of rows successfully added to or refreshed in the <see cref="DataSet" />.</returns>
        public int Fill(DataSet dataSet, int startRecord, int maxRecords, string srctable)
        {
            switch (_dbtype)
            {
                    #region Database - MSSQL

                case DatabaseType.MSSQL:
                {
                    try
                    {
                        tableName = srctable;
                        // startRecord is zero-based; for example startRecord 20 and maxRecords 10
                        // asks for rows 21 to 30 of the result.
                        return _sqlda.Fill(dataSet, startRecord, maxRecords, tableName);
                    }
                    catch (SqlException e)
                    {
                        if (e.Number == 11)
                        {
                            string FullConnectionString =
                                (this.SelectCommand.Connection as PamDBConnection).FullConnectionString;
                            _sqlda.SelectCommand.Connection = new SqlConnection(FullConnectionString);

                            tableName = srctable;
                            return _sqlda.Fill(dataSet, startRecord, maxRecords, tableName);
                        }
                        throw;
                    }
                }
                    #endregion

                    #region Database - ORACLE

                case DatabaseType.ORACLE:
                {
                    try
                    {
                        tableName = srctable;
                        return _oracleda.Fill(dataSet, startRecord, maxRecords, tableName);
                    }
                    catch (OracleException e)
                    {
                        if (e.Code == 12571)
                        {
                            string FullConnectionString =
                                (this.SelectCommand.Connection as PamDBConnection).FullConnectionString;
                            _oracleda.SelectCommand.Connection = new OracleConnection(FullConnectionString);

                            tableName = srctable;
                            return _oracleda.Fill(dataSet, startRecord, maxRecords, tableName);
                        }
                        throw;
                    }
                }
                    #endregion

                    #region Database - OLEDB

                case DatabaseType.OLEDB:
                {
                    tableName = srctable;
                    return 0;
                }

                    #endregion
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PamDBDataAdapter"/> class with the specified <see cref="DatabaseType" /> object.
        /// </summary>
        /// <param name="dbType">The DatabaseType.</param>
        public PamDBDataAdapter(DatabaseType dbType)
        {
            switch (dbType)
            {
                case DatabaseType.MSSQL:
                    _dbtype = dbType;
                    _sqlda = new SqlDataAdapter();
                    break;

                case DatabaseType.ORACLE:
                    _dbtype = dbType;
                    _oracleda = new OracleDataAdapter();
                    break;

                case DatabaseType.OLEDB:
                    _dbtype = dbType;
                    _oledbda = new OleDbDataAdapter();
                    break;

                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PamDBDataAdapter"/> class with a PamDBConnection object and the specified
        /// command text.
        /// </summary> 
        /// <param name="commandText">The text of the command.</param>
        /// <param name="connection">A connection object.</param>
        public PamDBDataAdapter(string commandText, PamDBConnection connection)
        {
            if (connection == null)
            {
                throw new Exception("Wrong connection!!!");
            }

            // This local shadows the field; the field is set only inside the matching case, so an
            // unknown type leaves it unset when the exception is thrown.
            DatabaseType _dbtype = connection.DBType;

            // The wrapper command is stored for the reconnect path, while the provider adapter
            // receives its own command built from the same text.
            _selectCommand = new PamDBCommand(commandText, connection);

            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    this._dbtype = _dbtype;
                    _sqlda = new SqlDataAdapter(commandText, connection.MSSqlConnection);
                    break;

                case DatabaseType.ORACLE:
                    this._dbtype = _dbtype;
                    _oracleda = new OracleDataAdapter(commandText, connection.OracleConnection);
                    break;

                case DatabaseType.OLEDB:
                    this._dbtype = _dbtype;
                    _oledbda = new OleDbDataAdapter(commandText, connection.OleDbConnection);
                    break;

                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }
        /// <summary>
        /// Initializes a new instance of the PamDBDataAdapter class with a PamDBCommand object.
        /// </summary>
        /// <param name="selectCommand">A <see cref="PamDBCommand" /> that is a select command.</param>
        public PamDBDataAdapter(PamDBCommand selectCommand)
        {
            // The check is on the command's Connection, so a command with no connection is
            // rejected before any provider is chosen.
            if (selectCommand.Connection == null)
                throw new Exception("The connection object is not set !");

            _selectCommand = selectCommand;

            // The provider is picked from the runtime type of the command's connection, not from a
            // DatabaseType value.
            if (selectCommand.Connection is OracleConnection)
            {
                this._dbtype = DatabaseType.ORACLE;
                OracleCommand cmd = selectCommand.OracleCommand;
                _oracleda = new OracleDataAdapter(cmd);
            }
            else if (selectCommand.Connection is SqlConnection)
            {
                this._dbtype = DatabaseType.MSSQL;
                SqlCommand cmd = selectCommand.MSSqlCommand;
                _sqlda = new SqlDataAdapter(cmd);
            }
            else if (selectCommand.Connection is OleDbConnection)
            {
                this._dbtype = DatabaseType.OLEDB;
                OleDbCommand cmd = selectCommand.OleDBCommand;
                _oledbda = new OleDbDataAdapter(cmd);
            }
            else
            {
                throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }
        /// <summary>
        /// Initializes a new instance of the PamDBDataAdapter class with the specified PamDBConnection object.
        /// </summary>
        /// <param name="connection">A connection object.</param>
        public PamDBDataAdapter(PamDBConnection connection)
        {
            if (connection == null)
            {
                throw new Exception("Wrong connection!!!");
            }

            DatabaseType _dbtype = connection.DBType;
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                    this._dbtype = _dbtype;
                    // The select text starts empty; a SelectCommand must be set before Fill
                    // returns anything useful.
                    _sqlda = new SqlDataAdapter("", connection.MSSqlConnection);
                    break;

                case DatabaseType.ORACLE:
                    this._dbtype = _dbtype;
                    _oracleda = new OracleDataAdapter("", connection.OracleConnection);
                    break;

                case DatabaseType.OLEDB:
                    this._dbtype = _dbtype;
                    _oledbda = new OleDbDataAdapter("", connection.OleDbConnection);
                    break;

                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>
        /// These constructors wrap an existing provider adapter and leave the wrapper's commands
        /// null, so the reconnect in Fill cannot find a connection string.
        /// </summary>
        public PamDBDataAdapter(OleDbDataAdapter _da)
        {
            _dbtype = DatabaseType.OLEDB;
            _oledbda = _da;
        }

        public PamDBDataAdapter(SqlDataAdapter _da)
        {
            _dbtype = DatabaseType.MSSQL;
            _sqlda = _da;
        }


        public PamDBDataAdapter(OracleDataAdapter _da)
        {
            _dbtype = DatabaseType.ORACLE;
            _oracleda = _da;
        }

        /// <summary>  
        /// Gets or sets a command that is executed when the database data selecting..        
        /// </summary>
        /// <value>The select command.</value>
        public PamDBCommand SelectCommand
        {
            get { return _selectCommand; }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        // Both the wrapper and the provider adapter are updated so Fill and Update
                        // use the same command; a null value throws when reading its provider
                        // command.
                        _selectCommand = value;
                        _sqlda.SelectCommand = value.MSSqlCommand;
                        break;
                    case DatabaseType.ORACLE:
                        _selectCommand = value;
                        _oracleda.SelectCommand = value.OracleCommand;
                        break;
                    case DatabaseType.OLEDB:
                        // For OLE DB the value is discarded, so the getter still returns the
                        // previous command.
                        break;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets or sets a command that is executed when the database data inserting..        
        /// </summary>
        /// <value>The insert command.</value>
        public PamDBCommand InsertCommand
        {
            get { return _insertCommand; }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        _insertCommand = value;
                        _sqlda.InsertCommand = value.MSSqlCommand;
                        break;
                    case DatabaseType.ORACLE:
                        _insertCommand = value;
                        _oracleda.InsertCommand = value.OracleCommand;
                        break;
                    case DatabaseType.OLEDB:
                        break;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets or sets a command that is executed when the database data updating..        
        /// </summary>
        /// <value>The update command.</value>
        public PamDBCommand UpdateCommand
        {
            get { return _updateCommand; }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        _updateCommand = value;
                        _sqlda.UpdateCommand = value.MSSqlCommand;
                        break;
                    case DatabaseType.ORACLE:
                        _updateCommand = value;
                        _oracleda.UpdateCommand = value.OracleCommand;
                        break;
                    case DatabaseType.OLEDB:
                        break;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Gets or sets a command that is executed when the database data deleting..        
        /// </summary>
        /// <value>The delete command.</value>
        public PamDBCommand DeleteCommand
        {
            get { return _deleteCommand; }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        _deleteCommand = value;
                        _sqlda.DeleteCommand = value.MSSqlCommand;
                        break;
                    case DatabaseType.ORACLE:
                        _deleteCommand = value;
                        _oracleda.DeleteCommand = value.OracleCommand;
                        break;
                    case DatabaseType.OLEDB:
                        break;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }
        /// <summary>  
        /// Updates the values in the data source by executing respectively the
        /// InsertCommand, UpdateCommand, or DeleteCommand for inserted, updated, or deleted rows
        /// in the System.Data.DataSet.
        /// </summary>
        /// <param name="dataSet">The DataSet.</param>
        /// <returns>The number of rows successfully updated from the System.Data.DataSet.</returns>
        public int Update(DataSet dataSet)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Update(dataSet);
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Update(dataSet);
                }
                case DatabaseType.OLEDB:
                {
                    // OLE DB writes nothing back and reports zero rows.
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>  
        /// Updates the values in the data source by executing respectively the InsertCommand,
        /// UpdateCommand, or DeleteCommand for inserted, updated, or deleted rows in the
        /// specified System.Data.DataSet from the specified System.Data.DataTable.
        /// </summary>
        /// <param name="dataSet">The System.Data.DataSet used to update the data source.</param>
        /// <param name="tableName">The name of the table in the System.Data.DataSet to update.</param>
        /// <returns>The number of rows successfully updated from the System.Data.DataSet.</returns>
        public int Update(DataSet dataSet, string tableName)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Update(dataSet, tableName);
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Update(dataSet, tableName);
                }
                case DatabaseType.OLEDB:
                {
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>  
        /// Updates the values in the data source by executing respectively the InsertCommand,
        /// UpdateCommand, or DeleteCommand for inserted, updated, or deleted rows in the
        /// specified System.Data.DataTable.
        /// </summary>
        /// <param name="dataTable">The System.Data.DataTable used to update the data source.</param>
        /// <returns>The number of rows successfully updated from the System.Data.DataTable.</returns>
        public int Update(DataTable dataTable)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.Update(dataTable);
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.Update(dataTable);
                }
                case DatabaseType.OLEDB:
                {
                    return 0;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }
        /// <summary>   
        /// Gets an array of parameters used by the System.Data.IDataAdapter when calling Fill.
        /// </summary>
        /// <returns>An array of System.Data.IDataParameter objects that were set by the
        /// System.Data.CommandType.Text or System.Data.CommandType.SelectCommand values of
        /// the CommandType property of the System.Data.IDataAdapter.IDataParameters property
        /// when set.
        /// </returns>
        public IDataParameter[] GetFillParameters()
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.GetFillParameters();
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.GetFillParameters();
                }
                case DatabaseType.OLEDB:
                {
                    // OLE DB returns null rather than an empty array, so callers must check for
                    // null.
                    return null;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>   
        /// Adds a System.Data.DataTable to the specified System.Data.DataSet and configures the
        /// schema to match that in the data source based upon the specified SchemaType.
        /// </summary>
        /// <param name="dataSet">The System.Data.DataSet to be filled with the schema from the data source.</param>
        /// <param name="schemaType">One of the System.Data.SchemaType values that specifies how the schema of the
        /// System.Data.DataTable should be added.
        /// </param>
        /// <returns>An array of System.Data.DataTable objects that contains schema information returned from the data source.</returns>
        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            switch (_dbtype)
            {
                case DatabaseType.MSSQL:
                {
                    return _sqlda.FillSchema(dataSet, schemaType);
                }
                case DatabaseType.ORACLE:
                {
                    return _oracleda.FillSchema(dataSet, schemaType);
                }
                case DatabaseType.OLEDB:
                {
                    return null;
                }
                default:
                    throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
            }
        }

        /// <summary>   
        /// A collection that provides the master mapping between a source table and a DataTable.
        /// </summary>
        public ITableMappingCollection TableMappings
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                    {
                        return _sqlda.TableMappings;
                    }
                    case DatabaseType.ORACLE:
                    {
                        return _oracleda.TableMappings;
                    }
                    case DatabaseType.OLEDB:
                    {
                        return null;
                    }
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

        /// <summary>  
        /// Determines the action to take when incoming data does not have a matching table or
        /// column.
        /// </summary>
        public MissingSchemaAction MissingSchemaAction
        {
            // Always returns the default and discards writes; the provider adapters keep their own
            // settings.
            get { return default(MissingSchemaAction); }
            set { }
        }

        /// <summary>  
        /// Determines the action to take when incoming data does not have a matching table or
        /// column.
        /// </summary>
        public MissingMappingAction MissingMappingAction
        {
            get { return default(MissingMappingAction); }
            set { }
        }

        /// <summary>  
        /// Gets or sets a value indicating whether System.Data.DataRow.AcceptChanges is called
        /// on a System.Data.DataRow after it is added to the
        /// System.Data.DataTable during any of the
        /// Fill operations.
        /// </summary>
        public bool AcceptChangesDuringFill
        {
            get
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        return _sqlda.AcceptChangesDuringFill;
                    case DatabaseType.ORACLE:
                        return _oracleda.AcceptChangesDuringFill;
                    case DatabaseType.OLEDB:
                        // OLE DB reports false and ignores writes, whatever the OLE DB adapter
                        // holds.
                        return false;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
            set
            {
                switch (_dbtype)
                {
                    case DatabaseType.MSSQL:
                        _sqlda.AcceptChangesDuringFill = value;
                        break;
                    case DatabaseType.ORACLE:
                        _oracleda.AcceptChangesDuringFill = value;
                        break;
                    case DatabaseType.OLEDB:
                        break;
                    default:
                        throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
                }
            }
        }

    } // end of class PamDBDataAdapter
}

/*
 * Adapts one provider-specific command parameter, for Oracle, SQL Server or OLE DB, to
 * IDataParameter. The constructor used records a DatabaseType tag and keeps the parameter. Each
 * public property switches on the tag and reads or writes the same-named property of that one
 * object, throwing PamDBConnection.ErrorUnknownDatabaseType in the default branch. Internal
 * accessors hand the raw provider parameter to code in the same assembly. Only the Value setter
 * adds logic: on Oracle and SQL Server, a string-typed parameter given null or empty text stores
 * DBNull.Value instead.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;

namespace BraroRo.Data
{
	/// <summary>
	/// Parameter that wraps an Oracle, MS SQL Server or OLE DB parameter.
	/// </summary>
	public class PamDBParameter : MarshalByRefObject, IDataParameter
	{
		/// <summary>
		/// Set only by the constructors; every property switches on it, and the Value setter also
		/// reads DbType through the same switch.
		/// </summary>
		private DatabaseType _dbtype;
		private OracleParameter _oracleparam; //for Oracle database
		private SqlParameter _sqlparam; //for MS SQL Server database
		private OleDbParameter _oledbparam; //for OLE DB database

		/// <summary>
		/// Get the constructor of PamDBParameter for Oracle database
		/// </summary>
		/// <param name="param">OracleParameter</param>
		public PamDBParameter(OracleParameter param)
		{
			// The parameter is kept by reference, not copied, so changes made through this wrapper
			// show up on the object the caller passed in, and vice versa.
			_dbtype = DatabaseType.ORACLE;
			_oracleparam = param;
		}

		/// <summary>
		/// Get the constructor of PamDBParameter for MS SQL Server database
		/// </summary>
		/// <param name="param">SqlParameter</param>
		public PamDBParameter(SqlParameter param)
		{
			_dbtype = DatabaseType.MSSQL;
			_sqlparam = param;
		}

		/// <summary>
		/// Get the constructor of PamDBParameter for OLE DB database
		/// </summary>
		/// <param name="param">OleDbParameter</param>
		public PamDBParameter(OleDbParameter param)
		{
			_dbtype = DatabaseType.OLEDB;
			_oledbparam = param;
		}

		/// <summary>
		/// Each of these internal accessors returns the raw provider parameter, or null when the
		/// wrapper holds a different provider's parameter.
		/// </summary>
		internal OracleParameter OracleParameter
		{
			get{ return _oracleparam; }
		}

		internal SqlParameter MSSqlParameter
		{
			get{ return _sqlparam; }
		}

		internal OleDbParameter OleDbParameter
		{
			get{ return _oledbparam; }
		}

		/// <summary>
		/// Setting DbType before Value matters: the Value setter decides whether to turn empty text
		/// into DBNull by reading this property.
		/// </summary>
		public DbType DbType
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.DbType;

					case DatabaseType.MSSQL:
						return _sqlparam.DbType;

					case DatabaseType.OLEDB:
						return _oledbparam.DbType;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.DbType = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.DbType = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.DbType = value;
						break;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// For Output, InputOutput or ReturnValue directions, the result is read back through Value
		/// after the command runs.
		/// </summary>
		public ParameterDirection Direction
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.Direction;

					case DatabaseType.MSSQL:
						return _sqlparam.Direction;

					case DatabaseType.OLEDB:
						return _oledbparam.Direction;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.Direction = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.Direction = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.Direction = value;
						break;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		public Boolean IsNullable
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.IsNullable;

					case DatabaseType.MSSQL:
						return _sqlparam.IsNullable;

					case DatabaseType.OLEDB:
						return _oledbparam.IsNullable;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.IsNullable = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.IsNullable = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.IsNullable = value;
						break;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// The name is passed through as given; no prefix is added or stripped, so the caller
		/// writes it in the provider's own syntax.
		/// </summary>
		public String ParameterName
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.ParameterName;

					case DatabaseType.MSSQL:
						return _sqlparam.ParameterName;

					case DatabaseType.OLEDB:
						return _oledbparam.ParameterName;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.ParameterName = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.ParameterName = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.ParameterName = value;
						break;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// SourceColumn and SourceVersion tell a data adapter which DataRow column and which row
		/// version supply the value during an update.
		/// </summary>
		public String SourceColumn
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.SourceColumn;

					case DatabaseType.MSSQL:
						return _sqlparam.SourceColumn;

					case DatabaseType.OLEDB:
						return _oledbparam.SourceColumn;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.SourceColumn = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.SourceColumn = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.SourceColumn = value;
						break;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		public DataRowVersion SourceVersion
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.SourceVersion;

					case DatabaseType.MSSQL:
						return _sqlparam.SourceVersion;

					case DatabaseType.OLEDB:
						return _oledbparam.SourceVersion;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparam.SourceVersion = value;
						break;

					case DatabaseType.MSSQL:
						_sqlparam.SourceVersion = value;
						break;

					case DatabaseType.OLEDB:
						_oledbparam.SourceVersion = value;
						break;


					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Returns what the provider parameter holds, so after the setter converts "" on a
		/// string-typed Oracle or SQL Server parameter, the getter yields DBNull.Value, not the
		/// empty string.
		/// </summary>
		public Object Value
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparam.Value;

					case DatabaseType.MSSQL:
						return _sqlparam.Value;

					case DatabaseType.OLEDB:
						return _oledbparam.Value;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}

      set
      {
        switch (_dbtype)
        {
          case DatabaseType.ORACLE:
            // The conversion applies only to String and AnsiString; with DbType Int32, a null
            // value is stored as null, not DBNull.
            if (DbType == DbType.String || DbType == DbType.AnsiString)
            {
							// Emptiness is judged by ToString(), so "" or any object whose text is
							// empty becomes DBNull, while " " or 0 (text "0") are stored
							// unchanged.
							if (value == null || value.ToString() == String.Empty)
							{
								_oracleparam.Value = DBNull.Value;
								// This break leaves the switch and skips the plain assignment
								// below, so DBNull.Value is the stored value.
								break;
							}
            }
            _oracleparam.Value = value;
            break;

          case DatabaseType.MSSQL:
            if (DbType == DbType.String || DbType == DbType.AnsiString)
            {
							if (value == null || value.ToString() == String.Empty)
							{
								_sqlparam.Value = DBNull.Value;
								break;
							}
            }
            _sqlparam.Value = value;
            break;

          // OLE DB gets no conversion: "" and null are stored exactly as passed.
          case DatabaseType.OLEDB:
            _oledbparam.Value = value;
            break;

          default:
            throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
        }
      }
		}
	}
}

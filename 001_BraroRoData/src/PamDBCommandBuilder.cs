using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace BraroRo.Data
{
	/// <summary>  
	/// Builds command strings based on user input. 
	/// </summary>	
	public class PamDBCommandBuilder
	{		
		/// <summary>
		/// Only the builder matching _dbtype is created in the constructor; the other two stay
		/// null, so every dispatch must switch on _dbtype and never probe the builders directly.
		/// </summary>
		private DatabaseType _dbtype;
		private PamDBDataAdapter _da;
		private OleDbCommandBuilder _oledbcmdbuilder = null;
		private OracleCommandBuilder _oraclecmdbuilder = null;
		private SqlCommandBuilder _sqlcmdbuilder = null;
		/// <summary>  
		/// Initializes an instance of the <see cref="PamDBCommandBuilder"/> class.<br>
		/// </summary>
		/// <param name="da">Dataadapter as an instance of <see cref="PamDBDataAdapter"/>  class.</param>
		public PamDBCommandBuilder(PamDBDataAdapter da)
		{
            _dbtype = da.DBType;
			_da = da;

			// The adapter's DBType decides which provider builder wraps it; an adapter whose
			// provider adapter was never created passes null here.
			switch (_dbtype)
			{ 
				case DatabaseType.MSSQL:
						_sqlcmdbuilder = new SqlCommandBuilder(da.MSSQLDA);
				break;
				case DatabaseType.ORACLE:
						_oraclecmdbuilder = new OracleCommandBuilder(da.OracleDA);
				break;
				case DatabaseType.OLEDB:
						_oledbcmdbuilder = new OleDbCommandBuilder(da.OleDBDA);
				break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}
		/// <summary> 
		/// Get/Set the DataAdapter.
		/// </summary>

		public PamDBDataAdapter DataAdapter
		{
			get {return _da;}
			// Replacing the adapter does not rebuild the wrapped provider builder, which stays
			// bound to the adapter given to the constructor.
			set {_da= value;}

		}
		/// <summary>  
		/// Refreshes the database schema information used to generate INSERT,
		/// UPDATE, or DELETE statements.
		/// </summary>
		public void RefreshSchema()
		{ 
				// RefreshSchema goes to the builder chosen at construction, not to the current
				// DataAdapter property.
				switch (_dbtype)
				{ 
					
					case DatabaseType.MSSQL:
						_sqlcmdbuilder.RefreshSchema();
						break;
					case DatabaseType.ORACLE:
						_oraclecmdbuilder.RefreshSchema();
						break;
					case DatabaseType.OLEDB:
						_oledbcmdbuilder.RefreshSchema();
						break;
					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
		}
	} // end of class PamDBCommandBuilder()
}

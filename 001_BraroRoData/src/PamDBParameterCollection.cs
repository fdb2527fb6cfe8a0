/*
 * Presents one parameter collection over three ADO.NET providers: SqlClient, OracleClient or
 * OleDb. The constructor called decides which provider collection is wrapped and sets _dbtype, and
 * every member switches on _dbtype to forward the call to that collection. Members that take a
 * parameter name first turn the caller's provider-neutral name into the provider's form through
 * PamDBCommand helpers; the Oracle helper also receives the stored-procedure flag. The typed add
 * and indexer members return new PamDBParameter wrappers. The object-typed IList and
 * IDataParameterCollection members hand over raw provider parameter objects, so the two styles
 * must not be mixed on the same argument.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Collections;

namespace BraroRo.Data
{
	/// <summary>
	/// Offers typed PamDBParameter members next to the object-typed interface members. The
	/// interface members are what generic ADO.NET code calling through IList or
	/// IDataParameterCollection will reach.
	/// </summary>
	public class PamDBParameterCollection : MarshalByRefObject, IDataParameterCollection, IList, ICollection, IEnumerable
	{
		/// <summary>
		/// Read only when translating Oracle names; the MSSQL and OLEDB name converters take no
		/// such flag.
		/// </summary>
		private bool _isstoredprocedure;
		/// <summary>
		/// Set once by the constructor used. Any value other than the three provider cases makes
		/// each member throw the unknown-database-type exception.
		/// </summary>
		private DatabaseType _dbtype;

		/// <summary>
		/// Each constructor assigns only one of these three references and the other two stay null.
		/// The switch on _dbtype ensures only the assigned one is ever touched.
		/// </summary>
		private SqlParameterCollection _sqlparamcoll;
		private OracleParameterCollection _oracleparamcoll;
		private OleDbParameterCollection _oledbparamcoll;

		/// <summary>
		/// Settable after construction. Oracle names are translated with the flag's value at the
		/// moment of each call, so the value at lookup time, not at add time, decides which name is
		/// searched for.
		/// </summary>
		internal bool IsStoredProcedure
		{
			get { return _isstoredprocedure; }
			set { _isstoredprocedure = value; }
		}

		/// <summary>
		/// Uses the same name converter as Add, so a name added through this class is looked up in
		/// its stored form. C# picks this overload for a string argument; a string typed as object
		/// goes to Contains(object) and is not translated.
		/// </summary>
		public bool Contains(string parameterName)
		{
			string orclparamname;
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return _oracleparamcoll.Contains(orclparamname);

				case DatabaseType.MSSQL:
					string sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return _sqlparamcoll.Contains(sqlparamname);

				case DatabaseType.OLEDB:
					string oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return _oledbparamcoll.Contains(oleparamname);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Returns the provider collection's position for the translated name. The position lines
		/// up with this[int] and RemoveAt(int), which use the same backing list.
		/// </summary>
		public int IndexOf(string parameterName)
		{
			string orclparamname;
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return _oracleparamcoll.IndexOf(orclparamname);

				case DatabaseType.MSSQL:
					string sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return _sqlparamcoll.IndexOf(sqlparamname);

				case DatabaseType.OLEDB:
					string oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return _oledbparamcoll.IndexOf(oleparamname);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// The index is passed through unchanged, with no range check here; out-of-range handling
		/// is left to the provider collection.
		/// </summary>
		public void RemoveAt(int index)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.RemoveAt(index);
				break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.RemoveAt(index);
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.RemoveAt(index);
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Removes by name rather than position, translating the name exactly as Add does so the
		/// stored form is matched.
		/// </summary>
		public void RemoveAt(string parameterName)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.RemoveAt(PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure));
					break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.RemoveAt(PamDBCommand.ConvertToMSSQLParamName(parameterName));
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.RemoveAt(PamDBCommand.ConvertToOLEDBParamName(parameterName));
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Stores a reference to the collection passed in, not a copy. Every add, remove or clear
		/// through this wrapper therefore changes that same provider collection.
		/// </summary>
		public PamDBParameterCollection(OracleParameterCollection coll, bool sp)
		{
			_isstoredprocedure = sp;
			_dbtype = DatabaseType.ORACLE;

			_oracleparamcoll = coll;
		}

		/// <summary>
		/// SQL Server counterpart. The flag is kept but unused by MSSQL name translation.
		/// </summary>
		public PamDBParameterCollection(SqlParameterCollection coll, bool sp)
		{
			_isstoredprocedure = sp;
			_dbtype = DatabaseType.MSSQL;

			_sqlparamcoll = coll;
		}

		/// <summary>
		/// OleDb counterpart. The flag is kept but unused by OLEDB name translation.
		/// </summary>
		public PamDBParameterCollection(OleDbParameterCollection coll, bool sp)
		{
			_isstoredprocedure = sp;
			_dbtype = DatabaseType.OLEDB;

			_oledbparamcoll = coll;
		}

		/// <summary>
		/// Maps two things before forwarding: the name through the provider's name converter, and
		/// the FieldType through GetOracleType, GetMSSQLDbType or GetOLEDBType. The result wraps
		/// the provider parameter returned by Add in a new PamDBParameter.
		/// </summary>
		public PamDBParameter Add(string parameterName, FieldType DbType)
		{
			string orclparamname;
			string sqlparamname;
			string oleparamname;

			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return new PamDBParameter(_oracleparamcoll.Add(orclparamname, PamDBCommand.GetOracleType(DbType)));

				case DatabaseType.MSSQL:
					sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return new PamDBParameter(_sqlparamcoll.Add(sqlparamname, PamDBCommand.GetMSSQLDbType(DbType)));

				case DatabaseType.OLEDB:
					oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return new PamDBParameter(_oledbparamcoll.Add(oleparamname, PamDBCommand.GetOLEDBType(DbType)));

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Same mapping as the two-argument Add. The size is forwarded as the provider parameter's
		/// size.
		/// </summary>
		public PamDBParameter Add(string parameterName, FieldType DbType, int size)
		{
			string orclparamname;
			string sqlparamname;
			string oleparamname;

			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return new PamDBParameter(_oracleparamcoll.Add(orclparamname, PamDBCommand.GetOracleType(DbType), size));

				case DatabaseType.MSSQL:
					sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return new PamDBParameter(_sqlparamcoll.Add(sqlparamname, PamDBCommand.GetMSSQLDbType(DbType), size));

				case DatabaseType.OLEDB:
					oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return new PamDBParameter(_oledbparamcoll.Add(oleparamname, PamDBCommand.GetOLEDBType(DbType), size));

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Also forwards srcColumn as the provider parameter's source column, which data adapters
		/// use to fill parameter values from row columns.
		/// </summary>
		public PamDBParameter Add(string parameterName, FieldType DbType, int size, string srcColumn)
		{
			string orclparamname;
			string sqlparamname;
			string oleparamname;

			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return new PamDBParameter(_oracleparamcoll.Add(orclparamname, PamDBCommand.GetOracleType(DbType), size, srcColumn));

				case DatabaseType.MSSQL:
					sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return new PamDBParameter(_sqlparamcoll.Add(sqlparamname, PamDBCommand.GetMSSQLDbType(DbType), size, srcColumn));

				case DatabaseType.OLEDB:
					oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return new PamDBParameter(_oledbparamcoll.Add(oleparamname, PamDBCommand.GetOLEDBType(DbType), size, srcColumn));

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// No name translation happens here. The property read from the argument (OracleParameter,
		/// MSSqlParameter or OleDbParameter) follows _dbtype, so the argument must carry a
		/// parameter for this collection's provider. The return value is a new wrapper, not the
		/// argument instance.
		/// </summary>
		public PamDBParameter Add(PamDBParameter parameter)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					return new PamDBParameter(_oracleparamcoll.Add(parameter.OracleParameter));

				case DatabaseType.MSSQL:
					return new PamDBParameter(_sqlparamcoll.Add(parameter.MSSqlParameter));

				case DatabaseType.OLEDB:
					return new PamDBParameter(_oledbparamcoll.Add(parameter.OleDbParameter));

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Uses AddWithValue, so the provider infers the type from the value instead of from a
		/// FieldType. A call such as Add("x", FieldType.VARCHAR) binds to the FieldType overload,
		/// not this one, because the enum argument matches that overload exactly.
		/// </summary>
		public PamDBParameter Add(string parameterName, object value)
		{
			string orclparamname;
			string sqlparamname;
			string oleparamname;

			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					orclparamname = PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure);
					return new PamDBParameter(_oracleparamcoll.AddWithValue(orclparamname, value));

				case DatabaseType.MSSQL:
					sqlparamname = PamDBCommand.ConvertToMSSQLParamName(parameterName);
					return new PamDBParameter(_sqlparamcoll.AddWithValue(sqlparamname, value));

				case DatabaseType.OLEDB:
					oleparamname = PamDBCommand.ConvertToOLEDBParamName(parameterName);
					return new PamDBParameter(_oledbparamcoll.AddWithValue(oleparamname, value));

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		#region IList Members

		/// <summary>
		/// Forwards the object unchanged and returns the provider's index, with no name
		/// translation. The string-based members translate names, so they find an object added here
		/// only if its name already equals the translated form.
		/// </summary>
		public int Add(object o)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					return _oracleparamcoll.Add(o);

				case DatabaseType.MSSQL:
					return _sqlparamcoll.Add(o);

				case DatabaseType.OLEDB:
					return _oledbparamcoll.Add(o);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// The stored items are provider parameter objects, not PamDBParameter wrappers, so the
		/// check is made against those provider objects.
		/// </summary>
		public bool Contains(object obj)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					return _oracleparamcoll.Contains(obj);

				case DatabaseType.MSSQL:
					return _sqlparamcoll.Contains(obj);

				case DatabaseType.OLEDB:
					return _oledbparamcoll.Contains(obj);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Empties the wrapped provider collection itself, and so any holder of that same
		/// collection sees it empty too.
		/// </summary>
		public void Clear()
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.Clear();
					break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.Clear();
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.Clear();
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Looks up the object itself, not a name, so the argument is compared against the provider
		/// parameter objects the collection holds.
		/// </summary>
		public int IndexOf(object obj)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					return _oracleparamcoll.IndexOf(obj);

				case DatabaseType.MSSQL:
					return _sqlparamcoll.IndexOf(obj);

				case DatabaseType.OLEDB:
					return _oledbparamcoll.IndexOf(obj);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// The object is inserted unchanged at the given position; items from that position onward
		/// move up by one index.
		/// </summary>
		public void Insert(int index, object obj)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.Insert(index, obj);
					break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.Insert(index, obj);
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.Insert(index, obj);
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Removes a provider parameter object. A name string here is not translated;
		/// RemoveAt(string) is the name-based path.
		/// </summary>
		public void Remove(object obj)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.Remove(obj);
					break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.Remove(obj);
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.Remove(obj);
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Explicit interface member, reachable only through an IList reference.
		/// </summary>
		bool IList.IsReadOnly
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll.IsReadOnly;

					case DatabaseType.MSSQL:
						return _sqlparamcoll.IsReadOnly;

					case DatabaseType.OLEDB:
						return _oledbparamcoll.IsReadOnly;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Explicit IList member, like IsReadOnly; it reports the wrapped provider collection's
		/// setting.
		/// </summary>
		bool IList.IsFixedSize
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll.IsFixedSize;

					case DatabaseType.MSSQL:
						return _sqlparamcoll.IsFixedSize;

					case DatabaseType.OLEDB:
						return _oledbparamcoll.IsFixedSize;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		#endregion

		#region ICollection Members

		/// <summary>
		/// Returns the provider collection's own lock object. Locking it coordinates with any other
		/// code that locks the same provider collection.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll.SyncRoot;

					case DatabaseType.MSSQL:
						return _sqlparamcoll.SyncRoot;

					case DatabaseType.OLEDB:
						return _oledbparamcoll.SyncRoot;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Reports the wrapped provider collection's value; the wrapper adds no locking of its own.
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll.IsSynchronized;

					case DatabaseType.MSSQL:
						return _sqlparamcoll.IsSynchronized;

					case DatabaseType.OLEDB:
						return _oledbparamcoll.IsSynchronized;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// The array receives the provider parameter objects themselves, not PamDBParameter
		/// wrappers.
		/// </summary>
		public void CopyTo(System.Array array, int index)
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					_oracleparamcoll.CopyTo(array, index);
					break;
				case DatabaseType.MSSQL:
					_sqlparamcoll.CopyTo(array, index);
					break;
				case DatabaseType.OLEDB:
					_oledbparamcoll.CopyTo(array, index);
					break;
				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Counts the items in the wrapped provider collection; there is no separate store in the
		/// wrapper.
		/// </summary>
		public int Count
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll.Count;

					case DatabaseType.MSSQL:
						return _sqlparamcoll.Count;

					case DatabaseType.OLEDB:
						return _oledbparamcoll.Count;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Yields raw provider parameter objects. Use this[int] to get PamDBParameter wrappers.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			switch (_dbtype)
			{
				case DatabaseType.ORACLE:
					return _oracleparamcoll.GetEnumerator();

				case DatabaseType.MSSQL:
					return _sqlparamcoll.GetEnumerator();

				case DatabaseType.OLEDB:
					return _oledbparamcoll.GetEnumerator();

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		#endregion

		#region IDataParameterCollection Members

		/// <summary>
		/// Each get builds a new PamDBParameter, so two reads of the same name return two distinct
		/// wrapper instances. The setter stores the provider object taken from the value's property
		/// that matches _dbtype.
		/// </summary>
		public PamDBParameter this[string parameterName]
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return new PamDBParameter(_oracleparamcoll[PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure)]);

					case DatabaseType.MSSQL:
						return new PamDBParameter(_sqlparamcoll[PamDBCommand.ConvertToMSSQLParamName(parameterName)]);

					case DatabaseType.OLEDB:
						return new PamDBParameter(_oledbparamcoll[PamDBCommand.ConvertToOLEDBParamName(parameterName)]);

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparamcoll[PamDBCommand.ConvertToOracleParamName(parameterName, _isstoredprocedure)] = value.OracleParameter;
						break;
					case DatabaseType.MSSQL:
						_sqlparamcoll[PamDBCommand.ConvertToMSSQLParamName(parameterName)] = value.MSSqlParameter;
						break;
					case DatabaseType.OLEDB:
						_oledbparamcoll[PamDBCommand.ConvertToOLEDBParamName(parameterName)] = value.OleDbParameter;
						break;
					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Same as the name indexer but by position. Each get wraps the provider object at that
		/// index anew.
		/// </summary>
		public PamDBParameter this[int index]
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return new PamDBParameter(_oracleparamcoll[index]);

					case DatabaseType.MSSQL:
						return new PamDBParameter(_sqlparamcoll[index]);

					case DatabaseType.OLEDB:
						return new PamDBParameter(_oledbparamcoll[index]);

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparamcoll[index] = value.OracleParameter;
						break;
					case DatabaseType.MSSQL:
						_sqlparamcoll[index] = value.MSSqlParameter;
						break;
					case DatabaseType.OLEDB:
						_oledbparamcoll[index] = value.OleDbParameter;
						break;
					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Explicit interface indexer that works with raw provider objects. The getter returns the
		/// provider parameter itself. The setter casts the value to the provider's parameter type,
		/// so passing a PamDBParameter throws InvalidCastException.
		/// </summary>
		object IDataParameterCollection.this[string ParameterName]
		{
			get
			{
				string orclparamname;
				string sqlparamname;
				string oleparamname;

				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						orclparamname = PamDBCommand.ConvertToOracleParamName(ParameterName, _isstoredprocedure);
						return _oracleparamcoll[orclparamname];

					case DatabaseType.MSSQL:
						sqlparamname = PamDBCommand.ConvertToMSSQLParamName(ParameterName);
						return _sqlparamcoll[sqlparamname];

					case DatabaseType.OLEDB:
						oleparamname = PamDBCommand.ConvertToOLEDBParamName(ParameterName);
						return _oledbparamcoll[oleparamname];

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				string orclparamname;
				string sqlparamname;
				string oleparamname;

				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						orclparamname = PamDBCommand.ConvertToOracleParamName(ParameterName, _isstoredprocedure);
						_oracleparamcoll[orclparamname] = (OracleParameter)value;
						break;
					case DatabaseType.MSSQL:
						sqlparamname = PamDBCommand.ConvertToMSSQLParamName(ParameterName);
						_sqlparamcoll[sqlparamname] = (SqlParameter)value;
						break;
					case DatabaseType.OLEDB:
						oleparamname = PamDBCommand.ConvertToOLEDBParamName(ParameterName);
						_oledbparamcoll[oleparamname] = (OleDbParameter)value;
						break;
					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		#endregion

		#region IList Members


		/// <summary>
		/// Index-based counterpart of the explicit name indexer. It also returns raw provider
		/// objects, and its setter casts, throwing InvalidCastException for any other type.
		/// </summary>
		object IList.this[int index]
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						return _oracleparamcoll[index];

					case DatabaseType.MSSQL:
						return _sqlparamcoll[index];

					case DatabaseType.OLEDB:
						return _oledbparamcoll[index];

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
			set
			{
				switch (_dbtype)
				{
					case DatabaseType.ORACLE:
						_oracleparamcoll[index] = (OracleParameter)value;
						break;
					case DatabaseType.MSSQL:
						_sqlparamcoll[index] = (SqlParameter)value;
						break;
					case DatabaseType.OLEDB:
						_oledbparamcoll[index] = (OleDbParameter)value;
						break;
					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		#endregion
	}
}

/*
 * Adapts one provider-specific data reader, for SQL Server, Oracle or OLE DB, to IDataReader so
 * callers read query results through one interface. The constructor used records a DatabaseType
 * tag and stores the reader in the matching field. Every member except Dispose switches on that
 * tag and forwards the call to that one field, and its default branch throws the shared
 * PamDBConnection.ErrorUnknownDatabaseType message. Apart from the Oracle branch of GetBoolean,
 * results and exceptions pass through unchanged. Calls follow the wrapped reader's order: Read or
 * NextResult to advance, getters on the current row, then Close and Dispose.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;

namespace BraroRo.Data
{
	/// <summary>
	/// Data reader that wraps an OLE DB, Oracle or MS SQL Server data reader.
	/// </summary>
	public class PamDBDataReader : System.MarshalByRefObject, IDataReader
	{
		/// <summary>
		/// At most one of these three fields is non-null at a time, the one named by _dbtype; a
		/// null argument to a constructor leaves all three null.
		/// </summary>
		private OleDbDataReader _oledbdr; //for OLE DB database
		private OracleDataReader _oracledr; //for Oracle database
		private SqlDataReader _sqldr; //for MS SQL database
		/// <summary>
		/// Assigned only in the constructors; every member except Dispose switches on it to pick
		/// the field to forward to.
		/// </summary>
		private DatabaseType _dbtype;

		/// <summary>
		/// Get the constructor of PamDBDataReader for OLE DB database
		/// </summary>
		/// <param name="reader">OleDbDataReader</param>
		public PamDBDataReader(OleDbDataReader reader)
		{ 
			// The reader is stored without a null check, so a null argument surfaces later as a
			// NullReferenceException on the first forwarded call, not here.
			_dbtype = DatabaseType.OLEDB;
			_oledbdr = reader;
		}

		/// <summary>
		/// Get the constructor of PamDBDataReader for MS SQL Server database
		/// </summary>
		/// <param name="reader">SqlDataReader</param>
		public PamDBDataReader(SqlDataReader reader)
		{
			_dbtype = DatabaseType.MSSQL;
			_sqldr = reader;
		}

		/// <summary>
		/// Get the constructor of PamDBDataReader for Oracle database 
		/// </summary>
		/// <param name="reader">OracleDataReader</param>
		public PamDBDataReader(OracleDataReader reader)
		{
			_dbtype = DatabaseType.ORACLE;
			_oracledr = reader;
      }

		/// <summary>
		/// Nesting level of the current row as the wrapped reader reports it; no translation
		/// between providers is done.
		/// </summary>
		public int Depth
		{ 
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr.Depth;

					case DatabaseType.ORACLE:
						return _oracledr.Depth;

					case DatabaseType.OLEDB:
						return _oledbdr.Depth;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Tells whether the current result set has rows without advancing the cursor, so a caller
		/// can test it before the first Read.
		/// </summary>
		public bool HasRows
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr.HasRows;

					case DatabaseType.ORACLE:
						return _oracledr.HasRows;

					case DatabaseType.OLEDB:
						return _oledbdr.HasRows;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Stays readable after Close because Close keeps the field; only Dispose sets it to null.
		/// </summary>
		public bool IsClosed
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr.IsClosed;

					case DatabaseType.ORACLE:
						return _oracledr.IsClosed;

					case DatabaseType.OLEDB:
						return _oledbdr.IsClosed;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Column count of the current result set; valid ordinals for the int indexer and the Get
		/// methods run from 0 to FieldCount - 1.
		/// </summary>
		public int FieldCount
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr.FieldCount;

					case DatabaseType.ORACLE:
						return _oracledr.FieldCount;

					case DatabaseType.OLEDB:
						return _oledbdr.FieldCount;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Looks a column up by name using the wrapped reader's own matching rules; an unknown name
		/// raises whatever exception that reader throws, unchanged.
		/// </summary>
		public object this[string f]
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr[f];

					case DatabaseType.ORACLE:
						return _oracledr[f];

					case DatabaseType.OLEDB:
						return _oledbdr[f];

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Column by zero-based ordinal; with FieldCount 3, indexes 0, 1 and 2 are valid, and the
		/// value comes back boxed, possibly as DBNull.Value.
		/// </summary>
		public object this[int f]
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr[f];

					case DatabaseType.ORACLE:
						return _oracledr[f];

					case DatabaseType.OLEDB:
						return _oledbdr[f];

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Passed through from the wrapped reader, which by ADO.NET convention gives -1 for SELECT
		/// statements.
		/// </summary>
		public int RecordsAffected
		{
			get
			{
				switch (_dbtype)
				{
					case DatabaseType.MSSQL:
						return _sqldr.RecordsAffected;

					case DatabaseType.ORACLE:
						return _oracledr.RecordsAffected;

					case DatabaseType.OLEDB:
						return _oledbdr.RecordsAffected;

					default:
						throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
				}
			}
		}

		/// <summary>
		/// Closes only the wrapped reader; the field keeps its reference, so IsClosed still answers
		/// afterwards, and Dispose is what releases it.
		/// </summary>
		public void Close()
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					_sqldr.Close();
					break;

				case DatabaseType.ORACLE:
					_oracledr.Close();
					break;

				case DatabaseType.OLEDB:
					_oledbdr.Close();
					break;

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// The metadata table is the provider's own, returned unchanged, so any provider-specific
		/// columns in it come through as well.
		/// </summary>
		public DataTable GetSchemaTable()
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetSchemaTable();

				case DatabaseType.ORACLE:
					return _oracledr.GetSchemaTable();

				case DatabaseType.OLEDB:
					return _oledbdr.GetSchemaTable();

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Moves to the next result set of a multi-statement command and returns false when none is
		/// left; Read must be called again before reading its rows.
		/// </summary>
		public bool NextResult()
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.NextResult();

				case DatabaseType.ORACLE:
					return _oracledr.NextResult();

				case DatabaseType.OLEDB:
					return _oledbdr.NextResult();

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Advances to the next row and returns false past the last one, so callers loop while
		/// Read() is true before using the getters.
		/// </summary>
		public bool Read()
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.Read();

				case DatabaseType.ORACLE:
					return _oracledr.Read();

				case DatabaseType.OLEDB:
					return _oledbdr.Read();

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public bool GetBoolean(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetBoolean(i);

				case DatabaseType.ORACLE:
					// Oracle reads the raw value and converts it with Convert.ToBoolean: a numeric
					// 1 gives true and 0 gives false, and the strings "True" and "False" parse,
					// while DBNull.Value or a string such as "1" makes the conversion throw.
					return System.Convert.ToBoolean(_oracledr.GetValue(i));

				case DatabaseType.OLEDB:
					return _oledbdr.GetBoolean(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// From here on, the typed getters call the provider's typed getter of the same name for
		/// all three providers, so the column type must be one the provider accepts and a DBNull
		/// column throws; check IsDBNull first.
		/// </summary>
		public byte GetByte(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetByte(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetByte(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetByte(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Copies a chunk of a binary column into buffer at bufferoffset; by ADO.NET convention a
		/// null buffer returns the field's length in bytes, which lets a caller size the buffer
		/// before a second call.
		/// </summary>
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetBytes(i, fieldOffset, buffer, bufferoffset, length);

				case DatabaseType.ORACLE:
					return _oracledr.GetBytes(i, fieldOffset, buffer, bufferoffset, length);

				case DatabaseType.OLEDB:
					return _oledbdr.GetBytes(i, fieldOffset, buffer, bufferoffset, length);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public Char GetChar(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetChar(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetChar(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetChar(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Same chunked pattern as GetBytes but counted in characters; for example, fieldoffset 100
		/// and length 50 read characters 100 to 149 of the column into buffer.
		/// </summary>
		public long  GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetChars(i, fieldoffset, buffer, bufferoffset, length);

				case DatabaseType.ORACLE:
					return _oracledr.GetChars(i, fieldoffset, buffer, bufferoffset, length);

				case DatabaseType.OLEDB:
					return _oledbdr.GetChars(i, fieldoffset, buffer, bufferoffset, length);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Returns the provider's own nested reader, not a PamDBDataReader, so the caller gets a
		/// provider-specific object behind the interface.
		/// </summary>
		public IDataReader GetData(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetData(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetData(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetData(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public string GetDataTypeName(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetDataTypeName(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetDataTypeName(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetDataTypeName(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public DateTime GetDateTime(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetDateTime(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetDateTime(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetDateTime(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public decimal GetDecimal(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetDecimal(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetDecimal(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetDecimal(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public double GetDouble(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetDouble(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetDouble(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetDouble(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Gives the .NET type the wrapped provider maps the column to, which decides which typed
		/// getter can read it.
		/// </summary>
		public Type GetFieldType(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetFieldType(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetFieldType(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetFieldType(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public float GetFloat(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetFloat(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetFloat(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetFloat(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public Guid GetGuid(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetGuid(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetGuid(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetGuid(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public Int16 GetInt16(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetInt16(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetInt16(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetInt16(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public Int32 GetInt32 (int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetInt32(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetInt32(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetInt32(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public Int64 GetInt64(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetInt64(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetInt64(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetInt64(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public string GetName(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetName(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetName(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetName(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Name-to-ordinal lookup; resolving the ordinal once before a Read loop avoids a name
		/// lookup on every row.
		/// </summary>
		public int GetOrdinal(string name)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetOrdinal(name);

				case DatabaseType.ORACLE:
					return _oracledr.GetOrdinal(name);

				case DatabaseType.OLEDB:
					return _oledbdr.GetOrdinal(name);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public string GetString(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetString(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetString(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetString(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		public object GetValue(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetValue(i);

				case DatabaseType.ORACLE:
					return _oracledr.GetValue(i);

				case DatabaseType.OLEDB:
					return _oledbdr.GetValue(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Fills values from index 0 and returns how many were copied, the lesser of values.Length
		/// and FieldCount; an array of 3 for a 5-column row receives columns 0 to 2, and 3 is
		/// returned.
		/// </summary>
		public int GetValues(object[] values)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.GetValues(values);

				case DatabaseType.ORACLE:
					return _oracledr.GetValues(values);

				case DatabaseType.OLEDB:
					return _oledbdr.GetValues(values);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// The way to detect SQL NULL before calling a typed getter, which would throw on it.
		/// </summary>
		public bool IsDBNull(int i)
		{
			switch (_dbtype)
			{
				case DatabaseType.MSSQL:
					return _sqldr.IsDBNull(i);

				case DatabaseType.ORACLE:
					return _oracledr.IsDBNull(i);

				case DatabaseType.OLEDB:
					return _oledbdr.IsDBNull(i);

				default:
					throw new Exception(PamDBConnection.ErrorUnknownDatabaseType);
			}
		}

		/// <summary>
		/// Checks each field for null instead of switching on _dbtype, so it never throws the
		/// unknown-type error and a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (_oracledr != null)
			{
				_oracledr.Dispose();
				// With the reference dropped, every other member would dereference null through
				// its switch, so the instance must not be used after Dispose.
				_oracledr = null;
			}

			if (_sqldr != null)
			{
				_sqldr.Dispose();
				_sqldr = null;
			}

			if (_oledbdr != null)
			{
				_oledbdr.Dispose();
				_oledbdr = null;
			}
		}
	}
}

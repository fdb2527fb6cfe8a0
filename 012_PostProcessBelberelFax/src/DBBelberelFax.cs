/*
 * Reads and writes the plugin's database tables: it resolves a mailbox DN to a display name,
 * fetches the HSMID for a document sequence id, maps a recipient to a message type, and inserts
 * one row into CWDEVENTSTORE. Each method opens its own connection through Conn and disposes it on
 * exit, so calls share only the settings passed to the constructor. SQL text is picked per
 * DatabaseType, with ':' placeholders for Oracle and '@' for MSSQL, while the schema name is
 * concatenated into the text and the values are bound as parameters.
 */
using System;
using BraroRo.Data;

namespace PostProcessBelberelFax
{
	internal class DBBelberelFax
	{
		#region private member

		/// <summary>
		/// Gates only TraceInfo; TraceError writes regardless of this flag.
		/// </summary>
		private bool _debug;
		private DatabaseType _dbType;
		private string _connectionString;
		private string _schema;
		private int _pluginID;

		#endregion

		#region constructors

		public DBBelberelFax(bool debug, DatabaseType type, string connectionString, string schema, int pluginid)
		{
			_debug = debug;
			_dbType = type;
			_connectionString = connectionString;
			_schema = schema;
			_pluginID = pluginid;
		}

		#endregion

		/// <summary>
		/// Returns an already opened connection; callers own it and must dispose it, which every
		/// caller here does with a using block.
		/// </summary>
		private PamDBConnection Conn()
		{
			PamDBConnection conn = new PamDBConnection(_dbType);
			conn.ConnectionString = _connectionString;
			conn.Open();

			return conn;
		}

		/// <summary>
		/// Returns the HSMID of the first matching row whose ATTACHMENTINDEX is not -1, or an empty
		/// string when no row matches.
		/// </summary>
		internal string GetHsmIdFromDOCSEQID(long docseqid)
		{
			using (var conn = Conn())
			{
				using (PamDBCommand cmd = new PamDBCommand())
				{
					cmd.Connection = conn;
					cmd.CommandType = System.Data.CommandType.Text;

					// Only ORACLE and MSSQL set CommandText; any other DatabaseType leaves
					// the command without SQL text. The schema is concatenated into the text, not
					// bound, so it must be a plain identifier.
					if (_dbType == DatabaseType.ORACLE)
						cmd.CommandText = "SELECT HSMID FROM " + this._schema + ".EXCHANGEPAMCONTENTS WHERE DOCSEQID = :DOCSEQID AND ATTACHMENTINDEX != -1";
					else if (_dbType == DatabaseType.MSSQL)
						cmd.CommandText = "SELECT HSMID FROM " + this._schema + ".EXCHANGEPAMCONTENTS WHERE DOCSEQID = @DOCSEQID AND ATTACHMENTINDEX != -1";

					cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
					cmd.SetParameter("DOCSEQID", docseqid);

					string ret = string.Empty;

					using (var rdr = cmd.ExecuteReader())
					{
						// Only one row is read, so ret is at most one value plus a trailing bar:
						// "A1" becomes "A1|", and the TrimEnd below turns it back into "A1".
						if (rdr.Read())
						{
							ret = ret + Convert.ToString(rdr.GetValue(0)) + "|";
						}
					}
					ret = ret.TrimEnd("|".ToCharArray());
					return ret;
				}
			}
		}

		/// <summary>
		/// Exact match on EMAIL_TO; Convert.ToString turns a missing row (null) or a NULL column
		/// (DBNull) into an empty string, so the caller always gets a string.
		/// </summary>
		internal string GetEmailMessagetypeMapping(string emailAddress)
		{
			using (var conn = Conn())
			{
				using (PamDBCommand cmd = new PamDBCommand())
				{
					cmd.Connection = conn;
					cmd.CommandType = System.Data.CommandType.Text;

					if (_dbType == DatabaseType.ORACLE)
						cmd.CommandText = string.Format("SELECT MESSAGETYPE FROM {0}.PP_MESSAGETYPE_MAPPING WHERE EMAIL_TO = :EMAIL_TO", _schema);
					else if (_dbType == DatabaseType.MSSQL)
						cmd.CommandText = string.Format("SELECT MESSAGETYPE FROM {0}.PP_MESSAGETYPE_MAPPING WHERE EMAIL_TO = @EMAIL_TO", _schema);

					cmd.AddParameter("EMAIL_TO", FieldType.VARCHAR);
					cmd.SetParameter("EMAIL_TO", emailAddress);

					return Convert.ToString(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Matches case-insensitively by upper-casing both the stored MAILBOXDN and the argument; a
		/// null mailboxDN throws at ToUpper before any query runs.
		/// </summary>
		internal string FindMailboxNameByMailboxDN(string mailboxDN)
		{
			using (var conn = Conn())
			{
				using (PamDBCommand cmd = new PamDBCommand())
				{
					cmd.Connection = conn;
					cmd.CommandType = System.Data.CommandType.Text;

					if (_dbType == DatabaseType.ORACLE)
						cmd.CommandText = string.Format("SELECT DISPLAYNAME FROM {0}.EXCHANGEPAMMAILBOXES WHERE UPPER(MAILBOXDN) = :MAILBOXDN", _schema);
					else if (_dbType == DatabaseType.MSSQL)
						cmd.CommandText = string.Format("SELECT DISPLAYNAME FROM {0}.EXCHANGEPAMMAILBOXES WHERE UPPER(MAILBOXDN) = @MAILBOXDN", _schema);

					cmd.AddParameter("MAILBOXDN", FieldType.VARCHAR);
					cmd.SetParameter("MAILBOXDN", mailboxDN.ToUpper());

					// An empty result tells the caller no mailbox matched, and the caller then
					// keeps the raw DN as the recipient.
					return Convert.ToString(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Writes one event row per call; the caller passes the event time and a status of 0, and
		/// sentDate goes to RECEIVED_AT.
		/// </summary>
		internal void InsertIntoCWDEventStore(DateTime eventTime, int eventStatus, string hsmid, string docguid, string senderAddress, string primaryRecipient, string messageType, DateTime sentDate)
		{
			using (var conn = Conn())
			{
				using (PamDBCommand cmd = new PamDBCommand())
				{
					cmd.Connection = conn;
					cmd.CommandType = System.Data.CommandType.Text;

					System.Text.StringBuilder sB = new System.Text.StringBuilder(200);

					if (_dbType == DatabaseType.ORACLE)
					{
						sB.Append("INSERT INTO " + _schema + ".CWDEVENTSTORE");
						sB.Append("( EVENT_TIME, EVENT_STATUS, HSMID, DOCGUID, EMAIL_FROM, EMAIL_TO, MESSAGETYPE, RECEIVED_AT )");
						sB.Append(" VALUES ");
						sB.Append("( :EVENT_TIME, :EVENT_STATUS, :HSMID, :DOCGUID, :EMAIL_FROM, :EMAIL_TO, :MESSAGETYPE, :RECEIVED_AT )");
					}
					else if (_dbType == DatabaseType.MSSQL)
					{
						sB.Append("INSERT INTO " + _schema + ".CWDEVENTSTORE");
						sB.Append("( EVENT_TIME, EVENT_STATUS, HSMID, DOCGUID, EMAIL_FROM, EMAIL_TO, MESSAGETYPE, RECEIVED_AT )");
						sB.Append(" VALUES ");
						sB.Append("( @EVENT_TIME, @EVENT_STATUS, @HSMID, @DOCGUID, @EMAIL_FROM, @EMAIL_TO, @MESSAGETYPE, @RECEIVED_AT )");
					}

					cmd.CommandText = sB.ToString();

					// Parameters are declared in the same order as the placeholders in the VALUES
					// list, which keeps positional binding correct as well as named binding.
					cmd.AddParameter("EVENT_TIME", FieldType.DATE);
					cmd.AddParameter("EVENT_STATUS", FieldType.INTEGER);
					cmd.AddParameter("HSMID", FieldType.VARCHAR);
					cmd.AddParameter("DOCGUID", FieldType.VARCHAR);
					cmd.AddParameter("EMAIL_FROM", FieldType.VARCHAR);
					cmd.AddParameter("EMAIL_TO", FieldType.VARCHAR);
					cmd.AddParameter("MESSAGETYPE", FieldType.VARCHAR);
					cmd.AddParameter("RECEIVED_AT", FieldType.DATE);

					cmd.SetParameter("EVENT_TIME", eventTime);
					cmd.SetParameter("EVENT_STATUS", eventStatus);
					cmd.SetParameter("HSMID", hsmid);
					cmd.SetParameter("DOCGUID", docguid);
					cmd.SetParameter("EMAIL_FROM", senderAddress);
					cmd.SetParameter("EMAIL_TO", primaryRecipient);
					cmd.SetParameter("MESSAGETYPE", messageType);
					cmd.SetParameter("RECEIVED_AT", sentDate);

					cmd.ExecuteNonQuery();
				}
			}
		}

		#region private functions

		/// <summary>
		/// Writes only when the debug flag given to the constructor is set, prefixing the plugin id
		/// so lines from several plugin instances can be told apart.
		/// </summary>
		private void TraceInfo(string txt)
		{
			if (_debug)
				System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax >> [{0}] >> {1}", this._pluginID, txt));
		}

		/// <summary>
		/// Logs the full exception text, stack included, together with the plugin id.
		/// </summary>
		private void TraceError(string txt, Exception ex)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax >> [{0}] >> {1} >> {2}", this._pluginID, txt, ex.ToString()));
		}

		#endregion
	}
}

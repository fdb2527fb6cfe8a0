/*
 * Looks up the stored content entries of one document in both the current and the version tables
 * and turns them into HsmDoc objects. DB keeps the database type, connection string and schema it
 * is given and opens a fresh connection per call. GetContents builds one UNION ALL query bound to
 * the document id. Each row with TYPE 0 becomes an HsmDoc, and any other row supplies the metadata
 * HSM id that is copied onto every HsmDoc.
 */
using System;
using System.Data;
using System.Collections.Generic;

using BraroRo.Data;

namespace PFPostProcessLuceneIndex
{
	public class DB
	{
		private DatabaseType _dbType;
		private string _connString;
		private string _schema;

		public DB (DatabaseType DBType, string ConnString, string schema)
		{
			_dbType = DBType;
			_connString = ConnString;
			_schema = schema;
		}
				
		/// <summary>
		/// Returns an already opened connection that the caller owns and must dispose, as
		/// GetContents does with its using block.
		/// </summary>
		public PamDBConnection getConnection()
		{
			PamDBConnection conn = new PamDBConnection();
			conn.initialized(_dbType);
			conn.ConnectionString = _connString;
			conn.Open();
			return conn;
		}

		public List<PFPPLuceneIndexPlugin.HsmDoc> GetContents(Int64 docId)
		{
			List<PFPPLuceneIndexPlugin.HsmDoc> hsmDocs = new List<PFPPLuceneIndexPlugin.HsmDoc>();

			using (PamDBConnection conn = getConnection())
			{
				using (PamDBCommand com = new PamDBCommand())
				{
					com.Connection = conn;
					com.CommandText = "SELECT X.FILEPATH, X.FILENAMEA, X.HSM_ID, X.TYPE, X.FLAGS FROM ";
					com.CommandText += "(";

					com.CommandText += "SELECT DOC.FILEPATH, DOC.FILENAMEA, CONT.HSM_ID, CONT.TYPE, CONT.FLAGS ";
					// The schema is spliced in as text, not bound as a parameter, so it must be a
					// plain schema name taken from configuration.
					com.CommandText += string.Format ("FROM {0}.PAM_FS_DOCUMENT DOC, {0}.PAM_FS_CONTENT CONT ", _schema);
					// Only ORACLE and MSSQL append a WHERE clause, with the same text for both;
					// any other database type appends none here.
					if (_dbType == DatabaseType.ORACLE)
						com.CommandText += "WHERE DOC.PAM_FS_DOC_ID = CONT.PAM_FS_DOC_ID AND CONT.PAM_FS_DOC_ID = :DOCID ";
					else if (_dbType == DatabaseType.MSSQL)
						com.CommandText += "WHERE DOC.PAM_FS_DOC_ID = CONT.PAM_FS_DOC_ID AND CONT.PAM_FS_DOC_ID = :DOCID ";

					// UNION ALL keeps duplicates, so a matching row present in both the current
					// and the version tables is returned twice.
					com.CommandText += "UNION ALL ";

					com.CommandText += "SELECT DOCVER.FILEPATH, DOCVER.FILENAMEA, CONTVER.HSM_ID, CONTVER.TYPE, CONTVER.FLAGS ";
					com.CommandText += string.Format ("FROM {0}.PAM_FS_DOCUMENT_VER DOCVER, {0}.PAM_FS_CONTENT_VER CONTVER ", _schema);
					if (_dbType == DatabaseType.ORACLE)
						com.CommandText += "WHERE DOCVER.PAM_FS_DOC_ID = CONTVER.PAM_FS_DOC_ID AND CONTVER.PAM_FS_DOC_ID = :DOCID ";
					else if (_dbType == DatabaseType.MSSQL)
						com.CommandText += "WHERE DOCVER.PAM_FS_DOC_ID = CONTVER.PAM_FS_DOC_ID AND CONTVER.PAM_FS_DOC_ID = :DOCID ";

					com.CommandText += ") X";
					// The parameter name must match the :DOCID placeholder used in both halves of
					// the union.
					com.AddParameter ("DOCID", FieldType.LONGINT);
					com.SetParameter ("DOCID", docId);

					using (IDataReader reader = com.ExecuteReader (true))
					{
						PFPPLuceneIndexPlugin.HsmDoc hsmDoc = null;
						// Stays 0 when no non-zero TYPE row exists; when several exist, the last
						// one read wins.
						Int64 metaHsmId = 0;
						while (reader.Read ())
						{
							int type = reader.GetInt32 (3);
							// Each TYPE 0 row starts a new HsmDoc; column 0 (FILEPATH) is selected
							// but never copied into it.
							if (type == 0)
							{
								hsmDoc = new PFPPLuceneIndexPlugin.HsmDoc ();
								hsmDocs.Add (hsmDoc);
								hsmDoc.Filename = reader.GetString (1);
								hsmDoc.HSMID = reader.GetInt64 (2);
								if (!reader.IsDBNull (4))
									hsmDoc.Flags = Convert.ToInt32 (reader.GetValue (4));
							}
							else
								metaHsmId = reader.GetInt64 (2);
						}
						// Done after the loop because the metadata row may come before or after
						// the content rows in the result.
						foreach (PFPPLuceneIndexPlugin.HsmDoc doc in hsmDocs)
							doc.MetaHSMID = metaHsmId;
						reader.Close ();
					}
				}
				conn.Close ();
				// Thrown only after the connection is closed; a document that has metadata rows
				// but no TYPE 0 row also lands here.
				if (hsmDocs.Count == 0)
					throw new Exception ("No contents found.");
			}
			return hsmDocs;
		}
	}
}

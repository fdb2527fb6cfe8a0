/*
 * Reads the list of stored parts of one document version (file name, attachment index, type, HSM
 * id and external id) from either the live or the deleted archive tables. getConnection opens a
 * new connection from the type, connection string and schema given at construction. GetContents
 * builds one UNION ALL query over the main contents table and its _VER counterpart, binds the
 * sequence id and version, and maps each row to a SearchIndexPlugin.HsmDoc in attachment-index
 * order. An empty result raises an exception instead of returning an empty list.
 */
using System;
using System.Text;
using System.Collections.Generic;
using PAMPostProcessAssembly;
using BraroRo.Data;
using System.Data;

namespace PostProcessPAMSearchIndex
{
    public class DB
    {
        /// <summary>
        /// Set once in the constructor; _schema prefixes every table name in the query.
        /// </summary>
        private DatabaseType _dbType;
        private string _connString;
        private string _schema;

        public DB(DatabaseType DBType, string ConnString, string schema)
        {
            _dbType = DBType;
            _connString = ConnString;
            _schema = schema;
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it, as
        /// GetContents does with using.
        /// </summary>
        public PamDBConnection getConnection()
        {
            PamDBConnection conn = new PamDBConnection();
            conn.initialized(_dbType);
            conn.ConnectionString = _connString;

            conn.Open();
            return conn;
        }

        public List<SearchIndexPlugin.HsmDoc> GetContents(long docSeqId, int docVersion, bool fromDeleted)
        {
            List<SearchIndexPlugin.HsmDoc> result = new List<SearchIndexPlugin.HsmDoc>();

            // fromDeleted only switches table names, and the query stays the same. For example,
            // true reads EXCHANGEPAMDELCONTENTS and EXCHANGEPAMDELDOCUMENTS_VER, while false reads
            // the live tables.
            string tableContents = fromDeleted ? "EXCHANGEPAMDELCONTENTS" : "EXCHANGEPAMCONTENTS";
            string tableDocuments = fromDeleted ? "EXCHANGEPAMDELDOCUMENTS" : "EXCHANGEPAMDOCUMENTS";

            string tableContentsVer = fromDeleted ? "EXCHANGEPAMDELCONTENTS_VER" : "EXCHANGEPAMCONTENTS_VER";
            string tableDocumentsVer = fromDeleted ? "EXCHANGEPAMDELDOCUMENTS_VER" : "EXCHANGEPAMDOCUMENTS_VER";

            using (PamDBConnection conn = getConnection())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    StringBuilder sb = new StringBuilder(1000);

                    // NOLOCK is MSSQL syntax, so for any other database type an empty string goes
                    // after each table alias.
                    string withnolock = _dbType == DatabaseType.MSSQL ? "WITH(NOLOCK)" : string.Empty;

                    sb.Append("SELECT ATTACHMENTFILENAME, ATTACHMENTINDEX, ATTACHMENTTYPE, HSMID, EXTERNALID FROM (");

                    sb.Append(" SELECT CONT.ATTACHMENTFILENAME, CONT.ATTACHMENTINDEX, CONT.ATTACHMENTTYPE, CONT.HSMID, CONT.EXTERNALID");
                    sb.AppendFormat(" FROM {0}.{2} CONT {1}, {0}.{3} DOC {1}", _schema, withnolock, tableContents, tableDocuments);
                    // The first branch joins contents to documents on DOCSEQID and the second
                    // joins the version tables on DOCVERSEQID. Both filter on the same two named
                    // parameters, which are bound once below.
                    sb.Append(" WHERE DOC.DOCSEQID = :DOCSEQID AND DOC.DOCVERSION = :DOCVERSION AND CONT.DOCSEQID = DOC.DOCSEQID ");

                    sb.Append(" UNION ALL");

                    sb.Append(" SELECT CONTVER.ATTACHMENTFILENAME, CONTVER.ATTACHMENTINDEX, CONTVER.ATTACHMENTTYPE, CONTVER.HSMID, CONTVER.EXTERNALID");
                    sb.AppendFormat(" FROM {0}.{2} CONTVER {1}, {0}.{3} DOCVER {1} ", _schema, withnolock, tableContentsVer, tableDocumentsVer);
                    sb.Append(" WHERE DOCVER.DOCSEQID = :DOCSEQID AND DOCVER.DOCVERSION = :DOCVERSION AND CONTVER.DOCVERSEQID = DOCVER.DOCVERSEQID ");
                    // Sorting by ATTACHMENTINDEX fixes the order callers see, and the plugins let
                    // the last envelope or original entry in this order win.
                    sb.Append(") X ORDER BY X.ATTACHMENTINDEX");

                    cmd.CommandText = sb.ToString();
                    cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                    cmd.SetParameter("DOCSEQID", docSeqId);
                    cmd.AddParameter("DOCVERSION", FieldType.INTEGER);
                    cmd.SetParameter("DOCVERSION", docVersion);

                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SearchIndexPlugin.HsmDoc doc = new SearchIndexPlugin.HsmDoc();

                            // A NULL file name keeps the HsmDoc default of string.Empty. A NULL
                            // HSMID becomes 0 and a NULL EXTERNALID an empty string; the plugins
                            // read HSMID 0 as GUID storage.
                            if (!reader.IsDBNull(0))
                                doc.Filename = reader.GetString(0);

                            doc.AttachmentIndex = reader.GetInt32(1);
                            doc.AttachmentType = reader.GetInt32(2);
                            doc.HSMID = reader.IsDBNull(3) ? 0 : reader.GetInt64(3);

                            doc.HSMGUID = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);

                            result.Add(doc);
                        }
                        reader.Close();
                    }
                }
                // The empty check runs after the connection is closed. The plugins catch the
                // exception and report the document as FAILED.
                conn.Close();
                //throw exception if no contents found
                if (result.Count == 0)
                    throw new Exception("No contents found.");
            }

            return result;
        }
    }
}

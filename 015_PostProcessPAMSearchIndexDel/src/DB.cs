/*
 * Reads the stored attachment rows of one document version, the mailbox ids that may access a
 * folder, and the RDN names of mailboxes from the archive database. Each query method opens its
 * own connection through getConnection, builds its command text from the configured database type
 * and schema, reads every row into a list and closes the connection before returning. The database
 * type, connection string and schema are the only shared state; they are set once in the
 * constructor and never changed. GetAccessorsRDN takes a list of mailbox ids of the same kind that
 * GetAccessors returns.
 */
using BraroRo.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;

namespace PostProcessPAMSearchIndexDel
{
    public class DB
    {
        /// <summary>
        /// Picks the SQL text and the stored procedure naming in each query method; any value other
        /// than MSSQL takes the non-MSSQL branch in GetContents.
        /// </summary>
        private DatabaseType _dbType; 
        private string _connString;
        /// <summary>
        /// Prefixed to every table and procedure name, so it must name the schema that holds the
        /// EXCHANGEPAM tables.
        /// </summary>
        private string _schema;

        public DB(DatabaseType DBType, string ConnString, string schema)
        {
            _dbType = DBType; 
            _connString = ConnString;
            _schema = schema;
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it, as
        /// each method here does with a using block.
        /// </summary>
        public PamDBConnection getConnection()
        {
            PamDBConnection pamDbConn = new PamDBConnection();
            pamDbConn.initialized(_dbType); 
            pamDbConn.ConnectionString = _connString; 
            pamDbConn.Open(); 
            return pamDbConn; 
        }

        /// <summary>
        /// Returns the content rows of one document version from both the current and the _VER
        /// tables, joined by UNION ALL and sorted by ATTACHMENTINDEX; throws when neither table
        /// pair has a row.
        /// </summary>
        public List<SearchIndexPluginDel.HsmDoc> GetContents(long docSeqId, int docVersion)
        {
            List<SearchIndexPluginDel.HsmDoc> hsmDocsList = new List<SearchIndexPluginDel.HsmDoc>(); 
            using (PamDBConnection conn = getConnection())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    StringBuilder sb = new StringBuilder(1000);

                    // Both branches build the same query; the MSSQL one only adds WITH(NOLOCK)
                    // hints so the read does not wait on locks held by writers.
                    if (_dbType == DatabaseType.MSSQL)
                    {
                        sb.Append("SELECT ATTACHMENTFILENAME, ATTACHMENTINDEX, ATTACHMENTTYPE, HSMID, EXTERNALID FROM ("); 
                        sb.Append(" SELECT CONT.ATTACHMENTFILENAME, CONT.ATTACHMENTINDEX, CONT.ATTACHMENTTYPE, CONT.HSMID, CONT.EXTERNALID");
                        sb.AppendFormat(" FROM {0}.EXCHANGEPAMDELCONTENTS CONT WITH(NOLOCK), {0}.EXCHANGEPAMDELDOCUMENTS DOC WITH(NOLOCK)", _schema);
                        // Current contents join their document on DOCSEQID, while the versioned
                        // contents below join on DOCVERSEQID.
                        sb.Append(" WHERE DOC.DOCSEQID = :DOCSEQID AND DOC.DOCVERSION = :DOCVERSION AND CONT.DOCSEQID = DOC.DOCSEQID ");
                        sb.Append(" UNION ALL");
                        sb.Append(" SELECT CONTVER.ATTACHMENTFILENAME, CONTVER.ATTACHMENTINDEX, CONTVER.ATTACHMENTTYPE, CONTVER.HSMID, CONTVER.EXTERNALID");
                        sb.AppendFormat(" FROM {0}.EXCHANGEPAMDELCONTENTS_VER CONTVER WITH(NOLOCK), {0}.EXCHANGEPAMDELDOCUMENTS_VER DOCVER WITH(NOLOCK) ", _schema);
                        sb.Append(" WHERE DOCVER.DOCSEQID = :DOCSEQID AND DOCVER.DOCVERSION = :DOCVERSION AND CONTVER.DOCVERSEQID = DOCVER.DOCVERSEQID "); 
                        sb.Append(") X ORDER BY X.ATTACHMENTINDEX"); 
                    }
                    else
                    {
                        sb.Append("SELECT ATTACHMENTFILENAME, ATTACHMENTINDEX, ATTACHMENTTYPE, HSMID, EXTERNALID FROM (");
                        sb.Append(" SELECT CONT.ATTACHMENTFILENAME, CONT.ATTACHMENTINDEX, CONT.ATTACHMENTTYPE, CONT.HSMID, CONT.EXTERNALID");
                        sb.AppendFormat(" FROM {0}.EXCHANGEPAMDELCONTENTS CONT, {0}.EXCHANGEPAMDELDOCUMENTS DOC", _schema);
                        sb.Append(" WHERE DOC.DOCSEQID = :DOCSEQID AND DOC.DOCVERSION = :DOCVERSION AND CONT.DOCSEQID = DOC.DOCSEQID ");
                        sb.Append(" UNION ALL");
                        sb.Append(" SELECT CONTVER.ATTACHMENTFILENAME, CONTVER.ATTACHMENTINDEX, CONTVER.ATTACHMENTTYPE, CONTVER.HSMID, CONTVER.EXTERNALID");
                        sb.AppendFormat(" FROM {0}.EXCHANGEPAMDELCONTENTS_VER CONTVER, {0}.EXCHANGEPAMDELDOCUMENTS_VER DOCVER ", _schema);
                        sb.Append(" WHERE DOCVER.DOCSEQID = :DOCSEQID AND DOCVER.DOCVERSION = :DOCVERSION AND CONTVER.DOCVERSEQID = DOCVER.DOCVERSEQID ");
                        sb.Append(") X ORDER BY X.ATTACHMENTINDEX"); 
                    }

                    // The two parameters are named after the :DOCSEQID and :DOCVERSION
                    // placeholders, which each appear twice in the text.
                    cmd.CommandText = sb.ToString();
                    cmd.AddParameter("DOCSEQID", FieldType.LONGINT); 
                    cmd.SetParameter("DOCSEQID", docSeqId); 
                    cmd.AddParameter("DOCVERSION", FieldType.INTEGER); 
                    cmd.SetParameter("DOCVERSION", docVersion); 
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SearchIndexPluginDel.HsmDoc hsmDoc = new SearchIndexPluginDel.HsmDoc(); 
                            // When the file name column is null, Filename keeps its initial empty
                            // string.
                            if (!reader.IsDBNull(0))
                            {
                                hsmDoc.Filename = reader.GetString(0);
                            }

                            // ATTACHMENTINDEX and ATTACHMENTTYPE are expected to be non-null,
                            // since GetInt32 is called on them without a null check.
                            hsmDoc.AttachmentIndex = reader.GetInt32(1);
                            hsmDoc.AttachmentType = reader.GetInt32(2);
                            // A null HSMID becomes 0 and a null EXTERNALID becomes an empty
                            // string; ProcessDocument uses HSMID 0 to fall back to HSMGUID.
                            hsmDoc.HSMID = (!reader.IsDBNull(3)) ? reader.GetInt64(3) : 0;
                            hsmDoc.HSMGUID = (!reader.IsDBNull(4)) ? reader.GetString(4) : string.Empty;
                            hsmDocsList.Add(hsmDoc);
                        }
                        reader.Close();
                    }
                }
                conn.Close(); 

                // Thrown inside the using block, so the connection is still disposed;
                // ProcessDocument catches it and reports FAILED.
                if (hsmDocsList.Count == 0)
                {
                    throw new System.Exception("No contents found."); 
                }
            }

            return hsmDocsList; 
        }

        /// <summary>
        /// Calls the accessor stored procedure for a folder path and owner mailbox with a minimum
        /// right mask of 1, and returns ACCESSOR_MBXID from each returned row in the order read.
        /// </summary>
        public List<int> GetAccessors(string path, int ownerMbxId)
        {
            Trace.WriteLine("SearchIndexPlugin >> GetAccessors >> Entered >> path: " + path + ", owner id:" + ownerMbxId); 
            List<int> accessorsList = new List<int>(); 
            using (PamDBConnection conn = getConnection())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn; 
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    switch (_dbType)
                    {
                        case DatabaseType.MSSQL:
                            cmd.CommandText = _schema + ".SP_EXPAM_FS_GETACCESSORS";
                            break;
                        case DatabaseType.ORACLE:
                            cmd.CommandText = _schema + ".EXCHANGEPAM.SP_EXPAM_FS_GETACCESSORS";
                            break;
                    }

                    // Added in this fixed order because the values below are set by position 0, 1
                    // and 2.
                    cmd.AddParameter("FOLDER_PATH", FieldType.NVARCHAR, 4000, "FOLDER_PATH"); //0 
                    cmd.AddParameter("OWNER_MBXID", FieldType.INTEGER, 0, "OWNER_MBXID"); //1 
                    cmd.AddParameter("MIN_REQ_RIGHT_MASK", FieldType.LONGINT, 0, "MIN_REQ_RIGHT_MASK"); //2
                    if (_dbType == DatabaseType.ORACLE)
                    {
                        // On Oracle the rows come back through this output cursor; the MSSQL call
                        // adds no such parameter.
                        cmd.AddParameter("DATA_CURSOR", FieldType.CURSOR);
                        cmd.SetParameterDirection("DATA_CURSOR", ParameterDirection.Output);
                    }

                    //set params 
                    cmd.SetParameter(0, path);
                    cmd.SetParameter(1, ownerMbxId);
                    cmd.SetParameter(2, 1);
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Convert.ToInt32 accepts whatever numeric type the provider returns
                            // for the column, not only Int32.
                            accessorsList.Add(Convert.ToInt32(reader["ACCESSOR_MBXID"]));
                            Trace.WriteLine("SearchIndexPlugin >> GetAccessors (" + path + ", " + ownerMbxId + ") >> Accessor MBX ID: " + reader["ACCESSOR_MBXID"]); 
                        }
                        reader.Close(); 
                    }
                    Trace.WriteLine("SearchIndexPlugin >> GetAccessors >> Results >> path: " + path + ", owner id: " + ownerMbxId + " >> Accessors count: " + accessorsList.Count); 
                }
                conn.Close();
            }

            return accessorsList;
        }

        /// <summary>
        /// Returns null, not an empty list, for null or empty input; otherwise returns RDN for each
        /// row the database finds, so ids without a mailbox row are absent and order follows the
        /// database.
        /// </summary>
        public List<string> GetAccessorsRDN(List<int> accMbxIds)
        {
            if (accMbxIds == null || accMbxIds.Count == 0)
            {
                Trace.WriteLine("SearchIndexPlugin >> GetAccessorsRDN >> Entered >> accMbxIds empty"); 
                return null;
            }
            Trace.WriteLine("SearchIndexPlugin >> GetAccessorsRDN >> Entered >> accMbxIds count: " + accMbxIds.Count); 
            List<string> accessorsRDN = new List<string>(); 
            using (PamDBConnection conn = getConnection())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    // The ids are written into the IN list as literals; they are ints, so the text
                    // holds only digits, minus signs and commas.
                    string cmdText = "SELECT RDN FROM " + _schema + ".EXCHANGEPAMMAILBOXES WHERE MBXID IN ("; 
                    foreach (int mbxId in accMbxIds)
                    {
                        // Skips the comma before the first id; for ids [5, 7] the loop builds "...
                        // IN (5,7" and the line below closes it.
                        if (!cmdText.EndsWith("("))
                        {
                            cmdText += ","; 
                        }
                        cmdText += mbxId.ToString(); 
                    }

                    cmdText += ")"; 
                    cmd.CommandText = cmdText;
                    Trace.WriteLine("PostProcessExaleadIndexPlugin >> InitCmdGetAccessorsRDN >> Command : " + cmdText + ""); 

                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            accessorsRDN.Add(reader["RDN"].ToString()); 
                            Trace.WriteLine("SearchIndexPlugin >> GetAccessorsRDN >> Accessor RDN: " + reader["RDN"]); 
                        }
                        reader.Close(); 
                    }
                }
                conn.Close(); 
            }

            return accessorsRDN; 
        }
    }
}

/*
 * Wraps the plug-in's database access: reading rules and tags, creating global tags, and linking
 * documents to tags for mailboxes. Each public method opens its own connection through Conn. Most
 * call a schema-qualified stored procedure whose name depends on whether the database type is SQL
 * Server or Oracle, and Oracle results come back through an output cursor. GetConditions instead
 * runs a plain SELECT and turns the comma-list and XML columns into Condition objects via
 * ConvertMbxs and ConvertConditionItems. Error handling differs by method: GetMsgTags lets
 * exceptions reach its caller, while the others trace them and then return an empty, partial or
 * null result, or simply return.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BraroRo.Data;
using PostProcessAutoTagging.Classes;

namespace PostProcessAutoTagging
{
    internal class DBAutoTagging
    {
        #region helpers

        private bool _debug;

        private DatabaseType _dbType;

        private string _connectionString;

        private string _schema;

        private int _pluginID;

        /// <summary>
        /// Stores the connection settings only; no connection is opened until a method calls Conn.
        /// </summary>
        public DBAutoTagging(bool debug, DatabaseType type, string connectionString, string schema, int pluginid)
        {
            _debug = debug;
            _dbType = type;
            _connectionString = connectionString;
            _schema = schema;
            _pluginID = pluginid;
        }
        /// <summary>
        /// Returns a connection that is already open; each caller owns it and disposes it with
        /// using.
        /// </summary>
        private PamDBConnection Conn()
        {
            PamDBConnection conn = new PamDBConnection(_dbType) { ConnectionString = _connectionString };
            conn.Open();
            return conn;
        }
        #endregion

        /// <summary>
        /// Returns all tags from the db (global tags)
        /// </summary>
        /// <returns></returns>
        public List<MsgTagCount> GetMsgTags(int mbxId)
        {
            // Has no try block, so a connection or reader error propagates to the caller; in this
            // plug-in that caller is GetTagId, which makes the message FAILED.
            List<MsgTagCount> list = new List<MsgTagCount>();

            using (PamDBConnection conn = Conn())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;

                    cmd.CommandType = CommandType.StoredProcedure;
                    // Only SQL Server and Oracle get a procedure name; any other type runs with no
                    // command text.
                    if (_dbType == DatabaseType.MSSQL)
                    {
                        // The schema prefix comes from configuration; for example, schema "pam"
                        // gives "pam.SP_EXPAM_GETTAGS".
                        cmd.CommandText = string.Format("{0}.SP_EXPAM_GETTAGS", _schema);
                    }
                    else if (_dbType == DatabaseType.ORACLE)
                    {
                        cmd.CommandText = string.Format("{0}.exchangePAM.GETTAGS", _schema);
                        // Oracle returns rows through an output ref cursor, so the cursor
                        // parameter is declared before the input parameters.
                        cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR, 0, "RESULTCURSOR");
                        cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);
                    }

                    // The mailbox id is passed to the procedure, which decides which tags are
                    // returned for it.
                    cmd.AddParameter("MBXID", FieldType.INTEGER);
                    cmd.SetParameter("MBXID", mbxId);

                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            MsgTagCount tag = new MsgTagCount();

                            tag.Id = Convert.ToInt32(reader["TAG_ID"]);
                            tag.Name = reader["TAG_NAME"].ToString();
                            tag.CommonGuid = reader["TAG_COMMONGUID"].ToString();
                            tag.DocCount = Convert.ToInt32(reader["DOCCOUNT"]);
                            // A NULL OWNER_MBXID marks a global tag; any owner value makes
                            // IsGlobal false.
                            tag.IsGlobal = reader["OWNER_MBXID"] == DBNull.Value;
                            list.Add(tag);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Creates a new tag in the DB
        /// </summary>
        /// <param name="tagName"></param>
        public void CreateGlobalTag(string tagName)
        {
            // Errors are only traced, so the caller sees no exception and learns the tag is still
            // missing only from its own reload.
            try
            {
                using (PamDBConnection conn = Conn())
                {
                    using (PamDBCommand cmd = new PamDBCommand())
                    {
                        cmd.Connection = conn;

                        cmd.CommandType = CommandType.StoredProcedure;
                        if (_dbType == DatabaseType.MSSQL)
                        {
                            cmd.CommandText = string.Format("{0}.SP_EXPAM_ADDTAG", _schema);
                        }
                        else if (_dbType == DatabaseType.ORACLE)
                        {
                            cmd.CommandText = string.Format("{0}.exchangePAM.ADDTAG", _schema);
                        }

                        cmd.AddParameter("MBXID", FieldType.INTEGER);
                        cmd.AddParameter("TAG_NAME", FieldType.NVARCHAR);
                        cmd.AddParameter("TAG_COMMONGUID", FieldType.VARCHAR);

                        // A NULL mailbox id gives the tag no owner, which GetMsgTags later reads
                        // as global. The GUID uses the "N" format: 32 hex digits without hyphens.
                        cmd.SetParameter("MBXID", DBNull.Value);
                        cmd.SetParameter("TAG_NAME", tagName);
                        cmd.SetParameter("TAG_COMMONGUID", Guid.NewGuid().ToString("N"));

                        cmd.ExecuteNonQuery();

                        cmd.Connection.Close();


                    }
                }
            }
            catch (Exception ex)
            {
                TraceError("CreateTag", ex);
            }
        }

        /// <summary>
        /// Reuses one command for all mailboxes: the tag and document ids are set once, and only
        /// MBXID changes before each execution, so an empty list executes nothing. The first
        /// failure ends the loop and is only traced, so it does not reach ProcessMessage.
        /// </summary>
        public void AddDocTag(int tagId, List<int> mbxids, long docseqid)
        {
            try
            {
                using (PamDBConnection conn = Conn())
                {
                    using (PamDBCommand cmd = new PamDBCommand())
                    {
                        cmd.Connection = conn;

                        cmd.CommandType = CommandType.StoredProcedure;
                        if (_dbType == DatabaseType.MSSQL)
                        {
                            cmd.CommandText = string.Format("{0}.SP_EXPAM_ADDDOCTAG", _schema);
                        }
                        else if (_dbType == DatabaseType.ORACLE)
                        {
                            cmd.CommandText = string.Format("{0}.exchangePAM.ADDDOCTAG", _schema);
                        }

                        cmd.AddParameter("TAG_ID", FieldType.INTEGER);
                        cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                        cmd.AddParameter("MBXID", FieldType.INTEGER);

                        cmd.SetParameter("DOCSEQID", docseqid);
                        cmd.SetParameter("TAG_ID", tagId);
                        foreach (int mbxid in mbxids)
                        {
                            cmd.SetParameter("MBXID", mbxid);
                            cmd.ExecuteNonQuery();
                        }

                        cmd.Connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError("AddDocTag", ex);
            }
        }

        /// <summary>
        /// Returns the tags linked to one document for one mailbox, or null instead of a list when
        /// any step throws.
        /// </summary>
        public List<MsgTag> GetDocumentTags(long docseqid, int mbxid)
        {
            List<MsgTag> list = new List<MsgTag>();

            try
            {
                using (PamDBConnection conn = Conn())
                {
                    using (PamDBCommand cmd = new PamDBCommand())
                    {
                        cmd.Connection = conn;

                        cmd.CommandType = CommandType.StoredProcedure;
                        if (_dbType == DatabaseType.MSSQL)
                        {
                            cmd.CommandText = string.Format("{0}.SP_EXPAM_DOCUMENTTAGS", _schema);
                        }
                        else if (_dbType == DatabaseType.ORACLE)
                        {
                            cmd.CommandText = string.Format("{0}.exchangePAM.DOCUMENTTAGS", _schema);
                            cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR, 0, "RESULTCURSOR");
                            cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);
                        }

                        cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                        cmd.AddParameter("MBXID", FieldType.INTEGER);

                        cmd.SetParameter("DOCSEQID", docseqid);
                        cmd.SetParameter("MBXID", mbxid);


                        using (IDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                MsgTag tag = new MsgTag();

                                tag.Id = Convert.ToInt32(reader["TAG_ID"]);
                                tag.Name = reader["TAG_NAME"].ToString();
                                tag.CommonGuid = reader["TAG_COMMONGUID"].ToString();

                                list.Add(tag);
                            }
                        }

                        cmd.Connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError("GetDocumentTags", ex);
                return null;
            }

            return list;
        }

        /// <summary>
        /// Reads every row of TAGCONDITIONS with plain SQL, so the same text runs on both database
        /// types. A value of 1 in CONDITIONOPERAND selects AND, and a 1 in TAGOWNER tags the owner;
        /// other values mean OR and no owner tag. An exception is traced, and the rows read before
        /// it are still returned.
        /// </summary>
        public List<Condition> GetConditions()
        {
            List<Condition> list = new List<Condition>();
            try
            {
                using (PamDBConnection conn = Conn())
                {
                    using (PamDBCommand cmd = new PamDBCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = string.Format("SELECT * FROM {0}.TAGCONDITIONS", _schema);

                        using (IDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int id = Convert.ToInt32(reader["ID"]);
                                bool and = Convert.ToInt32(reader["CONDITIONOPERAND"]) == 1;
                                string tag = reader["TAG"].ToString();
                                bool addownerTag = Convert.ToInt32(reader["TAGOWNER"]) == 1;
                                // An empty ADDITIONALUSERS column yields null, not an empty array.
                                int[] addUsers = ConvertMbxs(reader["ADDITIONALUSERS"].ToString());

                                // Unreadable XML yields an empty item array, so that rule can
                                // never match.
                                ConditionItem[] conditionItems = ConvertConditionItems(reader["CONDITION"].ToString());
                                Condition cond = new Condition(id, and, tag, conditionItems, addownerTag, addUsers);

                                list.Add(cond); 
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                TraceError("GetRules", ex);
            }

            return list;
        }

        /// <summary>
        /// Expects the default XmlSerializer layout for a list: an ArrayOfConditionItem root with
        /// one ConditionItem element per test.
        /// </summary>
        private ConditionItem[] ConvertConditionItems(string conditiontext)
        {
            try
            {
                XmlSerializer mySerializer = new XmlSerializer(typeof(List<ConditionItem>));
                using (StringReader reader = new StringReader(conditiontext))
                {
                    List<ConditionItem> itemlist = (List<ConditionItem>)mySerializer.Deserialize(reader);
                    return itemlist.ToArray();
                }
            }
            catch(Exception e)
            {
                TraceError(string.Format("ConvertConditionItems >> conditiontext >> {0}", conditiontext), e);
                return new ConditionItem[0];
            }
        }


        /// <summary>
        /// Splits on commas, skips empty entries and trims each part: "3, 7,,12" gives 3, 7, 12.
        /// Null or empty text gives null, and a single non-numeric part makes the whole result null
        /// after tracing.
        /// </summary>
        private int[] ConvertMbxs(string dbtext) //separated by ,
        {
            try
            {
                int[] users = null;
                if (!string.IsNullOrEmpty(dbtext))
                {
                    string[] usersstr = dbtext.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    users = new int[usersstr.Length];
                    for (int i = 0; i < usersstr.Length; i++)
                    {
                        users[i] = Convert.ToInt32(usersstr[i].Trim());
                    }
                }

                return users;
            }
            catch (Exception e)
            {
                TraceError(string.Format("ConvertMbxs >> conditiontext >> {0}", dbtext), e);
                return null;
            }
        }

        #region errorhandling

        private void TraceInfo(string txt)
        {
            if (_debug)
                System.Diagnostics.Trace.WriteLine(string.Format("PostProcessAutoTagging >> [{0}] >> {1}", _pluginID, txt));
        }

        /// <summary>
        /// Writes every time, unlike TraceInfo, which depends on the debug flag; the line includes
        /// the full exception text with its stack trace.
        /// </summary>
        private void TraceError(string txt, Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("PostProcessAutoTagging >> [{0}] >> {1} >> {2}", _pluginID, txt, ex.ToString()));
        }

        #endregion
    }
}

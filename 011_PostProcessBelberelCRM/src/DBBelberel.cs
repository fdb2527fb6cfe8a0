/*
 * Gives the CRM post-processing plugin its database access: it checks whether a message key is
 * already stored, looks up mailbox addresses, and writes one event row. The constructor only keeps
 * the settings. Each public or internal method opens its own connection through Conn, builds SQL
 * text for the configured dialect (ORACLE uses ':' placeholders, MSSQL '@'), binds values, runs
 * the command, and releases the connection and command through using blocks. IsUnique and
 * InsertIntoCRMEventStore share the key format "EXPAM|" + DOCGUID, so a row written by the insert
 * makes later IsUnique calls for that message return false. The lookups read EXCHANGEPAMMAILBOXES
 * by lowercased DN or display name.
 */
using System;
using System.Diagnostics;
using System.Text;
using BraroRo.Data;
using PAMPostProcessAssembly;
using ScriptAPI;

namespace PostProcessBelberelCRM
{
    /// <summary>
    /// Provides general methods for connecting DB.
    /// </summary>
    class DBBelberel
    {
        #region Fields, properties and constructors.

        /// <summary>
        /// Gates TraceInfo only; TraceError writes whatever this flag holds.
        /// </summary>
        bool _debug;
        /// <summary>
        /// Picks the SQL dialect in every command builder; only ORACLE and MSSQL get command text.
        /// </summary>
        DatabaseType _dbType;
        string _connectionString;
        /// <summary>
        /// Concatenated into each statement's text as given rather than bound as a parameter, so it
        /// has to be a bare schema name such as one the database accepts before ".EXPAMCRMEVENT".
        /// </summary>
        string _schema;
        /// <summary>
        /// Used only as the prefix of trace lines.
        /// </summary>
        int _pluginID;

        /// <summary>
        /// Initializes a new instance of the <see cref="DBBelberel"></see> class.
        /// </summary>
        public DBBelberel(bool debug, DatabaseType type, string connectionString, string schema, int pluginid)
        {
            _debug = debug;
            _dbType = type;
            _connectionString = connectionString;
            _schema = schema;
            _pluginID = pluginid;
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Creates an opens a database connection.
        /// </summary>
        /// <returns>An open database connection.</returns>
        private PamDBConnection Conn()
        {
            // Returns an already opened connection; the caller owns it and must dispose it, which
            // each method does with a using block.
            PamDBConnection conn = new PamDBConnection(_dbType);
            conn.ConnectionString = _connectionString;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Buscar si el mail existe.
        /// </summary>
        /// <param name="eid">El identificador del correo.</param>
        /// <returns> true o false.</returns>
        internal bool IsUnique(string eid)
        {            
            // Inicializamos los parametros de salida
            bool returnValue = false;

            // Creamos la connexion a la BBDD
            using (PamDBConnection conn = Conn())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;

                    // Only the placeholder prefix differs between the two statements; the
                    // parameter binding below is shared.
                    if (_dbType == DatabaseType.ORACLE)
                    {
                        cmd.CommandText = "SELECT Count(*) FROM " + _schema + ".EXPAMCRMEVENT WHERE EID = :EID";
                    }
                    else if (_dbType == DatabaseType.MSSQL)
                    {
                        cmd.CommandText = "SELECT Count(*) FROM " + _schema + ".EXPAMCRMEVENT WHERE EID = @EID";
                    }

                    // The parameter is declared without ':' or '@', the same name for both
                    // dialects.
                    cmd.AddParameter("EID", FieldType.NVARCHAR);
                    cmd.SetParameter("EID", eid);

                    // Convert.ToInt64 accepts whichever numeric type the provider returns for
                    // Count(*).
                    long count = Convert.ToInt64(cmd.ExecuteScalar());
                    // True only when no row has this EID; with a count of 1 the method returns
                    // false and ProcessMessage answers FAILED without inserting.
                    if (count == 0)
                    {
                        returnValue = true;
                    }
                    return returnValue;
                }
            }
        }

        /// <summary>
        /// Find a email address for a given mailboxDN
        /// </summary>
        /// <param name="mailboxDN">The full mailbox DN (/o=Mycompany etc)</param>
        /// <returns></returns>
        public string FindEmailAddressToMailboxDN(string mailboxDN)
        {
            // Looks up the address whose mailbox DN matches, ignoring case, and counts only rows
            // with a positive MBXID.
            using (PamDBConnection conn = Conn())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;

                    if (_dbType == DatabaseType.ORACLE)
                    {
                        cmd.CommandText = string.Format("SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = :MAILBOXDN", _schema);
                    }
                    else if (_dbType == DatabaseType.MSSQL)
                    {
                        cmd.CommandText = string.Format("SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = @MAILBOXDN", _schema);
                    }

                    cmd.AddParameter("MAILBOXDN", FieldType.VARCHAR);
                    // Bound by position, which works because MAILBOXDN is the only parameter. The
                    // value is lowercased again and the column goes through LOWER, so the match
                    // ignores case.
                    cmd.SetParameter(0, mailboxDN.ToLower());

                    string result = null;
                    int recordCount = 0;

                    // Normally, there will be one indbox: the users main one
                    // If this is not the case, we will probably need to return a list
                    // of email addresses and make them all match.
                    using (PamDBDataReader reader = cmd.ExecuteReader())
                    {
                        // Every row is read, and the last row that qualifies wins. Example: rows
                        // (a@x, 5), (b@x, 0), (c@x, 7) give c@x with recordCount 2.
                        while (reader.Read())
                        {
                            // The address is read and trimmed even for rows that the MBXID test
                            // then skips.
                            string emailAddress = reader.GetString(0).Trim();
                            if (reader.GetInt32(1) > 0) // Only include if MBXID > 0	(0 = Unknown, -1 = No access)
                            {
                                result = emailAddress;
                                ++recordCount;
                            }
                        }
                    }

                    // Duplicate matches are only reported, and only when debug is on; the chosen
                    // address is still returned.
                    if (recordCount > 1)
                    {
                        TraceInfo("More than one record has the same mailboxDN");
                    }

                    // Null when no row has MBXID > 0. GetEmailAddressFromMBXDN caches that null
                    // and falls back to the display name.
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns the address of the first row whose display name matches, ignoring case, or null
        /// when none does. There is no MBXID filter and no ORDER BY, so with duplicate names the
        /// database decides which row comes first.
        /// </summary>
        public string FindEmailAddressToDisplayName(string displayName)
        {
            using (PamDBConnection conn = Conn())
            {
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;

                    if (_dbType == DatabaseType.ORACLE)
                    {
                        cmd.CommandText = string.Format("SELECT EMAILADDRESS FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(DISPLAYNAME) = :DISPLAYNAME", _schema);
                    }
                    else if (_dbType == DatabaseType.MSSQL)
                    {
                        cmd.CommandText = string.Format("SELECT EMAILADDRESS FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(DISPLAYNAME) = @DISPLAYNAME", _schema);
                    }

                    cmd.AddParameter("DISPLAYNAME", FieldType.NVARCHAR);
                    // Lowercasing here and LOWER on the column make the comparison
                    // case-insensitive; the caller has already trimmed the name.
                    cmd.SetParameter("DISPLAYNAME", displayName.ToLower());

                    using (System.Data.IDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.GetString(0);
                        }
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Insert all email data into the "ExPAMCrmEvent" table.
        /// </summary>
        /// <param name="ppMsg">A "SMessageInfo" which contains the email data.</param>
        /// <param name="ppDoc">A "PostProcessDocument" which contains the email document data.</param>
        /// <param name="addrFrom">The email address of the sender.</param>
        /// <param name="addrTo">The email addresses of the recipients.</param>
        /// <param name="addrCc">The email addresses of the carbon copies recipients.</param>
        /// <param name="addrBcc">The email addresses of the blind carbon copies recipients.</param>
        /// <param name="addrReplyTo">The email addresses to replying.</param>
        internal void InsertIntoCRMEventStore(SMessageInfo ppMsg, PostProcessDocument ppDoc, string addrFrom, string addrTo, string addrCc, string addrBcc, string addrReplyTo)
        {
            // Creamos la connexion a la BBDD
            using (PamDBConnection conn = Conn())
            {
                // Writes one EXPAMCRMEVENT row. Any exception, such as a failed connection or a
                // rejected value, propagates to InsIntoExPamCrmEvent, which turns it into FAILED.
                using (PamDBCommand cmd = new PamDBCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = System.Data.CommandType.Text;

                    StringBuilder sb = new StringBuilder(200);

                    if (_dbType == DatabaseType.ORACLE)
                    {
                        // The column list and the placeholder list must stay in the same order and
                        // count (24 each). The MSSQL branch below repeats them with '@'.
                        sb.Append("INSERT INTO " + _schema + ".EXPAMCRMEVENT");
                        sb.Append("( EID, SUBJECT, RECEIVE_DATE, MAILDATE, SENDER, REPLY_TO, RECIPIENT, BCC, CC, ARCHDATE, MAILBOX, BODYTEXT, ATTACHMENT_COUNT, MODIFIEDDATE, ");
                        sb.Append("ACTIONDATE, MESSAGECLASS, PARENTFOLDER, MBXID, ENTRYID, MESSAGESIZE, MESSAGEFLAGS, HTMLBODY, IMPORTANCE, ACTION)");
                        sb.Append(" VALUES ");
                        sb.Append("( :EID, :SUBJECT, :RECEIVE_DATE, :MAILDATE, :SENDER, :REPLY_TO, :RECIPIENT, :BCC, :CC, :ARCHDATE, :MAILBOX, :BODYTEXT, :ATTACHMENT_COUNT, ");
                        sb.Append(":MODIFIEDDATE, :ACTIONDATE, :MESSAGECLASS, :PARENTFOLDER, :MBXID, :ENTRYID, :MESSAGESIZE, :MESSAGEFLAGS, :HTMLBODY, :IMPORTANCE, :ACTION)");
                    }
                    else if (_dbType == DatabaseType.MSSQL)
                    {
                        sb.Append("INSERT INTO " + _schema + ".EXPAMCRMEVENT");
                        sb.Append("( EID, SUBJECT, RECEIVE_DATE, MAILDATE, SENDER, REPLY_TO, RECIPIENT, BCC, CC, ARCHDATE, MAILBOX, BODYTEXT, ATTACHMENT_COUNT, MODIFIEDDATE, ");
                        sb.Append("ACTIONDATE, MESSAGECLASS, PARENTFOLDER, MBXID, ENTRYID, MESSAGESIZE, MESSAGEFLAGS, HTMLBODY, IMPORTANCE, ACTION)");
                        sb.Append(" VALUES ");
                        sb.Append("( @EID, @SUBJECT, @RECEIVE_DATE, @MAILDATE, @SENDER, @REPLY_TO, @RECIPIENT, @BCC, @CC, @ARCHDATE, @MAILBOX, @BODYTEXT, @ATTACHMENT_COUNT, ");
                        sb.Append("@MODIFIEDDATE, @ACTIONDATE, @MESSAGECLASS, @PARENTFOLDER, @MBXID, @ENTRYID, @MESSAGESIZE, @MESSAGEFLAGS, @HTMLBODY, @IMPORTANCE, @ACTION)");
                    }
                    cmd.CommandText = sb.ToString();

                    // Every placeholder is declared once by name and type before any value is set;
                    // BODYTEXT carries an explicit size of 32000 to match its truncation below.
                    cmd.AddParameter("EID", FieldType.NVARCHAR);
                    cmd.AddParameter("SUBJECT", FieldType.NVARCHAR);
                    cmd.AddParameter("RECEIVE_DATE", FieldType.DATE);
                    cmd.AddParameter("MAILDATE", FieldType.DATE);
                    cmd.AddParameter("SENDER", FieldType.NVARCHAR);
                    cmd.AddParameter("REPLY_TO", FieldType.NVARCHAR);
                    cmd.AddParameter("RECIPIENT", FieldType.NVARCHAR);
                    cmd.AddParameter("BCC", FieldType.NVARCHAR);
                    cmd.AddParameter("CC", FieldType.NVARCHAR);
                    cmd.AddParameter("ARCHDATE", FieldType.DATE);
                    cmd.AddParameter("MAILBOX", FieldType.NVARCHAR);
                    cmd.AddParameter("BODYTEXT", FieldType.NVARCHAR, 32000);
                    cmd.AddParameter("ATTACHMENT_COUNT", FieldType.INTEGER);
                    cmd.AddParameter("MODIFIEDDATE", FieldType.DATE);
                    cmd.AddParameter("ACTIONDATE", FieldType.DATE);
                    cmd.AddParameter("MESSAGECLASS", FieldType.NVARCHAR);
                    cmd.AddParameter("PARENTFOLDER", FieldType.NVARCHAR);
                    cmd.AddParameter("MBXID", FieldType.INTEGER);
                    cmd.AddParameter("ENTRYID", FieldType.NVARCHAR);
                    cmd.AddParameter("MESSAGESIZE", FieldType.INTEGER);
                    cmd.AddParameter("MESSAGEFLAGS", FieldType.INTEGER);
                    cmd.AddParameter("HTMLBODY", FieldType.NVARCHAR);
                    cmd.AddParameter("IMPORTANCE", FieldType.INTEGER);
                    cmd.AddParameter("ACTION", FieldType.INTEGER);

                    // Agregamos los datos
                    cmd.SetParameter("EID", "EXPAM|" + ppMsg.DOCGUID);
                    // Length guards like this one call .Length directly, so the string must not be
                    // null. InsIntoExPamCrmEvent replaces null subject and addresses with empty
                    // strings before calling. Example: a 300-character subject is stored as its
                    // first 256 characters.
                    cmd.SetParameter("SUBJECT", ppMsg.Subject.Length <= 256 ? ppMsg.Subject : ppMsg.Subject.Substring(0, 256));
                    cmd.SetParameter("RECEIVE_DATE", ppMsg.ReceivedDate);
                    cmd.SetParameter("MAILDATE", ppMsg.SentDate);
                    // Limits differ by column: sender 2048, reply-to 256, and the three recipient
                    // lists 1000 each. A long list can be cut in the middle of an address.
                    cmd.SetParameter("SENDER", addrFrom.Length <= 2048 ? addrFrom : addrFrom.Substring(0, 2048));
                    cmd.SetParameter("REPLY_TO", addrReplyTo.Length <= 256 ? addrReplyTo : addrReplyTo.Substring(0, 256));
                    cmd.SetParameter("RECIPIENT", addrTo.Length <= 1000 ? addrTo : addrTo.Substring(0, 1000));
                    cmd.SetParameter("BCC", addrBcc.Length <= 1000 ? addrBcc : addrBcc.Substring(0, 1000));
                    cmd.SetParameter("CC", addrCc.Length <= 1000 ? addrCc : addrCc.Substring(0, 1000));
                    cmd.SetParameter("ARCHDATE", ppDoc.CreationDate);
                    cmd.SetParameter("MAILBOX", ppDoc.MbxRDN);
                    // Null or empty text is stored as a single space. Otherwise the text is cut to
                    // 32000 characters.
                    cmd.SetParameter("BODYTEXT", string.IsNullOrEmpty(ppMsg.TEXT) ? " " : ppMsg.TEXT.Length <= 32000 ? ppMsg.TEXT : ppMsg.TEXT.Substring(0, 32000));
                    // Attachments is dereferenced directly to get the count.
                    cmd.SetParameter("ATTACHMENT_COUNT", ppMsg.Attachments.Count);
                    cmd.SetParameter("MODIFIEDDATE", ppMsg.ModifiedDate);
                    cmd.SetParameter("ACTIONDATE", ppMsg.ActionDate);
                    cmd.SetParameter("MESSAGECLASS", ppMsg.MessageClass);
                    // Parent folder is cut to 2000 characters and, like the fields above, is read
                    // without a null check.
                    cmd.SetParameter("PARENTFOLDER", ppDoc.ParentFolder.Length <= 2000 ? ppDoc.ParentFolder : ppDoc.ParentFolder.Substring(0, 2000));
                    cmd.SetParameter("MBXID", ppDoc.MBXID);
                    // An empty entry id becomes a single space, the same convention as BODYTEXT.
                    cmd.SetParameter("ENTRYID", string.IsNullOrEmpty(ppDoc.EntryId) ? " " : ppDoc.EntryId);
                    cmd.SetParameter("MESSAGESIZE", ppDoc.MessageSize);
                    cmd.SetParameter("MESSAGEFLAGS", ppMsg.MessageFlags);
                    // HTML over 4000 characters is cut to 4000. Null passes through unchanged,
                    // though the caller already turns null into empty.
                    cmd.SetParameter("HTMLBODY", ppMsg.HTML != null && ppMsg.HTML.Length > 4000 ? ppMsg.HTML.Substring(0, 4000) : ppMsg.HTML);
                    cmd.SetParameter("IMPORTANCE", ppMsg.Importance);
                    // Negative actions are clamped, e.g. -1 is stored as 0.
                    cmd.SetParameter("ACTION", ppMsg.Action < 0 ? 0 : ppMsg.Action);

                    // Runs the single insert on this connection with no explicit transaction.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Write a message to the OutPutWindow (if debug is enabled).
        /// </summary>
        /// <param name="txt">The message.</param>
        private void TraceInfo(string txt)
        {
            // Writes only in debug mode; the message is prefixed with the plugin id.
            if (_debug == true)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberel >> [{0}] >> {1}", _pluginID, txt));
            }
        }

        /// <summary>
        /// Write a error message to the OutPutWindow (always).
        /// </summary>
        /// <param name="txt">The message.</param>
        /// <param name="ex">The Exception.</param>
        private void TraceError(string txt, Exception ex)
        {
            // Writes in every mode and includes ex.ToString(), which carries the stack trace.
            System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberel >> [{0}] >> {1} >> {2}", _pluginID, txt, ex.ToString()));
        }

        #endregion
    }
}

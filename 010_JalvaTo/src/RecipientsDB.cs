/*
 * Runs the SQL behind discovery post-processing, with one statement text per database type. ORACLE
 * statements use ':' markers, while MSSQL ones use '@' and append SCOPE_IDENTITY() to inserts so
 * that ExecuteScalar returns the new key. Lookup methods build their own connection from the
 * stored connection string and close it in finally. The insert methods and GetRecipientIdByAddress
 * instead use a connection and transaction supplied by the caller and leave them open, so an
 * event, its recipients and their reference rows can share one transaction. Errors inside the try
 * blocks are caught, logged through TraceError and reported as null, -1, false, FAILED or a
 * partial result.
 */
using BraroRo.Data;
using PAMPostProcessAssembly;

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading;


namespace JalvaTo
{
    class RecipientsDB
    {
        /// <summary>
        /// Gates only TraceInfo output; TraceError writes whatever its value.
        /// </summary>
        private bool _debug;
        private DatabaseType _dbType;
        /// <summary>
        /// Read only by the methods that open their own connection; the insert methods and
        /// GetRecipientIdByAddress ignore it.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Formatted directly into every table name, so it must match the schema that owns the
        /// tables.
        /// </summary>
        private string _schema;
        /// <summary>
        /// Tags every trace line so output from several plugin instances can be told apart.
        /// </summary>
        private int _pluginID;

        public RecipientsDB(bool debug, DatabaseType type, string connectionString, string schema, int pluginid)
        {
            _debug = debug;
            _dbType = type;
            _connectionString = connectionString;
            _schema = schema;
            _pluginID = pluginid;
        }

        /// <summary>
        /// Matches rows whose lower-cased MAILBOXDN equals the lower-cased argument. It returns the
        /// EMAILADDRESS of the last of those rows read with MBXID above 0, or null when none
        /// qualify.
        /// </summary>
        public string FindEmailAddressToMailboxDN(string mailboxDN)
        {
            PamDBCommand cmd = null;

            try
            {
                cmd = new PamDBCommand();
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                // The column is lower-cased in SQL and the argument in code, so the match ignores
                // case.
                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = :MAILBOXDN", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = @MAILBOXDN", _schema);

                // Declared without its ':' or '@' marker, then set by position 0 because it is the
                // only parameter.
                cmd.AddParameter("MAILBOXDN", FieldType.NVARCHAR);

                cmd.Connection.Open();

                cmd.SetParameter(0, mailboxDN.ToLower());

                string email_address = null;
                int count = 0;

                using (PamDBDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var email = reader.GetString(0).Trim();
                        var extractId = reader.GetInt32(1);

                        // Example: rows (a@x, 5), (b@x, 0), (c@x, 7) return c@x with count 2,
                        // which triggers the duplicate trace.
                        if (extractId > 0)
                        {
                            email_address = email;

                            count++;
                        }
                    }
                }

                // Several qualifying rows are only traced, not treated as a failure.
                if (count > 1)
                    TraceInfo("More than one record has the same mailboxDN");

                return email_address;
            }
            catch (Exception en)
            {
                TraceError("FindEmailAddressToMailboxDN", en);
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Returns the EMAILADDRESS of the first row whose lower-cased DISPLAYNAME equals the
        /// lower-cased argument, or null. There is no ORDER BY, so with duplicates the row the
        /// database returns first wins.
        /// </summary>
        public string FindEmailAddressToDisplayName(string displayName)
        {
            PamDBCommand cmd = null;

            try
            {
                cmd = new PamDBCommand();
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT EMAILADDRESS FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(DISPLAYNAME) = :DISPLAYNAME", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT EMAILADDRESS FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(DISPLAYNAME) = @DISPLAYNAME", _schema);

                cmd.AddParameter("DISPLAYNAME", FieldType.NVARCHAR);

                cmd.Connection.Open();

                cmd.SetParameter(0, displayName.ToLower());

                using (PamDBDataReader reader = cmd.ExecuteReader())
                {
                    // Returning inside the loop takes the first row only; the using block still
                    // disposes the reader, and finally still closes the connection.
                    while (reader.Read())
                        return reader.GetString(0);
                }

                return null;
            }
            catch (Exception en)
            {
                TraceError("GetEmailAddressFromDisplayName", en);
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Check if there are table rows with the same EID.
        /// </summary>
        /// <param name="eid"></param>
        /// <returns></returns>
        public bool IsUnique(string eid)
        {
            PamDBCommand cmd = null;

            try
            {
                cmd = new PamDBCommand();
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT COUNT(*) FROM {0}.EXPAMEDISCOVERYEVENT WHERE EID = :EID", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT COUNT(*) FROM {0}.EXPAMEDISCOVERYEVENT WHERE EID = @EID", _schema);

                cmd.AddParameter("EID", FieldType.NVARCHAR);

                cmd.Connection.Open();

                cmd.SetParameter(0, eid);

                // Convert.ToInt64 accepts whichever numeric type the provider returns for
                // COUNT(*).
                long count = Convert.ToInt64(cmd.ExecuteScalar());
                bool isUnique = false;

                if (count == 0)
                    isUnique = true;
                else
                    TraceInfo(String.Format("IsUnique >> EID '{0}' already exists in the EXPAMEDISCOVERYEVENT table.", eid));
                

                return isUnique;
            }
            catch (Exception en)
            {
                TraceError("IsUnique", en);
                // A failed check reports false, the same as an existing EID, so an EID that could
                // not be checked is never reported as unique.
                return false;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Inserts one EXPAMEDISCOVERYEVENT row on the caller's connection and transaction, neither
        /// opened nor closed here. It passes the new key out through discoveryEventId, which stays
        /// -1 if anything fails before ExecuteScalar's result is converted.
        /// </summary>
        public PostProcessBase.ProcessResult InsertIntoDiscoveryTable(MessageInfo.DiscoveryMessageInfo ppMsg, PostProcessDocument ppDoc, string attachmentsXml, out long discoveryEventId, PamDBConnection conn, IDbTransaction trans)
        {
            PamDBCommand cmd = null;
            discoveryEventId = -1;

            try
            {
                // EndItem is called only on success, so a failed insert leaves its statistics item
                // without an end time.
                Guid itemId = Statistics.StartItem("InsertIntoDiscoveryTable");

                cmd = new PamDBCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;

                StringBuilder sb = new StringBuilder(1000);

                if (_dbType == DatabaseType.ORACLE)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMEDISCOVERYEVENT ", _schema);
                    sb.Append("(EID, SUBJECT, RECEIVE_DATE, MAILDATE, MAILBOX, BODYTEXT, ATTACHMENT_COUNT, MESSAGECLASS, PARENTFOLDER, MBXID, MESSAGESIZE, MESSAGEFLAGS, IMPORTANCE, ACTION, ATTACHMENTS)");
                    sb.Append(" VALUES ");
                    sb.Append("(:EID, :SUBJECT, :RECEIVE_DATE, :MAILDATE, :MAILBOX, :BODYTEXT, :ATTACHMENT_COUNT, :MESSAGECLASS, :PARENTFOLDER, :MBXID, :MESSAGESIZE, :MESSAGEFLAGS, :IMPORTANCE, :ACTION, :ATTACHMENTS)");
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMEDISCOVERYEVENT", _schema);
                    sb.Append("( EID, SUBJECT, RECEIVE_DATE, MAILDATE,  MAILBOX, BODYTEXT, ATTACHMENT_COUNT, MESSAGECLASS, PARENTFOLDER, MBXID, MESSAGESIZE, MESSAGEFLAGS, IMPORTANCE, ACTION, ATTACHMENTS)");
                    sb.Append(" VALUES ");
                    sb.Append("( @EID, @SUBJECT, @RECEIVE_DATE, @MAILDATE, @MAILBOX, @BODYTEXT, @ATTACHMENT_COUNT, @MESSAGECLASS, @PARENTFOLDER, @MBXID, @MESSAGESIZE, @MESSAGEFLAGS, @IMPORTANCE, @ACTION, @ATTACHMENTS)");
                    // Makes the command's scalar result the identity value of the row just
                    // inserted.
                    sb.Append("; SELECT SCOPE_IDENTITY()");
                }

                cmd.CommandText = sb.ToString();

                // Parameters are declared in column order; their values are then bound by name.
                cmd.AddParameter("EID", FieldType.NVARCHAR);
                cmd.AddParameter("SUBJECT", FieldType.NVARCHAR);
                cmd.AddParameter("RECEIVE_DATE", FieldType.DATE);
                cmd.AddParameter("MAILDATE", FieldType.DATE);
                cmd.AddParameter("MAILBOX", FieldType.NVARCHAR);
                cmd.AddParameter("BODYTEXT", FieldType.NVARCHAR);
                cmd.AddParameter("ATTACHMENT_COUNT", FieldType.LONGINT);
                cmd.AddParameter("MESSAGECLASS", FieldType.NVARCHAR);
                cmd.AddParameter("PARENTFOLDER", FieldType.NVARCHAR);
                cmd.AddParameter("MBXID", FieldType.LONGINT);
                cmd.AddParameter("MESSAGESIZE", FieldType.LONGINT);
                cmd.AddParameter("MESSAGEFLAGS", FieldType.LONGINT);
                cmd.AddParameter("IMPORTANCE", FieldType.LONGINT);
                cmd.AddParameter("ACTION", FieldType.LONGINT);
                cmd.AddParameter("ATTACHMENTS", FieldType.NVARCHAR);

                cmd.SetParameter("EID", ppMsg.DOCGUID);
                cmd.SetParameter("SUBJECT", (ppMsg.Subject.Length <= 2048) ? ppMsg.Subject : ppMsg.Subject.Substring(0, 2047)); // 2048 chars are limit for SUBJECT column
                cmd.SetParameter("RECEIVE_DATE", ppMsg.ReceivedDate);
                cmd.SetParameter("MAILDATE", ppMsg.SentDate);
                cmd.SetParameter("MAILBOX", (ppDoc.MbxRDN == null) ? string.Empty : ppDoc.MbxRDN);
                cmd.SetParameter("BODYTEXT", ppMsg.BodyText);
                // Only the count of attachments is stored here; their details are passed in as the
                // attachmentsXml text.
                cmd.SetParameter("ATTACHMENT_COUNT", ppMsg.AttachmentsList.Count);
                cmd.SetParameter("MESSAGECLASS", ppMsg.MessageClass);
                // Folder paths longer than 2000 characters are shortened before binding.
                cmd.SetParameter("PARENTFOLDER", (ppDoc.ParentFolder.Length <= 2000) ? ppDoc.ParentFolder : ppDoc.ParentFolder.Substring(0, 1999));
                cmd.SetParameter("MBXID", ppDoc.MBXID);
                cmd.SetParameter("MESSAGESIZE", ppDoc.MessageSize);
                cmd.SetParameter("MESSAGEFLAGS", ppMsg.MessageFlags);
                cmd.SetParameter("IMPORTANCE", ppMsg.Importance);
                // Negative action values are stored as 0, so the column never receives a negative
                // action.
                cmd.SetParameter("ACTION", (ppMsg.Action < 0) ? 0 : ppMsg.Action);
                cmd.SetParameter("ATTACHMENTS", attachmentsXml);

                discoveryEventId = Convert.ToInt64(cmd.ExecuteScalar());
                TraceInfo(String.Format("InsertIntoDiscoveryTable >> Document [{0} {1}] was inserted to the EXPAMEDISCOVERYEVENT table.", ppDoc.DocGuid, ppDoc.DocSeqId));
                PostProcessBase.Log.Info(String.Format("InsertIntoDiscoveryTable >> Document [{0} {1}] was inserted to the EXPAMEDISCOVERYEVENT table.", ppDoc.DocGuid, ppDoc.DocSeqId));
                Statistics.EndItem(itemId);
                return PostProcessBase.ProcessResult.OK;
            }
            catch (Exception en)
            {
                TraceError("InsertIntoDiscoveryTable", en);
                return PostProcessBase.ProcessResult.FAILED;
            }
            finally
            {
                // Only the command reference is dropped; the shared connection and transaction are
                // left for the caller to finish.
                cmd = null;
            }
        }

        /// <summary>
        /// Loads every recipient row as a Recipient with Id, name and address, leaving Type at its
        /// default. On error it returns null rather than an empty list, so an empty list always
        /// means the table has no rows.
        /// </summary>
        public List<Recipient> FindAllRecipients()
        {
            PamDBCommand cmd = null;
            List<Recipient> allRecipients = new List<Recipient>();

            try
            {
                cmd = new PamDBCommand();
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                // Both branches hold the same text because the statement has no parameter markers.
                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT RECIPID, RECIPNAME, ADDRESS FROM {0}.EXPAMDISCOVERYRECIPIENTS", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT RECIPID, RECIPNAME, ADDRESS FROM {0}.EXPAMDISCOVERYRECIPIENTS", _schema);

                cmd.Connection.Open();

                using (PamDBDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long recipId = reader.GetInt64(0);
                        string displayName = reader.GetString(1);
                        string email = reader.GetString(2);

                        allRecipients.Add(new Recipient(recipId, displayName, email));
                    }
                }

                return allRecipients;
            }
            catch (Exception en)
            {
                TraceError("FindAllRecipients", en);
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Inserts one EXPAMDISCOVERYRECIPIENTS row on the caller's connection and transaction, and
        /// outputs its new RECIPID, which stays -1 if the insert fails.
        /// </summary>
        public PostProcessBase.ProcessResult InsertIntoRecipientsTable(string recipName, string address, out long recipientId, PamDBConnection conn, IDbTransaction trans)
        {
            PamDBCommand cmd = null;
            recipientId = -1;

            try
            {
                cmd = new PamDBCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;

                StringBuilder sb = new StringBuilder(1000);

                if (_dbType == DatabaseType.ORACLE)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMDISCOVERYRECIPIENTS ", _schema);
                    sb.Append("(RECIPNAME, ADDRESS)");
                    sb.Append(" VALUES ");
                    sb.Append("(:RECIPNAME, :ADDRESS)");
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMDISCOVERYRECIPIENTS", _schema);
                    sb.Append("( RECIPNAME, ADDRESS)");
                    sb.Append(" VALUES ");
                    sb.Append("( @RECIPNAME, @ADDRESS)");
                    sb.Append("; SELECT SCOPE_IDENTITY()");
                }

                cmd.CommandText = sb.ToString();

                cmd.AddParameter("RECIPNAME", FieldType.NVARCHAR);
                cmd.AddParameter("ADDRESS", FieldType.NVARCHAR);

                string recip_name = String.IsNullOrEmpty(recipName) ? String.Empty : recipName.Trim();
                string recip_addr = String.IsNullOrEmpty(address) ? String.Empty : address.Trim();

                // A name still carrying an ISO-8859-2 or ISO-8859-1 encoded-word marker is
                // replaced by the address, like an empty name.
                if (String.IsNullOrEmpty(recip_name) || recip_name.ToUpper().Contains("=?ISO-8859-2?Q") || recip_name.ToLower().Contains("=?iso-8859-1"))
                    recip_name = recip_addr;

                // Runs after the name swap, so when both are empty both stay empty.
                if (String.IsNullOrEmpty(recip_addr))
                    recip_addr = recip_name;

                // Double quotes are removed only after the swap, so a quoted name is stored
                // without them.
                recip_name = recip_name.Trim(new char[] { '"' });
                recip_addr = recip_addr.Trim(new char[] { '"' });

                cmd.SetParameter("RECIPNAME", (recip_name.Length <= 255) ? recip_name : recip_name.Substring(0, 254));  // 255 chars are limit for RECIPNAME column
                cmd.SetParameter("ADDRESS", (recip_addr.Length <= 255) ? recip_addr : recip_addr.Substring(0, 254));         // 255 chars are limit for ADDRESS column in EXPAMDISCOVERYRECIPIENTS table

                recipientId = Convert.ToInt64(cmd.ExecuteScalar());
                // The log shows the address argument as passed in, not the trimmed value that was
                // stored.
                TraceInfo(String.Format("InsertIntoRecipientsTable >> Record [RECIPNAME = '{0}' ADDRESS = '{1}'] was inserted to the EXPAMDISCOVERYRECIPIENTS table. Thread id = '{2}'", recip_name, address, Thread.CurrentThread.ManagedThreadId));
                PostProcessBase.Log.Info(String.Format("InsertIntoRecipientsTable >> Record [RECIPNAME = '{0}' ADDRESS = '{1}'] was inserted to the EXPAMDISCOVERYRECIPIENTS table. Thread id = '{2}'", recip_name, address, Thread.CurrentThread.ManagedThreadId));
                return PostProcessBase.ProcessResult.OK;
            }
            catch (Exception en)
            {
                TraceError("InsertIntoRecipientsTable", en);
                return PostProcessBase.ProcessResult.FAILED;
            }
            finally
            {
                cmd = null;
            }
        }

        /// <summary>
        /// Writes one EXPAMEDISCOVERYRECIPREF row per entry, linking discoveryEventId to each
        /// Recipient's Id and Type. A null or empty set returns OK without running any statement.
        /// If one insert fails, the method returns FAILED, and the rows executed before it remain
        /// in the caller's transaction.
        /// </summary>
        public PostProcessBase.ProcessResult InsertIntoDiscoveryRecipRefTable(long discoveryEventId, Recipients recipients, PamDBConnection conn, IDbTransaction trans)
        {
            PamDBCommand cmd = null;

            if (recipients == null || recipients.EmailRecipients.Count == 0)
                return PostProcessBase.ProcessResult.OK;

            try
            {
                Guid itemId = Statistics.StartItem("InsertIntoDiscoveryRecipRefTable");

                cmd = new PamDBCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;

                StringBuilder sb = new StringBuilder(1000);

                if (_dbType == DatabaseType.ORACLE)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMEDISCOVERYRECIPREF ", _schema);
                    sb.Append("(EVENTID, RECIPID, RECIPTYPE)");
                    sb.Append(" VALUES ");
                    sb.Append("(:EVENTID, :RECIPID, :RECIPTYPE)");
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    sb.AppendFormat("INSERT INTO {0}.EXPAMEDISCOVERYRECIPREF", _schema);
                    sb.Append("( EVENTID, RECIPID, RECIPTYPE)");
                    sb.Append(" VALUES ");
                    sb.Append("( @EVENTID, @RECIPID, @RECIPTYPE)");
                }

                cmd.CommandText = sb.ToString();

                // One command is prepared once and reused for every recipient; only the bound
                // values change on each pass.
                cmd.AddParameter("EVENTID", FieldType.FLOAT);
                cmd.AddParameter("RECIPID", FieldType.FLOAT);
                cmd.AddParameter("RECIPTYPE", FieldType.LONGINT);

                foreach (var recip in recipients.EmailRecipients)
                {
                    cmd.SetParameter("EVENTID", discoveryEventId);
                    cmd.SetParameter("RECIPID", recip.Id);
                    cmd.SetParameter("RECIPTYPE", recip.Type);

                    cmd.ExecuteNonQuery();
                    TraceInfo(String.Format("InsertIntoDiscoveryRecipRefTable >> Record [{0} {1} {2}] was inserted to the InsertIntoDiscoveryRecipRefTable table.", discoveryEventId, recip.Id, recip.Type));
                }

                Statistics.EndItem(itemId);
                return PostProcessBase.ProcessResult.OK;
            }
            catch (Exception en)
            {
                TraceError("InsertIntoDiscoveryRecipRefTable", en);
                return PostProcessBase.ProcessResult.FAILED;
            }
            finally
            {
                cmd = null;
            }
        }

        /// <summary>
        /// Maps ATTACHMENTINDEX to CONTENTID for one document's EXCHANGEPAMCONTENTS rows. On error
        /// it returns the map built so far, so an empty result can mean either no rows or a
        /// failure.
        /// </summary>
        public Dictionary<int, long> GetDocumentAttachments(long docseqid)
        {
            var attachments = new Dictionary<int, long>();

            PamDBCommand cmd = null;

            try
            {
                cmd = new PamDBCommand();
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT ATTACHMENTINDEX, CONTENTID FROM {0}.EXCHANGEPAMCONTENTS WHERE DOCSEQID = :DOCSEQID", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT ATTACHMENTINDEX, CONTENTID FROM {0}.EXCHANGEPAMCONTENTS WHERE DOCSEQID = @DOCSEQID", _schema);

                cmd.AddParameter("DOCSEQID", FieldType.FLOAT);

                cmd.Connection.Open();

                cmd.SetParameter(0, docseqid);

                using (PamDBDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int index = reader.GetInt32(0);

                        // Rows with a negative index are skipped, and a repeated index keeps the
                        // last CONTENTID read. Example: rows (-1, 10), (0, 11), (0, 12) give {0:
                        // 12}.
                        if (index >= 0)
                            attachments[index] = reader.GetInt64(1);
                    }
                }
            }
            catch (Exception en)
            {
                TraceError("GetDocumentAttachments", en);
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }

            return attachments;
        }

        /// <summary>
        /// Looks up RECIPID by case-insensitive address inside the caller's transaction, so rows
        /// added earlier in it by InsertIntoRecipientsTable are included. It returns -1 when
        /// nothing matches or on error, and the last RECIPID read when several rows match.
        /// </summary>
        public long GetRecipientIdByAddress(string address, PamDBConnection conn, IDbTransaction trans)
        {
            PamDBCommand cmd = null;

            try
            {
                cmd = new PamDBCommand();
                cmd.Connection = conn;
                cmd.Transaction = trans;

                if (_dbType == DatabaseType.ORACLE)
                    cmd.CommandText = String.Format("SELECT RECIPID FROM {0}.EXPAMDISCOVERYRECIPIENTS WHERE LOWER(ADDRESS) = :ADDRESS", _schema);
                else if (_dbType == DatabaseType.MSSQL)
                    cmd.CommandText = String.Format("SELECT RECIPID FROM {0}.EXPAMDISCOVERYRECIPIENTS WHERE LOWER(ADDRESS) = @ADDRESS", _schema);

                cmd.AddParameter("ADDRESS", FieldType.NVARCHAR);

                // Nothing opens the connection here, so the supplied connection must already be
                // open.
                cmd.SetParameter(0, address.ToLower());

                long recipid = -1;
                int count = 0;

                using (PamDBDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        recipid = reader.GetInt64(0);
                        count++;
                    }
                }

                if (count > 1)
                    TraceInfo("More than one record has the same mailboxDN");

                return recipid;
            }
            catch (Exception en)
            {
                TraceError("GetRecipientIdByAddress", en);
                return -1;
            }
            finally
            {
                cmd = null;
            }
        }

        /// <summary>
        /// Informational lines go only to Trace, and only when debug is on; PostProcessBase.Log
        /// never receives them.
        /// </summary>
        private void TraceInfo(string txt)
        {
            if (_debug)
                Trace.WriteLine(String.Format("JalvaTo >> [{0}] >> {1}", _pluginID, txt));
        }

        /// <summary>
        /// Errors always go to Trace, with the plugin id and full exception text, and to
        /// PostProcessBase.Log, whatever the debug setting.
        /// </summary>
        private void TraceError(string txt, Exception ex)
        {
            Trace.WriteLine(String.Format("JalvaTo >> [{0}] >> {1} >> {2}", _pluginID, txt, ex.ToString()));
            PostProcessBase.Log.Error("JalvaTo >> " + txt, ex);
        }
    }
}

/*
 * Wraps the stored procedures and one query that hold recipient data, choosing the ORACLE or MSSQL
 * name of each procedure from the configured database type. Each public method opens its own
 * connection, runs one call or a loop of calls, and closes the connection in finally, so no
 * connection is shared between calls. Failures are traced and turned into a return value instead
 * of an exception: FAILED, null, an empty string, -1, or, for the batched insert, the whole input
 * list. The plugin calls InsertFirstAttempt and InsertWithDetails per message, then GetRecipients,
 * GetDLRecipIDsForRecipient, GetMembersForOneDLRecipient, AddDLRecipMember and
 * AddDocDLRecipMembers to link groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BraroRo.Data;
using ScriptAPI;
using PAMPostProcessAssembly;
using System.Data;
using System.Diagnostics;

namespace PostProcessRecipients
{
    internal class RecipientsDB
    {
        /// <summary>
        /// Gates TraceInfo; TraceError writes regardless.
        /// </summary>
        private bool _debug;
        private DatabaseType _dbType;
        private string _connectionString;
        /// <summary>
        /// Prefixed to every procedure and table name, so it must name the schema that holds them.
        /// </summary>
        private string _schema;
        private int _pluginID;

        public RecipientsDB(bool debug,DatabaseType type, string connectionString, string schema,int pluginid)
        {
            _debug = debug;
            _dbType = type;
            _connectionString = connectionString;
            _schema = schema;
            _pluginID = pluginid;
        }

        #region recipients

        /// <summary>
        /// Sends the contacts' trimmed addresses in pages of '|'-joined text and returns the
        /// contacts the procedure reports as not inserted, which the caller retries one by one with
        /// InsertWithDetails. Before each address, the built length plus the address plus a
        /// separator is checked against 4000. Example: with 3990 characters built, a 12-character
        /// address gives 4003 &gt; 4000, so the page is sent and the next page starts at that
        /// contact.
        /// </summary>
        public List<SContactInfo> InsertFirstAttempt(long docseqid, List<SContactInfo> contacts, RecipientType recipType)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                // Each call builds its own command and connection, and the connection string is
                // set before Open, as in every method here.
                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                // Any database type other than ORACLE or MSSQL leaves the procedure name empty;
                // the same holds in every method here.
                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.ADDRECIPIENTATTEMPT";
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_ADDRECIPIENTATTEMPT";
                }

                cmd.CommandText = procedure;

                cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                cmd.AddParameter("ADDRESSLIST", FieldType.NVARCHAR);
                cmd.AddParameter("RECIP_TYPE", FieldType.INTEGER);

                // ERRORLIST returns the failed positions as ';'-separated zero-based indexes
                // within the page just sent.
                cmd.AddParameter("ERRORLIST", FieldType.VARCHAR, 4000, "ERRORLIST");
                cmd.SetParameterDirection("ERRORLIST", ParameterDirection.Output);

                cmd.Connection.Open();

                bool finished = false;

                List<SContactInfo> failedContacts = new List<SContactInfo>();

                // With no contacts there is no page to send.
                if (contacts.Count == 0)
                    return failedContacts;

                // Without the empty-list return above, the for loop would never reach the last
                // index, finished would stay false and the do loop would not end.
                int startPosition = 0;

                do
                {
                    StringBuilder builder = new StringBuilder(4000);

                    // offset remembers where this page began, because ERRORLIST positions count
                    // from the start of the page.
                    int offset = startPosition;

                    for (int i = startPosition; i < contacts.Count; i++)
                    {
                        SContactInfo contact = contacts[i];

                        string email = contact.Email.Trim();

                        // The separator is counted as well, so once the last one is removed below,
                        // a page holds at most 3999 characters.
                        if (builder.Length + email.Length + 1 > 4000)
                        {
                            startPosition = i;
                            finished = false;

                            TraceInfo("InsertFirstAttempt >> Process page >> " + startPosition.ToString());
                            break;
                                                        
                        }

                        // Every address type, including none, is appended the same way here; the
                        // type only matters to InsertWithDetails.
                        if (string.IsNullOrEmpty(contact.AddressType))
                        {
                            builder.Append(email + "|");
                        }
                        else
                        {
                            switch (contact.AddressType.ToUpper())
                            {
                                case "EX":
                                    builder.Append(email + "|");

                                    break;
                                case "SMTP":

                                    //currently we process smtp as well. It could be different later on if it requires special treatment

                                    builder.Append(email + "|");
                                    break;
                                default:

                                    builder.Append(email + "|");
                                    break;
                            }
                        }

                        // finished is set only when the last contact fits in this page; a page cut
                        // short leaves it false, so the do loop sends the next one.
                        if (i == contacts.Count - 1)
                        {
                            // we are at the last contact
                            finished = true;
                        }
                    }

                    if (builder.Length > 0)
                    {
                        builder.Remove(builder.Length - 1, 1);//remove the last separator
                    }

                    // Parameters are set again on every page, so the same command object serves
                    // all pages of one call.
                    cmd.SetParameter("DOCSEQID", docseqid);
                    cmd.SetParameter("ADDRESSLIST", builder.ToString());
                    cmd.SetParameter("RECIP_TYPE", recipType);

                    cmd.ExecuteNonQuery();

                    // Leading and trailing ';' are trimmed so that Split below yields no empty
                    // first or last entry.
                    string errors = cmd.GetParameterValueEx("ERRORLIST").ToString().Trim(';');

                    if (errors.Length > 0)
                    {
                        #region errors
                        //errors are wrong positions

                        TraceInfo("InsertFirstAttempt >> ErrorPositions >> " + errors);

                        string[] positions = errors.Split(';');

                        foreach (string position in positions)
                        {
                            //positions start from 0, and the list could go from 1 to 100.
                            // eg 1-100 or (0-99, 100-199, etc)

                            //we have added an offset to the position retrieved, which points
                            //to the position retrieved by the database's procedure.

                            //eg this loop goes from 0 to 100.
                            //at position 3, we get an error, so the error position will be 3.
                            //Then the error position we want in the original list associated with this document is : 3+offset


                            failedContacts.Add(contacts[Convert.ToInt32(position) + offset]);
                        }
                        #endregion errors
                    }
                }
                while (!finished);

                return failedContacts;
            }
            catch (Exception ex)
            {
                TraceError("InsertFirstAttempt", ex);
                TraceInfo("InsertFirstAttempt >> Info: Document: " + docseqid.ToString());

                // Returning every contact makes the caller insert each one with InsertWithDetails,
                // including those from pages already sent before the failure.
                return contacts;//if the insertion fails, return all
            }
            finally
            {
                // Runs even after the early return for an empty list, closing the connection
                // opened above.
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Inserts one recipient with name and address type; a contact with neither display name
        /// nor email is skipped and still counts as OK.
        /// </summary>
        public PostProcessBase.ProcessResult InsertWithDetails(long docseqid, SContactInfo contactInfo, RecipientType recipType)
        {
            PamDBCommand cmd = null;

            // A contact with an address but no display name is still inserted with its blank name;
            // the skip needs both to be empty.
            if (contactInfo.DisplayName == null || string.IsNullOrEmpty(contactInfo.DisplayName.Trim()))
            {
                // THIS MIGHT . HAPPEN WHEN WE ONLY HAVE THE EMAIL ADDRESS OR THERE ARE SOME ISSUES RESOLVING THE DISPLAY NAME
                //      LATEST CHANGES -------------- this happens when distribution groups have been populated with users. We need to overwrite the display name.

                // THE RECIPIENT LIST SHOULD FIRST BE CHECKED FIRST. IT IS POSSIBLE THERE ARE ENTRIES WITH THE SAME ADDRESS AND THE SAME RECIP_TYPE,
                // WHICH CAN LEAD DUPLICATE ISSUES

                if(contactInfo.Email == null || string.IsNullOrEmpty(contactInfo.Email.Trim()))
                {
                    TraceInfo($"InsertWithDetails >> Skipped recipient of type '{recipType.ToString()}' for DOCSEQID '{docseqid}'. Display name and email address are empty.");
                    return PostProcessBase.ProcessResult.OK;
                }

            }

            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.ADDRECIPIENTDETAILS";
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_ADDRECIPIENTDETAILS";
                }

                cmd.CommandText = procedure;

                cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                cmd.AddParameter("NAME", FieldType.NVARCHAR);
                cmd.AddParameter("ADDRESS", FieldType.NVARCHAR);
                cmd.AddParameter("ADDRESS_TYPE", FieldType.INTEGER);
                cmd.AddParameter("RECIP_TYPE", FieldType.INTEGER);

                cmd.Connection.Open();

                cmd.SetParameter("DOCSEQID", docseqid);
                cmd.SetParameter("NAME", contactInfo.DisplayName);
                cmd.SetParameter("ADDRESS", contactInfo.Email);

                // ADDRESS_TYPE codes: EX gives 1 and SMTP gives 2, in any letter case, while an
                // empty or other type gives 0.
                if (string.IsNullOrEmpty(contactInfo.AddressType))
                {
                    cmd.SetParameter("ADDRESS_TYPE", 0);
                }
                else
                {
                    switch (contactInfo.AddressType.ToUpper())
                    {
                        case "EX":
                            cmd.SetParameter("ADDRESS_TYPE", 1);
                            break;
                        case "SMTP":
                            cmd.SetParameter("ADDRESS_TYPE", 2);
                            break;
                        default:
                            cmd.SetParameter("ADDRESS_TYPE", 0);
                            break;
                    }
                }

                // RECIP_TYPE gets the RecipientType the caller passes, From for the sender.
                cmd.SetParameter("RECIP_TYPE", recipType);

                cmd.ExecuteNonQuery();

                TraceInfo($"InsertWithDetails >> **** Type: {recipType.ToString()} Address: {contactInfo.Email} Name: {contactInfo.DisplayName} Document: {docseqid}");

                return PostProcessBase.ProcessResult.OK;
            }
            catch (Exception ex)
            {
                TraceError("InsertWithDetails", ex);
                TraceInfo("InsertWithDetails >> Info: " + docseqid.ToString() + "|" + contactInfo.DisplayName + "|" + contactInfo.Email);

                return PostProcessBase.ProcessResult.FAILED;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Returns the DL_RECIPID values of the member sets stored for one recipient id as strings:
        /// an empty list when there are none, and null when the call or locating the column fails.
        /// A row whose value cannot be read is traced and left out.
        /// </summary>
        public List<string> GetDLRecipIDsForRecipient(int recipID)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.GETIDREC_MEMBERS";
                    // Only the ORACLE branch adds a RESULTCURSOR output parameter, and it is added
                    // before RECIPIENT_ID.
                    cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR, 0, "RESULTCURSOR");
                    cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);

                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_GETIDREC_MEMBERS";
                }

                cmd.CommandText = procedure;
                               
                cmd.AddParameter("RECIPIENT_ID", FieldType.INTEGER, 0, "RECIPIENT_ID");

                cmd.Connection.Open();

                cmd.SetParameter("RECIPIENT_ID", recipID);
                
                List<string> items = new List<string>();
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    try
                    {
                        // GetOrdinal throws when the result has no DL_RECIPID column, which the
                        // catch below turns into null.
                        int dlRecipIdIndex = reader.GetOrdinal("DL_RECIPID");

                        while (reader.Read())
                        {
                            try
                            {
                                string dlRecipID = reader.GetValue(dlRecipIdIndex).ToString();

                                items.Add(dlRecipID);
                            }
                            catch (Exception ex)
                            {
                                TraceError("GetDLRecipIDsForRecipient >> Failed to convert data", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceError("GetDLRecipIDsForRecipient >> Failed to read data", ex);
                        // Returning from inside the using still disposes the reader and then runs
                        // the finally that closes the connection.
                        return null;
                    }
                }

                return items;
            }
            catch (Exception ex)
            {
                TraceError("GetDLRecipIDsForRecipient", ex);
                TraceInfo("GetDLRecipIDsForRecipient >> Info: " + recipID.ToString());
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }

        }

        /// <summary>
        /// Reads the members stored under one set id. Unlike the other readers, a failure while
        /// locating columns is traced and the rows read so far are returned instead of null; only a
        /// failure of the call itself returns null.
        /// </summary>
        public List<GroupRecipientMember> GetMembersForOneDLRecipient(string dlRecipID)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.GETONEREC_MEMBERS";
                    cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR, 0, "RESULTCURSOR");
                    cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_GETONEREC_MEMBERS";
                }

                cmd.CommandText = procedure;
                
                // The set id is passed as VARCHAR of up to 36 characters, as in AddDLRecipMember
                // and AddDocDLRecipMembers.
                cmd.AddParameter("DL_RECIPID", FieldType.VARCHAR, 36, "DL_RECIPID");

                cmd.Connection.Open();

                cmd.SetParameter("DL_RECIPID", dlRecipID);

                List<GroupRecipientMember> items = new List<GroupRecipientMember>();
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    try
                    {
                        int dlRecipIdIndex = reader.GetOrdinal("DL_RECIPID");
                        int recipientIdIndex = reader.GetOrdinal("RECIPIENT_ID");
                        int sidIndex = reader.GetOrdinal("SID");
                        int displayNameIndex = reader.GetOrdinal("DISPLAYNAME");
                        while (reader.Read())
                        {
                            try
                            {
                                GroupRecipientMember member = new GroupRecipientMember();

                                member.DLRecipID = reader.GetValue(dlRecipIdIndex).ToString();
                                // RECIPIENT_ID goes through Convert.ToInt32; a value that does not
                                // convert drops only this row.
                                member.RecipID= Convert.ToInt32(reader.GetValue(recipientIdIndex));
                                member.Sid= reader.GetValue(sidIndex).ToString();
                                member.DisplayName = reader.GetValue(displayNameIndex).ToString();


                                items.Add(member);
                            }
                            catch(Exception ex)
                            {
                                TraceError("GetMembersForOneDLRecipient >> Failed to convert data", ex);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        TraceError("GetMembersForOneDLRecipient >> Failed to read data", ex);
                    }
                }

                return items;
            }
            catch(Exception ex)
            {
                TraceError("GetMembersForOneDLRecipient", ex);
                TraceInfo("GetMembersForOneDLRecipient >> Info: " + dlRecipID);
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        /// <summary>
        /// Returns the recipient rows matching an address and address type, each with Id, Name,
        /// Address and AddressType; ResolvingDLMembers uses only the first row's Id. Rows that fail
        /// to convert are skipped, and a failure to find the columns or run the call returns null.
        /// </summary>
        public ExpRecipientList GetRecipients(string recipient,int addressType)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.GETRECIPIENTS";
                    cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR, 0, "RESULTCURSOR");
                    cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);

                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_GETRECIPIENTS";
                }

                cmd.CommandText = procedure;

                cmd.AddParameter("RECIPIENT", FieldType.NVARCHAR , 255, "RECIPIENT");
                cmd.AddParameter("ADDRESS_TYPE", FieldType.INTEGER, 0, "ADDRESS_TYPE");

                cmd.Connection.Open();

                cmd.SetParameter("RECIPIENT", recipient);
                cmd.SetParameter("ADDRESS_TYPE", addressType);

                ExpRecipientList items = new ExpRecipientList();
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    try
                    {
                        int idIndex = reader.GetOrdinal("ID");
                        int nameIndex = reader.GetOrdinal("RECIP_NAME");
                        int addressIndex = reader.GetOrdinal("ADDRESS");
                        int addressTypeIndex = reader.GetOrdinal("ADDRESS_TYPE");
                        while (reader.Read())
                        {
                            try
                            {
                                ExpRecipient item = new ExpRecipient();

                                item.Id = Convert.ToInt32(reader.GetValue(idIndex));
                                item.Name = reader.GetValue(nameIndex).ToString();
                                item.Address = reader.GetValue(addressIndex).ToString();
                                item.AddressType = Convert.ToInt32(reader.GetValue(addressTypeIndex));
                                


                                items.Add(item);
                            }
                            catch (Exception ex)
                            {
                                TraceError("GetRecipients >> Error converting data", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceError("GetRecipients >> Error reading data", ex);
                        return null;
                    }
                }

                return items;
            }
            catch (Exception ex)
            {
                TraceError("GetRecipients", ex);
                TraceInfo("GetRecipients >> Info: " + recipient+"|"+addressType.ToString());
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        #endregion recipients

        #region recipients_relation

        
        /// <summary>
        /// Adds one member to a stored set and returns the set's id from ODL_RECIPID.
        /// ResolvingDLMembers passes an empty dlRecipID for the first member, takes the returned id
        /// as the new set id and passes it for the rest. A DBNull output or any failure returns an
        /// empty string, which the caller reads as no set created.
        /// </summary>
        public string AddDLRecipMember(string dlRecipID, int recipID, string sid, string displayName)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.ADDREC_MEMBERS";
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_ADDREC_MEMBERS";
                }

                cmd.CommandText = procedure;
                
                cmd.AddParameter("DL_RECIPID", FieldType.VARCHAR, 36, "DL_RECIPID");
                cmd.AddParameter("RECIPIENT_ID", FieldType.INTEGER, 0, "RECIPIENT_ID");
                cmd.AddParameter("SID", FieldType.VARCHAR, 184, "SID");
                cmd.AddParameter("DISPLAYNAME", FieldType.NVARCHAR, 256, "DISPLAYNAME");
                cmd.AddParameter("ODL_RECIPID", FieldType.VARCHAR, 36, "ODL_RECIPID");
                cmd.SetParameterDirection("ODL_RECIPID", ParameterDirection.Output);
                cmd.Connection.Open();

                cmd.SetParameter("DL_RECIPID", dlRecipID);
                cmd.SetParameter("RECIPIENT_ID", recipID);
                cmd.SetParameter("SID", sid);
                cmd.SetParameter("DISPLAYNAME", displayName);
                cmd.ExecuteNonQuery();

                TraceInfo("AddDLRecipMember >> **** " + dlRecipID + "|" + recipID.ToString() + "|" + sid + "|" + displayName);

                // The output is read after ExecuteNonQuery, once the procedure has filled it.
                object value = cmd.GetParameterValueEx("ODL_RECIPID");

                if (value == DBNull.Value)
                {
                    return string.Empty;
                }
                else
                {
                    return Convert.ToString(value);
                }
            }
            catch (Exception ex)
            {
                TraceError("AddDLRecipMember", ex);
                TraceInfo("AddDLRecipMember >> Info: " + dlRecipID + "|" + recipID.ToString() + "|" + sid + "|" + displayName);

                return string.Empty;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }

        }

        #endregion recipients_relation

        #region documents_recipients_relation

        /// <summary>
        /// Links a document to a stored member set and returns the procedure's RESULT output; a
        /// DBNull output or a failure gives -1. ResolvingDLMembers does not read the return value.
        /// </summary>
        public int AddDocDLRecipMembers(long docseqid, string dlRecipID)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                cmd.CommandType = CommandType.StoredProcedure;

                string procedure = string.Empty;

                if (_dbType == DatabaseType.ORACLE)
                {
                    procedure = _schema + ".EXCHANGEPAM.ADDDOCS_RMEMBERS";
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    procedure = _schema + ".SP_EXPAM_ADDDOCS_RMEMBERS";
                }

                cmd.CommandText = procedure;

                cmd.AddParameter("DOCSEQID", FieldType.LONGINT, 0, "DOCSEQID");
                cmd.AddParameter("DL_RECIPID", FieldType.VARCHAR, 36, "DL_RECIPID");
                cmd.AddParameter("RESULT",FieldType.INTEGER, 0, "RESULT");
                cmd.SetParameterDirection("RESULT", ParameterDirection.Output);

                cmd.Connection.Open();

                cmd.SetParameter("DOCSEQID", docseqid);
                cmd.SetParameter("DL_RECIPID", dlRecipID);
                
                cmd.ExecuteNonQuery();

                TraceInfo("AddDocDLRecipMembers >> **** " + docseqid.ToString() + "|" + dlRecipID);

                object value = cmd.GetParameterValueEx("RESULT");

                if(value == DBNull.Value)
                {
                    return -1;
                }
                else
                {
                    return Convert.ToInt32(value);
                }

            }
            catch (Exception ex)
            {
                TraceError("AddDocDLRecipMembers", ex);
                TraceInfo("AddDocDLRecipMembers >> Info: " + docseqid.ToString()+"|"+dlRecipID) ;
                return -1;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }
        #endregion documents_recipients_relation

        /// <summary>
        /// Retrieve an email address from the Exchange PAM mailboxes table using the mailbox DN
        /// </summary>
        /// <param name="mailboxDN">The mailbox DN to reference</param>
        /// <returns>A normal email based exchange address</returns>
        public string FindEmailAddressToMailboxDN(string mailboxDN)
        {
            PamDBCommand cmd = null;
            try
            {
                cmd = new PamDBCommand();

                PamDBConnection connection = new PamDBConnection(_dbType);
                cmd.Connection = connection;
                cmd.Connection.ConnectionString = _connectionString;

                // The query's parameter placeholder is written ':MAILBOXDN' for ORACLE and
                // '@MAILBOXDN' for MSSQL.
                if (_dbType == DatabaseType.ORACLE)
                {
                    // Both sides are lower-cased, so the match ignores case; the caller also
                    // passes a lower-cased DN.
                    cmd.CommandText = string.Format(@"SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = :MAILBOXDN", _schema);
                }
                else if (_dbType == DatabaseType.MSSQL)
                {
                    cmd.CommandText = string.Format(@"SELECT EMAILADDRESS, MBXID FROM {0}.EXCHANGEPAMMAILBOXES WHERE LOWER(MAILBOXDN) = @MAILBOXDN", _schema);
                }

                cmd.AddParameter("MAILBOXDN", FieldType.NVARCHAR);

                cmd.Connection.Open();

                // Set by index 0, the only parameter added.
                cmd.SetParameter(0, mailboxDN.ToLower());


                string emailaddress = null;
                int found = 0;

                // Only rows with MBXID above 0 count, and the last such row wins; with none the
                // result stays null and the caller falls back to the input DN. Example: rows (a,
                // 0), (b, 5), (c, 2) give c with found at 2, which is traced.
                using (PamDBDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string value = dr.GetString(0).Trim();

                        if (dr.GetInt32(1) > 0)
                        {
                            // we have stored a mailbox SPECIFIC email address
                            // that email address overrides
                            emailaddress = value;
                            found++;
                        }
                    }
                }

                if (found > 1)
                {
                    TraceInfo("More than one record has the same mailboxDN");
                }

                return emailaddress;
            }
            catch (Exception ex)
            {
                // The error is traced under the caller's method name, GetEmailAddressFromMBXDN.
                TraceError("GetEmailAddressFromMBXDN", ex);
                return null;
            }
            finally
            {
                cmd.Connection.Close();
                cmd = null;
            }
        }

        #region trace info
        /// <summary>
        /// Writes only when debug tracing was requested at construction.
        /// </summary>
        private void TraceInfo(string txt)
        {
            if (_debug)
            {
                Trace.WriteLine(string.Format("PostProcessRecipients >> [{0}] >> {1}", _pluginID, txt));
            }
        }

        /// <summary>
        /// Writes always, with the exception's full text.
        /// </summary>
        private void TraceError(string txt, Exception ex)
        {
            Trace.WriteLine(string.Format("PostProcessRecipients >> [{0}] >> {1} >> {2}", _pluginID, txt, ex.ToString()));
        }

        #endregion trace info
    }
}

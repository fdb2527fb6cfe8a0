/*
 * Records the sender and the To, Cc and Bcc recipients of one document, keyed by parameter.ID,
 * through RecipientsDB. Exchange ("EX") addresses are resolved against Active Directory, and those
 * with a positive ADRSID go to ProcessDLGroup. ProcessDLGroup takes the first distribution list
 * found for that id and links the document either to the list or to a member entry it adds. Other
 * addresses are written with InsertWithDetails. When OPTION_RECIP_ATTEMPT is set, To recipients
 * are first written in one bulk call. Errors inside individual steps are only traced, while an
 * exception reaching the outer catch makes the whole call return Failed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using PAMPostProcessAssembly;
using ScriptAPI;
using System.DirectoryServices;

namespace PostProcessRecipients
{
    /// <summary>
    /// Post-processing step run through the Process override of PostProcessBase; it has no fields
    /// of its own, so each call builds its own database and directory helpers.
    /// </summary>
    public class PostProcessRecipients : PostProcessBase
    {
        #region private methods

        /// <summary>
        /// Needs contact.ADRSID to be set; it is narrowed to int both for the list lookup and for
        /// the member match, so the two stay consistent with each other.
        /// </summary>
        private void ProcessDLGroup(long docseqid, SContactInfo contact, RecipientType type)
        {
            // A separate RecipientsDB built from the same global settings that Process uses is
            // opened on each call, so a document with many EX recipients creates one per
            // recipient.
            RecipientsDB db = new RecipientsDB(GlobalDefinitions.DEBUG, MyGlobal.DB_TYPE, MyGlobal.CONNECTION_STRING, GlobalDefinitions.PAM_SCHEMA,ID);

            RecipientsActiveDirectory ad = new RecipientsActiveDirectory(GlobalDefinitions.DEBUG);

            // The SID and DisplayName from this lookup are what get stored on any new member
            // entry; a null result ends the call with nothing written.
            ADDetails details = ad.GetDetails(contact.ADRSID);

            if (details == null)
            {
                TraceError("ProcessDLGroup >> could not get details for SID " + contact.ADRSID);
                return;
            }

            // Only the first returned list id is used below; a null or empty result is traced and
            // ends the call without writing.
            List<string> groupDLRecipIDs = db.GetDLRecipIDsForRecipient((int)contact.ADRSID);
            if (groupDLRecipIDs == null)
            {
                TraceError("ProcessDLGroup", new Exception("Invalid data"));
                return;
            }

            if (groupDLRecipIDs.Count <= 0)
            {
                // since we are processing an AD group and we need to add distribution lists,
                // the execution should never get here.
                TraceError("ProcessDLGroup", new Exception("No distribution list found"));
                return;
            }

            string groupDLRecipID = groupDLRecipIDs[0];

            // The list id must parse as a GUID, otherwise only an info trace is written. Members
            // are queried with the parsed GUID's default ToString form (lowercase, hyphenated),
            // while AddDLRecipMember gets the raw string as read.
            if (Guid.TryParse(groupDLRecipID, out Guid dl) == true)
            {
                TraceInfo($"ProcessDLGroup >> doc:{docseqid} >> dl:{groupDLRecipID} >> sid:{details.SID} >> display:{details.DisplayName}");

                List<GroupRecipientMember> members = db.GetMembersForOneDLRecipient(dl.ToString());
                if (members == null)
                {
                    TraceError("ProcessDLGroup", new Exception("Could not retrieve members"));
                    return;
                }

                // Empty list: a member entry is created first and the document is then linked to
                // the id that creation returns; a null or empty id stops before any link is made.
                if (members.Count == 0)
                {
                    // list is empty

                    #region database
                    string newDLRecipientID = db.AddDLRecipMember(groupDLRecipID, (int)contact.ADRSID, details.SID, details.DisplayName);

                    if (string.IsNullOrEmpty(newDLRecipientID))
                    {
                        TraceError("ProcessDLGroup", new Exception("Failed to add member to distribution list"));
                        return;
                    }
                    
                    // AddDocDLRecipMembers signals failure with -1; any other value counts as
                    // success.
                    int result = db.AddDocDLRecipMembers(docseqid, newDLRecipientID);

                    if (result == -1)
                    {
                        TraceError("ProcessDLGroup", new Exception("Failed to insert document distribution relationship"));
                        return;
                    }
                    #endregion database
                }
                else
                {
                    // list has members
                    bool found = false;
                    // Linear scan that stops at the first member matching both keys.
                    foreach (GroupRecipientMember member in members)
                    {
                        // A member matches only if both RecipID and SID agree; RecipID is stored as the
                        // same int that the lookup above uses.
                        if ((member.RecipID == (int)contact.ADRSID) && (member.Sid == details.SID))
                        {
                            found = true;
                            break;
                        }
                    }

                    // On a match the document is linked to the list id itself, whereas the other
                    // two branches link it to a newly created member id.
                    if (found)
                    {
                        #region database
                        TraceInfo("ProcessDLGroup >> Found user in the list.");
                        int result = db.AddDocDLRecipMembers(docseqid, groupDLRecipID);

                        if (result == -1)
                        {
                            TraceError("ProcessDLGroup", new Exception("Failed to insert document distribution relationship"));
                            return;
                        }
                        #endregion database
                    }
                    else
                    {
                        #region database
                        // need to add to GroupMembers
                        string newDLRecipientID = db.AddDLRecipMember(groupDLRecipID, (int)contact.ADRSID, details.SID, details.DisplayName);

                        if (string.IsNullOrEmpty(newDLRecipientID))
                        {
                            TraceError("ProcessDLGroup", new Exception("Failed to add member"));
                            return;
                        }
                        
                        int result = db.AddDocDLRecipMembers(docseqid, newDLRecipientID);

                        if(result == -1)
                        {
                            TraceError("ProcessDLGroup", new Exception("Failed to insert document distribution relationship"));
                            return;
                        }
                        #endregion database
                    }

                }
            }
            else
            {
                // A list id that is not a GUID writes nothing and leaves only this trace.
                TraceInfo("ProcessDLGroup >> Doc:" + docseqid.ToString() + " >> NoDl >> " + contact.ADRSID.ToString() + "|" + details.SID + "|" + details.DisplayName);
            }
        }

        /// <summary>
        /// Turns the characters that LDAP search filters treat as special into backslash-hex
        /// escapes, so a sender name is matched literally. Backslash is replaced first because
        /// doing it later would re-escape the backslashes added for the other characters. Example:
        /// "a*(b)" becomes "a\2a(b)", then "a\2a\28b)", then "a\2a\28b\29".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            return value
                .Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }

        #endregion private methods
        // public methods
        #region public methods

        public override ProcessResult Process(PostProcessMeta parameter)
        {
            // The sender is handled first, then To, Cc and Bcc in that order. Rows written before
            // an exception reaches the catch below are not undone here.
            try
            {
                RecipientsDB db;
                // This directory helper serves only the sender lookup; ProcessDLGroup creates its
                // own.
                RecipientsActiveDirectory ad = new RecipientsActiveDirectory(GlobalDefinitions.DEBUG);
                Utils.TraceParameters(parameter, this.ID);

               
                db = new RecipientsDB(GlobalDefinitions.DEBUG, MyGlobal.DB_TYPE, MyGlobal.CONNECTION_STRING, GlobalDefinitions.PAM_SCHEMA, ID);
               

                // Addressees are stored approximately as follows: "user@domain.com display name". The variable "name" stores the addressee display name.
                // Addressee email address is stored in variable "email" and addressee type in "email_type".

                // TO - {0}
                // CC - {1}
                // BCC - {2}
                // FROM - {3}


                // there might be entries for different addresses but the same name
                // here we assume we have already clicked next!!!!!!

                if ((MyGlobal.CONNECTION_STRING == "init") || string.IsNullOrEmpty(MyGlobal.CONNECTION_STRING))
                {
                    // An empty connection string or the literal "init" returns Failed before any
                    // recipient is written.
                    return ProcessResult.Failed;
                }

                // The sender is recorded only when SenderName is non-empty. SenderEmailAddressType
                // must then be non-null, because ToUpper is called on it.
                if (string.IsNullOrEmpty(parameter.SenderName) == false)
                {
                    #region from
                   SContactInfo fromContact = new SContactInfo();
                    fromContact.Email = parameter.SenderEmailAddress;
                    fromContact.DisplayName = parameter.SenderName;
                    fromContact.AddressType = parameter.SenderEmailAddressType;

                    // The case-insensitive EX check sends the sender through directory resolution;
                    // every other address type is inserted as given.
                    if (fromContact.AddressType.ToUpper() == "EX")
                    {
                      
                        DirectoryEntry objectsDE = null;
                        // FIND THE DISPLAY NAME, AND SID

                        try
                        {
                            // This stays 0 unless either the mailNickname search or the mailbox
                            // SID supplies a value; zero selects the plain insert below instead of
                            // ProcessDLGroup.
                            long lngSID = 0;

                            // The search root comes from AD_DN. Empty credentials are only traced,
                            // and the searcher is still created with them.
                            objectsDE = GlobalDefinitions.DirectoryEntryCreateFunc(MyGlobal.AD_DN);

                            if (string.IsNullOrEmpty(MyGlobal.AD_USERNAME) == true)
                            {
                                TraceInfo("DirectorySearchCreate >> User passed as NULL");
                            }
                            if (string.IsNullOrEmpty(MyGlobal.AD_PASSWORD) == true)
                            {
                                TraceInfo("DirectorySearchCreate >> PWD passed as NULL");
                            }

                            DirectorySearcher search = GlobalDefinitions.DirectorySearchCreateFunc(objectsDE, MyGlobal.AD_USERNAME, MyGlobal.AD_PASSWORD);

                            string sid = string.Empty;
                            var mbx = parameter.Mailboxes[0];//we would expect the first mailbox to be the log in account

                            ADDetails details = null;

                            // A send-as mailbox, when set, takes precedence over the mailbox's own
                            // NT account for the SID. Mailboxes needs at least one entry,
                            // otherwise the index throws and the catch below traces it.
                            if (mbx.MailDest.SendAsMailbox == null)
                            {
                                sid = mbx.MailDest.MailboxNTAccount.SID;

                                details = ad.GetDetails(sid);
                            }
                            else
                            {
                                sid = mbx.MailDest.SendAsMailbox.SID;
                                details = ad.GetDetails(sid);
                            }



                            // Without details for the mailbox SID, the sender is not recorded at
                            // all.
                            if (details != null)
                            {
                                // we could replace the following line with mailNickname=user part of exchange email address DN
                                // or we could search for user part + .mbx and SAMAccountName FROM MBX
                                search.Filter = ((int)ExRecipientAttributes.mailNickname) + "=" + EscapeLdapFilterValue(parameter.SenderName.Replace("EX:/o=", ""));// could possibly return more than one results or none

                                // The filter uses the numeric value of
                                // ExRecipientAttributes.mailNickname as the attribute name and, as
                                // the value, the escaped sender name with any "EX:/o=" prefix
                                // removed. FindOne yields null when nothing matches and the first
                                // entry when several match.
                                SearchResult res = search.FindOne();
                                if (res != null)
                                {
                                    // The SID is taken from the first objectSID value only when
                                    // the found entry carries that property. The sender name is
                                    // then set from the mailbox details, not from the found entry.
                                    if (res.Properties[((int)ExRecipientAttributes.objectSID).ToString()].Count > 0)
                                    {
                                        lngSID = ((byte[])res.Properties[((int)ExRecipientAttributes.objectSID).ToString()][0]).HexToInt64();
                                        parameter.SenderName = details.DisplayName.ToString();
                                    }

                                }

                                // Fallback when the search produced no number: the mailbox details
                                // supply both the display name and, through HexToInt64 on the SID
                                // string, the number. If this also gives 0, the plain insert below
                                // is used.
                                if (lngSID == 0) // and if there was only one item retrueved (the edermine must contain an address type!!)
                                {
                                    parameter.SenderName = details.DisplayName.ToString();
                                    lngSID = details.SID.HexToInt64();

                                }
                                // The resolved name and number are copied onto fromContact, and
                                // ProcessDLGroup then reads the number as ADRSID.
                                fromContact.DisplayName = parameter.SenderName;
                                fromContact.ADRSID =(long)lngSID;

                                if (lngSID != 0)
                                {
                                    // Process dl groups or single recipients
                                    ProcessDLGroup(parameter.ID, fromContact, RecipientType.From);
                                }
                                else
                                {
                                    // single recipient 
                                    TraceInfo("FROM RECIPIENT >> Type and name " + fromContact.AddressType + "|" + fromContact.DisplayName);

                                    // Plain single-row insert for a sender that could not be
                                    // resolved to a nonzero number.
                                    db.InsertWithDetails(parameter.ID, fromContact, RecipientType.From);
                                }
                            }
                            else
                            {
                                TraceInfo("FROM RECIPIENT >> parameter.Mailboxes[0] is null");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the EX sender path is traced and processing goes on
                            // with the recipients, so the sender can be missing while Process
                            // still returns Success.
                            TraceError("FROM RECIPIENT", ex);
                        }
                    }
                    else
                    {
                        // Other Addresses
                        TraceInfo("FROM RECIPIENT >> Type and name " + fromContact.AddressType + "|" + fromContact.DisplayName + "|" + fromContact.Email);
                        // Non-EX senders are stored directly with the address, name and type they
                        // arrived with.
                        db.InsertWithDetails(parameter.ID, fromContact, RecipientType.From);
                    }
                    #endregion from
                }

                // With this option the To recipients are first written in bulk, and only the
                // rejected ones go through InsertWithDetails; the To loop below then only handles
                // distribution groups.
                if (GlobalDefinitions.OPTION_RECIP_ATTEMPT == true)
                {
                    // We add all recipients in their final form -- always --
                    // of the form "user@domain.com displayname"
                    List<SContactInfo> recipients = new List<SContactInfo>();
                    // The callback collects every To recipient that the enumeration yields, so the
                    // bulk insert gets them all in one call.
                    Action<SContactInfo> _function = (contact) => { recipients.Add(contact); };

                    parameter.EnumRecipientsAsSContactInfo(_function, PostProcessMeta.SEnumRecipientType.To);

                    if (recipients.Count > 0)
                    {
                        // we get a fail to insert in the database.
                        // when all of them fail
                        // or when only some of them fail
                        List<SContactInfo> failed = db.InsertFirstAttempt(parameter.ID, recipients, RecipientType.To);

                        // InsertFirstAttempt returns the recipients it could not store, and each
                        // of these is retried on its own. The To loop below skips plain inserts
                        // under this option, but EX entries with a positive ADRSID still reach
                        // ProcessDLGroup, so those entries pass through both the bulk insert and
                        // ProcessDLGroup.
                        if (failed.Count > 0)
                        {
                            foreach (SContactInfo contact in failed)
                            {
                                db.InsertWithDetails(parameter.ID, contact, RecipientType.To);
                            }
                        }
                    }
                }

                #region recipientslist
                List<SContactInfo> contacts;

                #region to

                // A null list skips the section. Each contact's AddressType must be non-null,
                // because it is compared through ToUpper.
                contacts = parameter.GetRecipientsAsSContactInfo(PostProcessMeta.SEnumRecipientType.To);

                if (contacts != null)
                {
                    foreach (SContactInfo contact in contacts)
                    {
                        // An EX entry with ADRSID above zero goes to ProcessDLGroup; zero or below
                        // takes the plain insert path.
                        if (contact.AddressType.ToUpper() == "EX")
                        {
                            // we need ot query the active directory
                            // in order to find out if it is a dl and retrieve its displayname and sid

                            if (contact.ADRSID > 0)//0 when a to recipient is coming from the exchange database
                            {
                                // Process dl groups or single recipients
                                ProcessDLGroup(parameter.ID, contact, RecipientType.To);
                            }
                            else
                            {
                                TraceInfo("TO RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                                // Under OPTION_RECIP_ATTEMPT this contact was already written by
                                // the bulk step, so the insert is skipped here.
                                if (!GlobalDefinitions.OPTION_RECIP_ATTEMPT)
                                    db.InsertWithDetails(parameter.ID, contact, RecipientType.To);
                            }
                        }
                        else
                        {
                            TraceInfo("TO RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                            // The same skip applies to non-EX To entries, for the same reason.
                            if (!GlobalDefinitions.OPTION_RECIP_ATTEMPT)
                                db.InsertWithDetails(parameter.ID, contact, RecipientType.To);
                        }
                    }
                }
                #endregion to

                #region cc
                // Cc repeats the To logic but always performs the plain insert, because the bulk
                // option covers only To.
                contacts = parameter.GetRecipientsAsSContactInfo(PostProcessMeta.SEnumRecipientType.Cc);

                if (contacts != null)
                {
                    foreach (SContactInfo contact in contacts)
                    {
                        if (contact.AddressType.ToUpper() == "EX")
                        {
                            if (contact.ADRSID > 0)//0 when a cc recipient is coming from the exchange database
                            {
                                // Process dl groups or single recipients
                                ProcessDLGroup(parameter.ID, contact, RecipientType.Cc);
                            }
                            else
                            {
                                TraceInfo("CC RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                                db.InsertWithDetails(parameter.ID, contact, RecipientType.Cc);
                            }
                        }
                        else
                        {
                            TraceInfo("CC RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                            db.InsertWithDetails(parameter.ID, contact, RecipientType.Cc);
                        }
                    }
                }
                #endregion cc

                #region bcc
                // Bcc mirrors Cc exactly, including the unconditional plain insert.
                contacts = parameter.GetRecipientsAsSContactInfo(PostProcessMeta.SEnumRecipientType.Bcc);

                if (contacts != null)
                {
                    foreach (SContactInfo contact in contacts)
                    {
                        if (contact.AddressType.ToUpper() == "EX")
                        {
                            if (contact.ADRSID > 0)//0 when a bcc recipient is coming from the exchange database
                            {
                                // Process dl groups or single recipients
                                ProcessDLGroup(parameter.ID, contact, RecipientType.Bcc);
                            }
                            else
                            {
                                TraceInfo("BCC RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                                db.InsertWithDetails(parameter.ID, contact, RecipientType.Bcc);
                            }
                        }
                        else
                        {
                            TraceInfo("BCC RECIPIENT >> Type and name and email " + contact.AddressType + "|" + contact.DisplayName + "|" + contact.Email);

                            db.InsertWithDetails(parameter.ID, contact, RecipientType.Bcc);
                        }
                    }
                }
                #endregion bcc
                #endregion recipientslist
                // Success is returned even when ProcessDLGroup or an insert step only traced an
                // error; only the connection-string check and exceptions reaching the catch below
                // give Failed.
                return ProcessResult.Success;
            }
            catch (Exception ex)
            {
                // Any exception not handled by the sender block ends processing, and the recipient
                // sections after it are not run.
                TraceError("Process", ex);
                return ProcessResult.Failed;
            };
        }
        #endregion public methods
    }
}

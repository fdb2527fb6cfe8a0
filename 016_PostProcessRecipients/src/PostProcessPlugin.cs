/*
 * Records each processed message's sender and recipients in the database and links
 * distribution-list recipients to a stored set of their directory members. ProcessMessage hands
 * each message to ProcessAll, which splits contacts into To, Cc and Bcc lists and resolves EX-type
 * addresses to email addresses through a static cache backed by RecipientsDB. Each list goes
 * through a batched insert, then single inserts for the contacts the batch reports as failed, and
 * then ResolvingDLMembers. Three static dictionaries, each locked on itself, are shared by every
 * instance in the process: mailbox DN to email address, list email to expanded members, and group
 * name to group info.
 */
using System;
using System.Collections.Generic;
using ScriptAPI;
using PAMPostProcessAssembly;
using System.IO;
using System.Diagnostics;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security;


namespace PostProcessRecipients
{
    public class PostProcessPlugin : ExchangePAMPostProcessBase
    {
        #region Constants
        /// <summary>
        /// DisplayType values that mark a recipient as a group to expand; ResolvingDLMembers treats
        /// only these two as lists.
        /// </summary>
        private const int DT_DISTLIST = 1;
        private const int DT_AGENT = 3;
        #endregion
        #region Static
        /// <summary>
        /// Static, so entries persist across messages and plugin instances for the life of the
        /// process; nothing in this class removes entries.
        /// </summary>
        private static Dictionary<string, string> MailboxesByDN = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the list recipient's email; a value may be an empty placeholder while an
        /// expansion runs, or null when GetAllADMembers failed.
        /// </summary>
        private static Dictionary<string, Dictionary<string, MailboxInfo>> DLMembersList = new Dictionary<string, Dictionary<string, MailboxInfo>>();
        /// <summary>
        /// Keyed by group display name; a hit lets GetAllADMembers skip the directory search and go
        /// straight to listing members by the cached SID.
        /// </summary>
        private static Dictionary<string, GroupInfo> GroupCache = new Dictionary<string, GroupInfo>();
        #endregion
        #region Member variables
        private RecipientsDB _db;
        /// <summary>
        /// When false, ResolvingDLMembers returns at once and only writes its timing trace.
        /// </summary>
        private bool _resolveGroupMembers = true;
        #endregion
        #region Private API

        private RecipientsDB DB
        {
            get
            {
                // Created on first use from the configuration entries for this program id and
                // reused for every later call on this instance.
                if (_db == null)
                {
                    _db = new RecipientsDB(_config.DebugPlugin[_programID], _config.dbType[_programID], _config.connString[_programID],_config.schema[_programID],_pluginId);
                }
                return _db;
            }
        }
        #endregion
        #region Override

        /// <summary>
        /// Traces entry and hands both arguments to ProcessAll, which throws ArgumentNullException
        /// when either is null.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {

            this.TraceDebugInfo("ProcessMessage", "Entered");
            return ProcessAll(ppMsg, ppDoc);
        }
        #endregion
                      
        /// <summary>
        /// Resolves an EX-type mailbox DN to an email address, falling back to the input when the
        /// database has none. Example: for 'abc (/O=X/CN=Y)' the ' (/O=' match is at index 3, so
        /// the key becomes 'abc'; a match at index 0 is not stripped because pos must be above 0.
        /// </summary>
        private string GetEmailAddressFromMBXDN(string inputMailboxDN, string displayName)
        {
            string mailboxDN = inputMailboxDN;
            var outputEmailAddress = mailboxDN.Trim();

            int pos = mailboxDN.IndexOf(" (/O=", StringComparison.InvariantCultureIgnoreCase);
            if (pos > 0)
            {
                mailboxDN = mailboxDN.Substring(0, pos).Trim();
            }

            // The database query runs inside the lock, so concurrent lookups wait for one another
            // and each distinct key is queried once per process; keys keep their case, so DNs that
            // differ only in case are queried and cached separately even though the query
            // lower-cases them.
            lock (MailboxesByDN)
            {
                // Do we have the email address already in cache?
                if (MailboxesByDN.ContainsKey(mailboxDN))
                {
                    outputEmailAddress = MailboxesByDN[mailboxDN];
                }
                else
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    //Query the database
                    outputEmailAddress = DB.FindEmailAddressToMailboxDN(mailboxDN.ToLower());
                    //If no email address found, take the input email address
                    if (outputEmailAddress == null)
                    {
                        // A miss caches the original untrimmed input, so later lookups of the same
                        // DN return it without asking the database again.
                        outputEmailAddress = inputMailboxDN;
                    }

                    // store this addr in cache
                    MailboxesByDN[mailboxDN] = outputEmailAddress;
                    sw.Stop();
                    this.TraceDebugInfo("GetEmailAddressFromMBXDN", $"Cached mailboxDN: {mailboxDN} | {outputEmailAddress} | Time: {sw.ElapsedMilliseconds}");
                }
            }
            return outputEmailAddress;
        }

        /// <summary>
        /// Builds resolved copies of the message's contacts and appends each to the To, Cc or Bcc
        /// list by its Type; Unknown goes to To and any other type is dropped.
        /// </summary>
        private void PrepareEmailAddresses(List<SContactInfo> recipients, ref List<SContactInfo> addrTo,
                                                            ref List<SContactInfo> addrCc, ref List<SContactInfo> addrBcc, long docseqid)
        {
            foreach (SContactInfo r in recipients)
            {
                TraceDebugInfo("PrepareEmailAddresses", $"Contact: {r.Type} | {r.DisplayType} | {r.DisplayName} | {r.AddressType} | {r.Email}  Document: {docseqid}");

                var emailAddress = r.Email != null ? r.Email.Trim() : string.Empty;
                string resolvedMailbox = emailAddress;

                // The address type is compared case-insensitively here; an empty or whitespace
                // address skips resolution and keeps the trimmed value.
                if (r.AddressType != null && r.AddressType.ToUpper() == "EX" && emailAddress.Length > 0)
                {

                    resolvedMailbox = GetEmailAddressFromMBXDN(emailAddress, r.DisplayName);
                    if (resolvedMailbox == null || resolvedMailbox.Trim().Length == 0)
                    {
                        resolvedMailbox = emailAddress.Trim();
                    }
                }

                // The copy keeps r's names and type fields; only Email changes, first to the
                // resolved address and, when that is empty, to the display name, so the inserts
                // see a non-empty address whenever a display name exists.
                var contact = new SContactInfo(r.AddressType, r.DisplayName, r.Email, r.Type, r.DisplayType);
                contact.ExpandedAddress = r.ExpandedAddress;
                contact.Email = resolvedMailbox;
                if (string.IsNullOrEmpty(contact.Email)) { contact.Email = contact.DisplayName; }

                switch (r.Type)
                {
                    case (int)RecipientType.Unknown:
                    case (int)RecipientType.To: addrTo.Add(contact); break;
                    case (int)RecipientType.Cc: addrCc.Add(contact); break;
                    case (int)RecipientType.Bcc: addrBcc.Add(contact); break;
                }
            }
        }

        /// <summary>
        /// Returns OK when the sender insert or any per-contact fallback insert succeeds. A batch
        /// that accepts every recipient does not change the result on its own, so a failed sender
        /// insert with no fallbacks reports FAILED.
        /// </summary>
        private ProcessResult ProcessAll(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
 
            if (ppMsg == null)
            {
                throw new ArgumentNullException("ppMsg");
            }
            if (ppDoc == null)
            {
                throw new ArgumentNullException("ppDoc");
            }

            var addrTo = new List<SContactInfo>();
            var addrCc = new List<SContactInfo>();
            var addrBcc = new List<SContactInfo>();

            this.TraceDebugInfo("ProcessAll", "Entered >> " + ppDoc.DocSeqId);

            PrepareEmailAddresses(ppMsg.ContactsList, ref addrTo, ref addrCc, ref addrBcc, ppDoc.DocSeqId);

            var emailAddress = ppMsg.SenderEmailAddress != null ? ppMsg.SenderEmailAddress.Trim() : string.Empty;
            string resolvedMailbox = emailAddress;

            // The sender type is matched exactly, without the ToUpper used for recipients, and
            // only EX addresses are resolved; SMTP ones are traced and kept as given.
            if (ppMsg.SenderAddressType == "EX")
            {
                if (!string.IsNullOrEmpty(emailAddress))
                {
                    resolvedMailbox = GetEmailAddressFromMBXDN(emailAddress, ppMsg.DisplayFrom);
                    if (resolvedMailbox == null || resolvedMailbox.Trim().Length == 0)
                    {
                        resolvedMailbox = emailAddress.Trim();
                    }
                }

            }else if (ppMsg.SenderAddressType == "SMTP")
            {
                TraceDebugInfo("InsIntoExPamEvent", $"SMTP address found: {emailAddress}");
            }

            // An empty address falls back to the display name, as for recipients; the sender is
            // stored with Type and DisplayType 0.
            if (string.IsNullOrEmpty(resolvedMailbox)) { resolvedMailbox = ppMsg.DisplayFrom; }
            
            var from = new SContactInfo(ppMsg.SenderAddressType, ppMsg.DisplayFrom, resolvedMailbox, 0, 0);            
            var result = ProcessResult.FAILED;

            if (DB.InsertWithDetails(ppDoc.DocSeqId, from, RecipientType.From) == ProcessResult.OK)
            {
                result = ProcessResult.OK;
            }
            
            // Each list runs the same three steps in order: the batched insert, single inserts for
            // the contacts it returns, then group expansion over the whole list, including
            // contacts the batch accepted.
            if (addrTo.Count > 0)
            {
                var addrAdditional = DB.InsertFirstAttempt(ppDoc.DocSeqId, addrTo, RecipientType.To);
                foreach (SContactInfo item in addrAdditional)
                {
                    if (DB.InsertWithDetails(ppDoc.DocSeqId, item, RecipientType.To) == ProcessResult.OK)
                    {
                        result = ProcessResult.OK;
                    }
                }
                ResolvingDLMembers(ppDoc.DocSeqId, addrTo);
            }
            if (addrCc.Count > 0)
            {
                var addrAdditional = DB.InsertFirstAttempt(ppDoc.DocSeqId, addrCc, RecipientType.Cc);
                foreach (SContactInfo item in addrAdditional)
                {
                    if (DB.InsertWithDetails(ppDoc.DocSeqId, item, RecipientType.Cc) == ProcessResult.OK)
                    {
                        result = ProcessResult.OK;
                    }
                }
                ResolvingDLMembers(ppDoc.DocSeqId, addrCc);
            }
            if (addrBcc.Count > 0)
            {
                var addrAdditional = DB.InsertFirstAttempt(ppDoc.DocSeqId, addrBcc, RecipientType.Bcc);
                foreach (SContactInfo item in addrAdditional)
                {
                    if (DB.InsertWithDetails(ppDoc.DocSeqId, item, RecipientType.Bcc) == ProcessResult.OK)
                    {
                        result = ProcessResult.OK;
                    }
                }
                ResolvingDLMembers(ppDoc.DocSeqId, addrBcc);
            }

            sw.Stop();
            TraceDebugInfo("ProcessAll", $"Message processed in {sw.ElapsedMilliseconds} ms. Recipient count: {addrTo.Count}|{addrCc.Count}|{addrBcc.Count} Document: {ppDoc.DocSeqId}");

            return result;
        }

        /// <summary>
        /// For each group-type contact, gets the group's members once per process, finds or creates
        /// a stored member set under the group's recipient id with exactly those members, and links
        /// the document to it. Example: members {S1, S2}; stored set A holds S1 and S3, set B holds
        /// S2 and S1; A fails on S3, B matches and its id is linked. Exceptions are traced, not
        /// rethrown, so one failing group ends expansion of the rest of the list.
        /// </summary>
        public void ResolvingDLMembers(long docseqid, List<SContactInfo> addrList)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                if (!_resolveGroupMembers) return;

                foreach (SContactInfo item in addrList)
                {
                    if (item.DisplayType == DT_DISTLIST || item.DisplayType == DT_AGENT)
                    {
                        var groupname = item.DisplayName;
                        var email = item.Email;
                        Dictionary<string, MailboxInfo> members = new Dictionary<string, MailboxInfo>();

                        bool expanded;
                        lock (DLMembersList)
                        {
                            // The empty placeholder is added under lock to claim the group; a
                            // later message with the same group takes its members as they were
                            // read, even if this expansion failed.
                            expanded = DLMembersList.ContainsKey(email);
                            if (!expanded)
                            {
                                DLMembersList.Add(email, members);
                            }
                            else
                            {
                                members = DLMembersList[email];
                            }
                        }

                        // Expansion runs outside the lock, so a message handled meanwhile by
                        // another thread finds the empty placeholder and links no members; a null
                        // result from a failed expansion is stored as well and the group is
                        // skipped from then on.
                        if (!expanded)
                        {
                            members = GetAllADMembers(groupname);
                            lock (DLMembersList)
                                DLMembersList[email] = members;
                        }

                        if (members != null && members.Count > 0)
                        {
                            int recipientid = 0;
                            // The group's recipient row is looked up by its email with address
                            // type -1; the first row's Id is used, and with no row recipientid
                            // stays 0.
                            ExpRecipientList recipients = DB.GetRecipients(email, -1);
                            if (recipients != null && recipients.Count > 0)
                            {
                                recipientid = recipients[0].Id;
                            }

                            string dlrecipid = string.Empty;
                            List<string> dlRecipIds = DB.GetDLRecipIDsForRecipient(recipientid);
                            if (dlRecipIds != null && dlRecipIds.Count > 0)
                            {
                                foreach (string guid in dlRecipIds)
                                {
                                    List<GroupRecipientMember> existingMembers = DB.GetMembersForOneDLRecipient(guid);
                                    // Counts must match first, then every stored member's Sid must
                                    // be a key of members; since dictionary keys are unique, this
                                    // finds a set with the same members unless a stored set
                                    // repeats a SID.
                                    if (existingMembers != null && existingMembers.Count > 0 && members.Count == existingMembers.Count)
                                    {
                                        //compare
                                        bool AllMatched = true;
                                        foreach (GroupRecipientMember rm in existingMembers)
                                        {
                                            if (!members.ContainsKey(rm.Sid))
                                            {
                                                AllMatched = false;
                                                break;
                                            }
                                        }
                                        if (AllMatched)
                                        {
                                            dlrecipid = guid;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(dlrecipid))
                            {
                                // The first successful AddDLRecipMember call, made with an empty
                                // set id, creates the set and returns its id, and later members
                                // are added under that id; if a call returns empty, guid stays
                                // empty and the next member again tries to create the set.
                                string guid = string.Empty;
                                foreach (string key in members.Keys)
                                {
                                    MailboxInfo member = members[key];
                                    if (member != null)
                                    {
                                        if (string.IsNullOrEmpty(guid))
                                        {
                                            guid = DB.AddDLRecipMember(string.Empty, recipientid, member.SID, member.DisplayName);
                                        }
                                        else
                                        {
                                            DB.AddDLRecipMember(guid, recipientid, member.SID, member.DisplayName);
                                        }
                                    }
                                }
                                dlrecipid = guid;
                            }

                            // When no set could be found or created, the document gets no link.
                            if (!string.IsNullOrEmpty(dlrecipid))
                            {
                                DB.AddDocDLRecipMembers(docseqid, dlrecipid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string txt = $"PostProcessRecipients >> ResolvingDLMembers >> Exception: ";
                TraceError(txt, ex);
            }
            finally
            {
                // The stopwatch is still running here; ElapsedMilliseconds reads the time so far.
                TraceDebugInfo("ResolvingDLMembers", $"Time needed: {sw.ElapsedMilliseconds} Document: {docseqid}");
            }
        }


        /// <summary>
        /// Reads a group's members from the directory by name, trying a group first and then a
        /// dynamic distribution list. A cached GroupInfo skips the search. Only a search with
        /// exactly one result lists members; none or several give an empty dictionary, and any
        /// exception gives null.
        /// </summary>
        private Dictionary<string,MailboxInfo> GetAllADMembers(string name)
        {
            try
            {
                ADClass.InitInstance();

                Dictionary<string, MailboxInfo> members = new Dictionary<string, MailboxInfo>();
                string objectCategory = "group";
                string objectClass = "Group";

                string bookmark = string.Empty;
                
                string adLDAPPath = ADClass.BaseLDAP;
                if (!adLDAPPath.EndsWith("://"))
                {
                    adLDAPPath = adLDAPPath.TrimEnd('/') + "/";
                }
                bookmark = adLDAPPath + ADClass.DefaultDomain;

                GroupInfo cachedGroup;
                lock (GroupCache)
                    GroupCache.TryGetValue(name, out cachedGroup);
                if (cachedGroup != null)
                {
                    List<string> memberSidList = new List<string>();
                    members = ADClass.GetAllMembersFromAD(bookmark, cachedGroup.SID, memberSidList);
                    return members;        
                }

                List < XChild > children = ADClass.SearchActiveDirectory(bookmark, name, objectCategory, objectClass);
                if(children == null || children.Count == 0)
                {
                    objectCategory = "msExchDynamicDistributionList";
                    objectClass = "msExchDynamicDistributionList";
                    children = ADClass.SearchActiveDirectory(bookmark, name, objectCategory, objectClass);
                }
            
                // When GetOneGroupFromAD returns null, the group is not cached and members are
                // read with an empty SID.
                if (children != null && children.Count == 1)
                {                    
                    string objectSid = string.Empty;
                    string msg;
                    GroupInfo objgrp = ADClass.GetOneGroupFromAD(children[0].Path, out msg);
                    // Written to the trace whatever the debug setting, unlike TraceDebugInfo.
                    System.Diagnostics.Trace.WriteLine($"GetAllADMembers > ADClass.GetOneGroupFromAD > {msg}");

                    if (objgrp != null)
                    {
                        objectSid = objgrp.SID;
                        lock (GroupCache)
                        {
                            // Another thread may have cached the same name meanwhile; the first
                            // entry stored is kept.
                            if (!GroupCache.ContainsKey(name))
                            {
                                GroupCache.Add(name, objgrp);
                            }
                        }
                    }

                    List<string> memberSidList = new List<string>();
                    members = ADClass.GetAllMembersFromAD(bookmark, objectSid, memberSidList);
                }
                return members;                
            }
            catch (Exception ex)
            {
                var txt = "PostProcessRecipients >> GetAllADMembers >> Exception: ";
                base.TraceError(txt, ex);
                // ResolvingDLMembers stores this null in its cache, so the group is not expanded
                // again in this process.
                return null;
            }
        }

        #region Tracing

        /// <summary>
        /// Writes only when DebugPlugin is set for this program id, prefixing the plugin id and the
        /// method name.
        /// </summary>
        private void TraceDebugInfo(string method, string txt)
        {
            if (_config.DebugPlugin[_programID])
            {
                Trace.WriteLine($"PostProcessRecipients >> [{_pluginId}] >> {method} >> {txt}");
            }
        }

        #endregion
    }
}

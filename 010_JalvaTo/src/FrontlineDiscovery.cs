/*
 * Turns archived Exchange documents into discovery records. For each document not yet recorded, it
 * parses the message and resolves the From, To, Cc, Bcc and Reply-To addresses. It makes sure each
 * address has a row in the recipients table, then writes one discovery row and its recipient
 * references. Addresses come from the Internet headers when they exist, otherwise from the parsed
 * contact list, and EX-type entries are resolved through mailbox DN lookups cached in static
 * dictionaries. Recipient ids live in a static, lower-cased address cache shared by all instances:
 * it is filled once from the database, and new ids enter it only after the transaction that
 * inserted them commits.
 */
using System;
using System.Collections.Generic;
using PAMPostProcessAssembly;
using System.Data;
using ScriptAPI;
using BraroRo.Data;

namespace JalvaTo
{
    /// <summary>
    /// Post-process plugin whose real work happens in ProcessDocument; the per-message hook is not
    /// used. Per-instance state is the lazily created RecipientsDB and the temporary recipient
    /// cache, while the address caches and the load flag are static and shared.
    /// </summary>
    public class FrontlineDiscovery : ExchangePAMPostProcessBase
    {
        /// <summary>
        /// Static lock shared by all instances. It guards RecipientsIdsByAddress, recipientsLoaded
        /// and the temp cache, and it serializes the recipient insert phase of every document so
        /// the same new address cannot be inserted twice by parallel workers.
        /// </summary>
        private static readonly object recipLock = new object();
        /// <summary>
        /// Shared cache from a mailbox DN (with any " (/O=" suffix removed) to its resolved
        /// address. It is locked on itself, not on recipLock, and it also stores fallback values,
        /// so a DN the database could not resolve is never looked up again.
        /// </summary>
        private static Dictionary<string, string> MailboxesByDN = new Dictionary<string, string>();
        /// <summary>
        /// Shared cache from a trimmed display name to its resolved address, locked on itself; a
        /// name the database could not resolve is stored mapped to itself.
        /// </summary>
        private static Dictionary<string, string> MailboxesByDisplayName = new Dictionary<string, string>();
        /// <summary>
        /// Shared map from a lower-cased address to its recipient id. It is filled by
        /// LoadRecipientsToCache and by CommitTempRecipientsToCache, and entries are never replaced
        /// or removed.
        /// </summary>
        private static Dictionary<string, long> RecipientsIdsByAddress = new Dictionary<string, long>();
        /// <summary>
        /// Set to true only after the defaults were handled and every recipient row was copied into
        /// the cache; while false, every document tries the load again.
        /// </summary>
        private static bool recipientsLoaded = false;
        /// <summary>
        /// Ids inserted inside the current, not yet committed, recipient transaction. Keeping them
        /// apart means a rolled-back insert never leaves an id in the shared cache, while repeated
        /// addresses in the same document still find the id inserted moments earlier.
        /// </summary>
        private Dictionary<string, long> _tempRecipientsIdsByAddress = new Dictionary<string, long>();

        private RecipientsDB _db = null;
        /// <summary>
        /// Built on first use from the per-program settings indexed by _programID, then reused for
        /// every later call on this instance.
        /// </summary>
        private RecipientsDB DB
        {
            get
            {
                if (_db == null)
                {
                    _db = new RecipientsDB(_config.DebugPlugin[_programID], 
                        _config.dbType[_programID], _config.connString[_programID], 
                        _config.schema[_programID], _pluginId);
                }

                return _db;
            }
        }

        #region Constructor

        public FrontlineDiscovery() : base()
        {
        }

        #endregion

        protected override ProcessResult ProcessDocument(PostProcessDocument ppDoc, int workerId)
        {
            try
            {
                // Throws NotImplementedException for Oracle; the catch below turns that into
                // FAILED before any parsing or database work.
                CheckRequirements();
                MessageInfo.DiscoveryMessageParser messageParser = new MessageInfo.DiscoveryMessageParser();
                // The parsed message carries everything used later: contacts, Internet header,
                // sender fields, reply-to, subject, message class and attachments.
                MessageInfo.DiscoveryMessageInfo discoveryInfo = messageParser.AnalyseDocument(ppDoc.DocGuid);

                // A failed load fails the document, and loading is tried again on the next
                // document.
                LoadRecipientsToCache();

                // A document the database already knows is skipped, and the method still returns
                // OK, so reprocessing the same document is harmless.
                if (IsUnique(discoveryInfo.DOCGUID))
                {
                    return ProcessFrontlineMessage(discoveryInfo, ppDoc);
                }
            }
            catch (Exception ex)
            {
                this.TraceError("ProcessDocument", ex);
                return ProcessResult.FAILED;
            }

            return ProcessResult.OK;
        }

        protected override ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            // Nothing is done per message; all processing runs once per document in
            // ProcessDocument.
            return ProcessResult.OK;
        }

        private ProcessResult ProcessFrontlineMessage(MessageInfo.DiscoveryMessageInfo discoveryInfo, PostProcessDocument ppDoc)
        {
            // Declared outside the try so the catch can roll back whichever of the two
            // transactions is open when something throws.
            IDbTransaction trans = null;
            // Each document gets its own connection, which the using block disposes on every path,
            // including the early returns from the catch.
            using (PamDBConnection conn = new PamDBConnection(_config.dbType[_programID]))
            {
                conn.ConnectionString = _config.connString[_programID];
                conn.Open();

                try
                {
                    string addrTo = string.Empty;
                    string addrCc = string.Empty;
                    string addrBcc = string.Empty;

                    // The contact list gives the first version of To, Cc and Bcc; the From
                    // contacts are added to the Bcc list there.
                    PrepareEmailAddresses(discoveryInfo.ContactsList, ref addrTo, ref addrCc, ref addrBcc);

                    // When an Internet header exists, To and Cc are taken from it and replace the
                    // contact-based lists, even when the header yields an empty string.
                    if (!String.IsNullOrEmpty(discoveryInfo.InternetHeader))
                    {
                        addrTo = ParseAddressesFromInternetHeaders(discoveryInfo.InternetHeader, "to");
                        addrCc = ParseAddressesFromInternetHeaders(discoveryInfo.InternetHeader, "cc");
                    }

                    if (!String.IsNullOrEmpty(discoveryInfo.InternetHeader))
                    {
                        // Unlike To and Cc, Bcc is replaced only when the header actually yields
                        // Bcc addresses, since headers usually lack that field and the contact
                        // list is then the only source.
                        string addrRtcc = ParseAddressesFromInternetHeaders(discoveryInfo.InternetHeader, "bcc");
                        if (!String.IsNullOrEmpty(addrRtcc)) addrBcc = addrRtcc;
                    }

                    string addrFrom = null;

                    if (!String.IsNullOrEmpty(discoveryInfo.InternetHeader))
                    {
                        // With a header, the sender comes from "from", or from "sender" when
                        // "from" is missing or empty; the parsed sender fields are then not used.
                        addrFrom = ParseAddressesFromInternetHeaders(discoveryInfo.InternetHeader, "from");
                        if (String.IsNullOrEmpty(addrFrom))
                        {
                            addrFrom = ParseAddressesFromInternetHeaders(discoveryInfo.InternetHeader, "sender");
                        }
                    }
                    else
                    {
                        addrFrom = discoveryInfo.SenderEmailAddress;

                        // Without a header, an EX-type sender is a mailbox DN and is mapped to an
                        // address through GetEmailAddressFromMailboxDN; an SMTP sender is used as
                        // it is and only logged.
                        if (discoveryInfo.SenderAddressType == "EX")
                        {
                            addrFrom = GetEmailAddressFromMailboxDN(discoveryInfo.SenderEmailAddress, discoveryInfo.DisplayFrom);
                        }
                        else if (discoveryInfo.SenderAddressType == "SMTP")
                        {
                            if (_config.DebugPlugin[_programID])
                            {
                                TraceDebugInfo("ProcessFrontlineMessage", $"SMTP address found: {discoveryInfo.SenderEmailAddress}");
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(addrFrom))
                    {
                        // Last resort: when no address could be found, the display name stands in
                        // as the sender so the From field is never empty when a display name
                        // exists.
                        addrFrom = discoveryInfo.DisplayFrom;
                    }

                    // Reply-To also prefers the header, falling back to the parsed ReplyTo names
                    // resolved one by one.
                    string addrReplyTo = GetReplyToAddresses(discoveryInfo.ReplyTo, discoveryInfo.InternetHeader);

                    // Ujisteni, ze se neduplikuji recipienti
                    addrBcc = RemoveUnnecessaryBcc(addrBcc, addrTo);
                    // Bcc is trimmed against To and then against Cc, so anyone already visible as
                    // a direct or copy recipient is not also stored as a blind copy.
                    addrBcc = RemoveUnnecessaryBcc(addrBcc, addrCc);

                    // Attachments are serialized before any database write, so a document whose
                    // attachments cannot be described fails before any recipients are inserted.
                    string attachmentsXml = SerializeAttachments(discoveryInfo.AttachmentsList, ppDoc.DocSeqId);
                    if (attachmentsXml == null)
                    {
                        throw new Exception("Unable to get all attachments belonging to the document");
                    }

                    // Every field used below is turned from null into an empty string, so logging
                    // and the discovery insert never receive nulls.
                    if (discoveryInfo.Subject == null) discoveryInfo.Subject = string.Empty;
                    if (discoveryInfo.MessageClass == null) discoveryInfo.MessageClass = string.Empty;
                    if (addrFrom == null) addrFrom = string.Empty;
                    if (addrTo == null) addrTo = string.Empty;
                    if (addrBcc == null) addrBcc = string.Empty;
                    if (addrCc == null) addrCc = string.Empty;
                    if (discoveryInfo.MessageClass == null) discoveryInfo.MessageClass = string.Empty;

                    TraceDebugInfo("ProcessFrontlineMessage", string.Format("Document addresses [{5}]: addrFrom: '{0}', addrTo: '{1}', addrCc: '{2}', addrBcc: '{3}', addrReplyTo: '{4}'.", addrFrom, addrTo, addrCc, addrBcc, addrReplyTo, ppDoc.DocGuid));
                    Log.Info(String.Format("Document addresses [{5}]: addrFrom: '{0}', addrTo: '{1}', addrCc: '{2}', addrBcc: '{3}', addrReplyTo: '{4}'.", addrFrom, addrTo, addrCc, addrBcc, addrReplyTo, ppDoc.DocGuid));

                    // C# locks are reentrant, so the nested locks in the cache helpers called
                    // inside this block do not deadlock. The lock covers both the lookups and the
                    // inserts, so an id found missing cannot be inserted by another worker in
                    // between.
                    lock (recipLock) // To prevent recipient id duplicity
                    {
                        // Starts each document with an empty temp cache, so ids left over from an
                        // earlier document on this instance whose transaction rolled back are not
                        // reused.
                        _tempRecipientsIdsByAddress = new Dictionary<string, long>();

                        trans = conn.BeginTransaction();

                        // The fields are checked in the order From, To, Cc, Bcc, Reply-To. The
                        // first failure throws, the catch rolls back every insert made so far in
                        // this transaction, and the temp cache is never committed.
                        if (CheckRecipients(addrFrom, conn, trans) == ProcessResult.FAILED)
                        {
                            throw new Exception(string.Format("Failed to process 'from' recipients. {0}", ppDoc.DocGuid));
                        }

                        if (CheckRecipients(addrTo, conn, trans) == ProcessResult.FAILED)
                        {
                            throw new Exception(string.Format("Failed to process 'to' recipients. {0}", ppDoc.DocGuid));
                        }

                        if (CheckRecipients(addrCc, conn, trans) == ProcessResult.FAILED)
                        {
                            throw new Exception(string.Format("Failed to process 'cc' recipients. {0}", ppDoc.DocGuid));
                        }

                        if (CheckRecipients(addrBcc, conn, trans) == ProcessResult.FAILED)
                        {
                            throw new Exception(string.Format("Failed to process 'bcc' recipients. {0}", ppDoc.DocGuid));
                        }

                        if (CheckRecipients(addrReplyTo, conn, trans) == ProcessResult.FAILED)
                        {
                            throw new Exception(string.Format("Failed to process 'replyto' recipients. {0}", ppDoc.DocGuid));
                        }

                        // The commit comes before the copy into the shared cache, so that cache
                        // only ever holds ids whose rows really exist.
                        trans.Commit(); // Commit transaction
                                        // Save new RecipientIds into the cache
                        CommitTempRecipientsToCache();
                    }

                    // The second transaction covers the discovery row and its references; if
                    // either insert fails, the recipient rows committed above stay in place.
                    trans = conn.BeginTransaction();// Begin a new transaction

                    Recipients recipientsFromDiscovery = new Recipients();
                    // These lookups read only the caches, which now hold every address checked
                    // above. An address that still cannot be found is returned as id -1.
                    recipientsFromDiscovery.AddRecipientsFrom(this.GetRecipientIdsByAddress(addrFrom, conn, trans));
                    recipientsFromDiscovery.AddRecipientsTo(this.GetRecipientIdsByAddress(addrTo, conn, trans));
                    recipientsFromDiscovery.AddRecipientsCc(this.GetRecipientIdsByAddress(addrCc, conn, trans));
                    recipientsFromDiscovery.AddRecipientsBcc(this.GetRecipientIdsByAddress(addrBcc, conn, trans));
                    recipientsFromDiscovery.AddRecipientsReplyTo(this.GetRecipientIdsByAddress(addrReplyTo, conn, trans));
                    long discoveryRecId;
                    // The discovery row's id comes back through discoveryRecId and is the key for
                    // the reference rows written next.
                    if (DB.InsertIntoDiscoveryTable(discoveryInfo, ppDoc, attachmentsXml, out discoveryRecId, conn, trans) == ProcessResult.FAILED)
                    {
                        throw new Exception(string.Format("Failed to insert dicovery record for document {0}.", ppDoc.DocGuid));
                    }

                    if (DB.InsertIntoDiscoveryRecipRefTable(discoveryRecId, recipientsFromDiscovery, conn, trans) == ProcessResult.FAILED)
                    {
                        throw new Exception(string.Format("Failed to fill recipient references for document {0}.", ppDoc.DocGuid));
                    }

                    // The discovery row and its references become visible together or not at all.
                    trans.Commit(); // Commit the transaction if all previous actions passed succesfully.
                    return ProcessResult.OK;
                }
                catch (Exception ex)
                {
                    // Rolls back only the transaction that trans currently points to, which is the
                    // second one once it has begun.
                    if (trans != null)
                    {
                        trans.Rollback();
                    }

                    this.TraceError("ProcessFrontlineMessage", ex);
                    return ProcessResult.FAILED;
                }
            }
        }

        /// <summary>
        /// Loads recipents to the cache from DB
        /// </summary>
        private void LoadRecipientsToCache()
        {
            // Double-checked under the lock, so only one thread loads the cache; a load that
            // failed, even after the default recipients were cached, is tried again.
            if (!recipientsLoaded)
            {
                try
                {
                    // Only one thread runs the load; the others wait on the lock and return once
                    // they see the flag set.
                    lock (recipLock)
                    {
                        if (recipientsLoaded)
                        {
                            return;
                        }

                        // The default recipients are created before the full read, so on a new
                        // database the rows read next already include them.
                        InsertDefaultRecipients();

                        // Every row goes through AddRecipientToCache, so addresses that differ
                        // only in case keep the id of the first row read.
                        List<Recipient> recipientsList = DB.FindAllRecipients();

                        foreach (Recipient recipient in recipientsList)
                        {
                            AddRecipientToCache(recipient.Address, recipient.Id);
                        }

                        recipientsLoaded = true;
                        TraceDebugInfo("LoadRecipientsToCache", "Recipents were loaded to the cache from DB. Number of loaded recipients is " + recipientsList.Count);
                        Log.Info("Recipents were loaded to the cache from DB. Number of loaded recipients is " + recipientsList.Count);
                    }
                }
                catch (Exception ex)
                {
                    this.TraceError("LoadRecipientsToCache", ex);
                    // Rethrown so ProcessDocument fails the current document; recipientsLoaded
                    // stays false and the next document tries again.
                    throw;
                }
            }
        }

        /// <summary>
        /// Insert recipients for undefined or undisclosed receivers to the DB
        /// </summary>
        private void InsertDefaultRecipients()
        {
            IDbTransaction trans = null;
            // Uses its own connection and transaction, separate from any document's, so the
            // default rows are committed on their own.
            using (PamDBConnection conn = new PamDBConnection(_config.dbType[_programID]))
            {
                try
                {
                    conn.ConnectionString = _config.connString[_programID];
                    conn.Open();

                    trans = conn.BeginTransaction();

                    // -1 means no row exists yet for that address.
                    long undisclosedId = DB.GetRecipientIdByAddress(Recipient.UNDISCLOSED, conn, trans);
                    long undefinedId = DB.GetRecipientIdByAddress(Recipient.UNDEFINED, conn, trans);

                    if (undisclosedId == -1)
                    {
                        if (DB.InsertIntoRecipientsTable(Recipient.UNDISCLOSED, Recipient.UNDISCLOSED, out undisclosedId, conn, trans) == ProcessResult.FAILED)
                        {
                            if (trans != null)
                            {
                                trans.Rollback();
                            }

                            // On a failed insert the whole transaction is rolled back and nothing
                            // is cached. No exception is raised, so the load still goes on with
                            // whatever rows exist.
                            return;
                        }
                        TraceDebugInfo("InsertDefaultRecipients", string.Format("Recipient has been inserted to the DB and to the cache for address '{0}'. Recipient ID = '{1}'.", Recipient.UNDISCLOSED, undisclosedId));
                        Log.Info(string.Format("Recipient has been inserted to the DB and to the cache for address '{0}'. Recipient ID = '{1}'.", Recipient.UNDISCLOSED, undisclosedId));
                    }

                    if (undefinedId == -1)
                    {
                        if (DB.InsertIntoRecipientsTable(Recipient.UNDEFINED, Recipient.UNDEFINED, out undefinedId, conn, trans) == ProcessResult.FAILED)
                        {
                            if (trans != null)
                            {
                                trans.Rollback();
                            }

                            return;
                        }
                        TraceDebugInfo("InsertDefaultRecipients", string.Format("Recipient has been inserted to the DB and to the cache for address '{0}'. Recipient ID = '{1}'.", Recipient.UNDEFINED, undefinedId));
                        Log.Info(string.Format("Recipient has been inserted to the DB and to the cache for address '{0}'. Recipient ID = '{1}'.", Recipient.UNDEFINED, undefinedId));
                    }

                    trans.Commit();

                    // The defaults are cached only once committed. AddRecipientToCache ignores ids
                    // of 0 or less, so an unresolved id is never stored.
                    AddRecipientToCache(Recipient.UNDISCLOSED, undisclosedId);
                    AddRecipientToCache(Recipient.UNDEFINED, undefinedId);
                }
                catch (Exception ex)
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                    }

                    this.TraceError("ProcessFrontlineMessage >> InsertDefaultRecipients", ex);
                    // Errors are logged and swallowed here, so a failure to create the defaults
                    // does not stop the recipient load itself.
                    return;
                }
            }
        }

        /// <summary>
        /// Check recipients and saves them to the DB if new one occures
        /// </summary>
        private ProcessResult CheckRecipients(string address, PamDBConnection conn, IDbTransaction trans)
        {
            // Null or empty input means the field had no addresses, which counts as success.
            if (string.IsNullOrEmpty(address))
            {
                return ProcessResult.OK;
            }

            string resolvedAddress;

            // Semicolons inside quoted names are removed first, so the split below cuts only
            // between separate addresses.
            address = NormalizeAddress(address);

            string[] addresses = address.Split(';');

            for (int i = 0; i < addresses.Length; i++)
            {
                long recipientId;
                Recipient r = new Recipient();
                // GetRecipientFromAddress splits one entry into the address used as the cache key
                // and the name stored with a new row; an entry without an address is skipped.
                r = r.GetRecipientFromAddress(addresses[i]);
                resolvedAddress = r.Address;
                string recipName = r.RecipName;

                if (!string.IsNullOrEmpty(resolvedAddress))
                {
                    // The cache lookup ignores case and checks the committed cache first, then the
                    // ids inserted earlier in this same transaction.
                    recipientId = FindRecipientIdInCache(resolvedAddress);

                    // If recipient doesn't exist, then save them to hte DB
                    if (recipientId == -1)
                    {
                        // Runs inside the caller's transaction. The new id goes only to the temp
                        // cache, and the caller copies it to the shared cache after the commit.
                        if (DB.InsertIntoRecipientsTable(recipName, resolvedAddress, out recipientId, conn, trans) == ProcessResult.FAILED)
                        {
                            // Returns at the first failed insert; rows inserted before it in this
                            // call stay in the open transaction for the caller to roll back.
                            return ProcessResult.FAILED;
                        }

                        AddRecipientToTempCache(resolvedAddress, recipientId);
                        TraceDebugInfo("CheckRecipients", string.Format("Recipient was inserted to the DB and to the cache for address " +
                            "'{0}'. Recipient ID = '{1}'.", resolvedAddress, recipientId));
                        Log.Info(string.Format("Recipient was inserted to the DB and to the temp cache for address '{0}'. Recipient ID = '{1}'.", resolvedAddress, recipientId));
                    }
                    else
                    {
                        TraceDebugInfo("CheckRecipients", string.Format("Recipient was found in the cache for address '{0}'. Recipient ID = '{1}'", resolvedAddress, recipientId));
                    }
                }
            }

            return ProcessResult.OK;
        }

        /// <summary>
        /// Remove semicolon from DN address because we use semicolon as a separator between individual addresses
        /// </summary>
        private static string RemoveSemicolonFromDN(string address)
        {
            // A character is kept unless it is a semicolon while a quote is open. The state resets
            // at the first non-semicolon character after the closing quote. Example: "Doe; John"
            // <j@x>;k@y becomes "Doe John" <j@x>;k@y. If an opening quote has no partner, every
            // later semicolon is dropped.
            string ret = string.Empty;

            int start = -1;
            int end = -1;

            for (int i = 0; i < address.Length; i++)
            {
                // A semicolon is skipped only when start is set. Any other character is appended,
                // and when a pair of quotes is complete it first clears start and end.
                if (address[i] != ';' || start == -1)
                {
                    if (start != -1 && end != -1)
                    {
                        start = end = -1;
                    }

                    if (address[i] == '"')
                    {
                        // The first quote marks the start and the next one marks the end, so
                        // quotes are matched in pairs from left to right.
                        if (start == -1)
                        {
                            start = i;
                        }
                        else
                        {
                            end = i;
                        }
                    }

                    ret += address[i];
                }
            }

            return ret;
        }

        /// <summary>
        /// Normalizes address
        /// </summary>
        private static string NormalizeAddress(string address)
        {
            // Quoted semicolons go first, so the split below sees only real separators.
            address = RemoveSemicolonFromDN(address);

            string ret = string.Empty;
            string[] addresses = address.Split(';');

            // Every part keeps its trailing semicolon, except the last, so a part without an "@"
            // (a display name standing in for an address) stays an entry of its own.
            for (int i = 0; i < addresses.Length; i++)
            {
                if (!addresses[i].Contains("@"))
                {
                    ret += addresses[i] + (i != addresses.Length - 1 ? ";" : string.Empty);
                }
                else
                {
                    if (i != addresses.Length - 1)
                    {
                        ret += addresses[i] + ";";
                    }
                    else
                    {
                        ret += addresses[i];
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Saves record to the main recipients cache
        /// </summary>
        /// <param name="address">Address of recipients</param>
        /// <param name="id">ID of recipients</param>
        private void AddRecipientToCache(string address, long id)
        {
            // Empty addresses and ids of zero or less are ignored, so a failed lookup's -1 can
            // never be cached.
            if (string.IsNullOrEmpty(address) || id <= 0)
            {
                return;
            }

            lock (recipLock) // To prevent recipient id duplicity
            {
                // Keys are lower-cased, and an address already present keeps its existing id.
                if (RecipientsIdsByAddress.ContainsKey(address.ToLower()))
                {
                    return;
                }

                RecipientsIdsByAddress.Add(address.ToLower(), id);
            }
        }

        /// <summary>
        /// Saves record to the temporary recipients cache
        /// </summary>
        /// <param name="address">Address of recipients</param>
        /// <param name="id">ID of recipients</param>
        private void AddRecipientToTempCache(string address, long id)
        {
            // Same rules as AddRecipientToCache: empty addresses and non-positive ids are ignored,
            // and the first id stored for a lower-cased address wins.
            if (string.IsNullOrEmpty(address) || id <= 0)
            {
                return;
            }

            lock (recipLock) // To prevent recipient id duplicity
            {
                if (_tempRecipientsIdsByAddress.ContainsKey(address.ToLower()))
                {
                    return;
                }

                _tempRecipientsIdsByAddress.Add(address.ToLower(), id);
            }
        }

        /// <summary>
        /// Copy temp cache into the main recipients cahce
        /// </summary>
        private void CommitTempRecipientsToCache()
        {
            // Called only after the recipient transaction has committed. Entries already in the
            // shared cache keep their id, and the temp cache is emptied afterwards.
            lock (recipLock) // To prevent recipient id duplicity
            {
                foreach (string addr in _tempRecipientsIdsByAddress.Keys)
                {
                    if (RecipientsIdsByAddress.ContainsKey(addr.ToLower()))
                    {
                        continue;
                    }

                    RecipientsIdsByAddress.Add(addr.ToLower(), _tempRecipientsIdsByAddress[addr]);
                }

                _tempRecipientsIdsByAddress = new Dictionary<string, long>();
            }
        }


        /// <summary>
        /// Find recipient's ID based on their e-mail address in the cache
        /// </summary>
        /// <param name="address">Address of recipients</param>
        private long FindRecipientIdInCache(string address)
        {
            // -1 is the "not found" value that CheckRecipients and GetRecipientIdsByAddress test
            // for.
            if (string.IsNullOrEmpty(address))
            {
                return -1;
            }

            lock (recipLock)
            {
                // The shared cache is checked first, then the ids inserted in the current
                // transaction.
                if (RecipientsIdsByAddress.ContainsKey(address.ToLower()))
                {
                    return RecipientsIdsByAddress[address.ToLower()];
                }

                if (_tempRecipientsIdsByAddress.ContainsKey(address.ToLower()))
                {
                    return _tempRecipientsIdsByAddress[address.ToLower()];
                }
            }

            return -1;
        }

        /// <summary>
        /// Find recipient's ID based on their e-mail address in the cache
        /// </summary>
        /// <param name="address">Address of recipients</param>
        private List<long> GetRecipientIdsByAddress(string address, PamDBConnection conn, IDbTransaction trans)
        {
            // The addresses are split exactly as in CheckRecipients, so each address checked there
            // is found here under the same key.
            List<long> recipientIds = new List<long>();

            if (string.IsNullOrEmpty(address))
            {
                return recipientIds;
            }

            try
            {
                long recipientId;
                address = NormalizeAddress(address);
                string[] addresses = address.Split(';');

                for (int i = 0; i < addresses.Length; i++)
                {
                    Recipient r = new Recipient();
                    string resolvedAddress = r.GetRecipientFromAddress(addresses[i]).Address;

                    if (!string.IsNullOrEmpty(resolvedAddress))
                    {
                        TraceDebugInfo("GetRecipientIdsByAddress", string.Format("Finding recipient for address '{0}'", resolvedAddress));

                        recipientId = FindRecipientIdInCache(resolvedAddress);

                        // A missing address is only logged, and its -1 is still added to the list.
                        if (recipientId == -1)
                        {
                            TraceDebugInfo("GetRecipientIdsByAddress", $"Recipient not found in cache for address: " + resolvedAddress);
                            Log.Info($"Recipient not found in cache for address: " + resolvedAddress);
                        }
                        else
                        {
                            TraceDebugInfo("GetRecipientIdsByAddress", string.Format("Recipient found in cache. ID = '{0}' for address '{1}'", recipientId, resolvedAddress));
                        }

                        recipientIds.Add(recipientId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop and is only traced, so the caller gets the ids
                // collected up to that point.
                this.TraceError("GetRecipientIdsByAddress", ex);
            }

            return recipientIds;
        }

        protected void CheckRequirements()
        {
            // Oracle is rejected before any work; the exception fails the document through the
            // catch in ProcessDocument.
            if (_config.dbType[_programID] == DatabaseType.ORACLE)
            {
                throw new NotImplementedException("This functionality is not implemented for the Oracle DB.");
            }
        }

        protected bool IsUnique(string eid)
        {
            // Asks the database whether this document id has not been recorded yet.
            return DB.IsUnique(eid);
        }

        protected string GetEmailAddressFromMailboxDN(string inputMailboxDN, string displayName)
        {
            string mailboxDN = inputMailboxDN;
            string emailAddress = mailboxDN.Trim();
            // A DN like "User (/O=X/CN=Y)" is cut to "User"; because pos must be above zero, a
            // string that starts with " (/O=" is kept whole.
            int pos = mailboxDN.IndexOf(" (/O=", StringComparison.InvariantCultureIgnoreCase);

            if (pos > 0)
            {
                mailboxDN = mailboxDN.Substring(0, pos).Trim();
            }

            // Locked on the dictionary itself, so DN lookups do not contend with recipLock.
            lock (MailboxesByDN)
            {
                if (MailboxesByDN.ContainsKey(mailboxDN))
                {
                    emailAddress = MailboxesByDN[mailboxDN];
                    return emailAddress;
                }

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // Address = mailboxDN
                emailAddress = DB.FindEmailAddressToMailboxDN(mailboxDN);

                // Address = UserName
                if (emailAddress == null)
                {
                    emailAddress = displayName;
                }

                // Address = Input
                if (emailAddress == null)
                {
                    emailAddress = inputMailboxDN;
                }

                // The fallback result is cached too, so the database is asked about each DN only
                // once for the life of the process.
                MailboxesByDN[mailboxDN] = emailAddress;
                sw.Stop();

                TraceDebugInfo("GetEmailAddressFromMailboxDN", string.Format("Cached mailboxDN: {0} | {1} | Time: {2}", mailboxDN, emailAddress, sw.ElapsedMilliseconds));
            }

            return emailAddress;
        }

        protected string GetEmailAddressFromDisplayName(string displayName)
        {
            // Trimming first makes " Name" and "Name" share one cache entry.
            displayName = displayName.Trim();
            string emailAddress = displayName;

            lock (MailboxesByDisplayName)
            {
                if (MailboxesByDisplayName.ContainsKey(displayName))
                {
                    emailAddress = MailboxesByDisplayName[displayName];
                    return emailAddress;
                }

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                emailAddress = DB.FindEmailAddressToDisplayName(displayName);
                // Null or empty results fall back to the name itself, so the method always returns
                // some text for a non-null input.
                if (string.IsNullOrEmpty(emailAddress))
                {
                    emailAddress = displayName;
                }

                MailboxesByDisplayName[displayName] = emailAddress;
                sw.Stop();

                TraceDebugInfo("GetEmailAddressFromDisplayName", string.Format("Cached mailbox: {0} | {1} | Time: {2}", displayName, emailAddress, sw.ElapsedMilliseconds));
            }

            return emailAddress;
        }

        protected Dictionary<int, long> GetDocumentAttachments(long docseqid)
        {
            // Maps each attachment number of the stored document to its id.
            return DB.GetDocumentAttachments(docseqid);
        }

        private void PrepareEmailAddresses(List<MessageInfo.DiscoveryContactInfo> recipients, ref string addrTo, ref string addrCc, ref string addrBcc)
        {
            System.Text.StringBuilder sbTo = new System.Text.StringBuilder(1000);
            System.Text.StringBuilder sbCC = new System.Text.StringBuilder(100);
            System.Text.StringBuilder sbBcc = new System.Text.StringBuilder(100);

            // EX contacts are resolved through the DN cache. Entries that are empty or just ";"
            // are dropped, and the rest are joined with ";" per list.
            foreach (MessageInfo.DiscoveryContactInfo contact in recipients)
            {
                string email = contact.Email;
                if ((contact.AddressType != null) && (contact.AddressType.ToUpper() == "EX"))
                {
                    email = GetEmailAddressFromMailboxDN(contact.Email, contact.DisplayName);
                }

                if (!String.IsNullOrEmpty(email) && (email != ";"))
                {
                    switch (contact.Type)
                    {
                        case (int)RecipientType.To:
                            if (sbTo.Length > 0)
                                sbTo.Append(";");
                            sbTo.Append(email);
                            break;
                        case (int)RecipientType.Cc:
                            if (sbCC.Length > 0)
                                sbCC.Append(";");
                            sbCC.Append(email);
                            break;
                        case (int)RecipientType.Bcc:
                        // From contacts land in the Bcc list, and contacts of any other type are
                        // left out.
                        case (int)RecipientType.From:
                            if (sbBcc.Length > 0)
                                sbBcc.Append(";");
                            sbBcc.Append(email);
                            break;
                    }
                }
            }

            addrTo = sbTo.ToString();
            addrCc = sbCC.ToString();
            addrBcc = sbBcc.ToString();
        }

        private string GetReplyToAddresses(string replyTo, string internetHeader)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(100);

            // A Reply-To found in the header wins outright; the parsed ReplyTo names are used only
            // when the header has none.
            if (!String.IsNullOrEmpty(internetHeader))
            {
                string rt = this.ParseAddressesFromInternetHeaders(internetHeader, "reply-to");
                if (!String.IsNullOrEmpty(rt))
                {
                    return rt;
                }
            }

            if (!String.IsNullOrEmpty(replyTo))
            {
                // Each ";"-separated name is stripped of double quotes and resolved through the
                // display-name cache; unresolved names stay as they are.
                foreach (string rt in replyTo.Split(';'))
                {
                    if (sb.Length > 0) sb.Append(";");
                    sb.Append(this.GetEmailAddressFromDisplayName(rt.Trim('\"')));
                }
            }
            return sb.ToString();
        }

        private string ParseAddressesFromInternetHeaders(string transportHeaders, string headerName)
        {
            System.Text.StringBuilder sbRet = new System.Text.StringBuilder();

            // The whole header block is parsed again on every call, once per field asked for.
            Dictionary<string, List<string>> parsedFields = this.ParseInternetHeaders(transportHeaders);
            string[] splittedAddresses = this.SplitAddressesFromHeaders(parsedFields, headerName);
            if (splittedAddresses != null && splittedAddresses.Length > 0)
            {
                foreach (string adr in splittedAddresses)
                {

                    // Blank entries and lone ";" are dropped, but kept entries are appended
                    // untrimmed. The trailing ";" is removed at the end, and a missing field gives
                    // an empty string.
                    if (adr.Trim().Length > 0 && adr.Trim() != ";")
                    {
                        sbRet.Append(adr);
                        sbRet.Append(';');
                    }
                }
            }

            return sbRet.ToString().TrimEnd(';');
        }

        /// Helpers function
        private Dictionary<string, List<string>> ParseInternetHeaders(string headers)
        {
            Dictionary<string, List<string>> fields = new Dictionary<string, List<string>>();

            // Reads the headers line by line. A line starting with a space or tab continues the
            // previous header, and that header is stored when the next non-continuation line, or
            // the end, arrives.
            System.IO.StringReader sr = new System.IO.StringReader(headers);
            string line = null;
            string currentKey = null;
            string currentValue = null;

            while (true)
            {
                line = sr.ReadLine();

                if (!string.IsNullOrEmpty(line) && (line[0] == ' ' || line[0] == '\t'))
                {
                    //Trim new line and tab chars.
                    currentValue = currentValue + " " + line.TrimStart(' ', '\t');
                    continue;
                }

                //Add the header value to our KeyValue.
                if (currentKey != null)
                {
                    if (!fields.ContainsKey(currentKey))
                    {
                        fields[currentKey] = new List<string>();
                    }
                    fields[currentKey].Add(currentValue);
                    currentKey = null;
                    currentValue = null;
                }

                // If reached end usually a null value.
                if (line == null)
                {
                    // ReadLine returns null only at the end of the text; the pending header was
                    // stored just above, so nothing is lost.
                    break;
                }

                //Otherwise, split by colon to key/value.
                int pos = line.IndexOf(":");
                // A line without a colon is ignored. Its arrival has already ended the previous
                // header, so any folded lines that follow it are discarded.
                if (pos != -1)
                {
                    //Key up to colon, Header value is from colon to end of line, trimmed.
                    currentKey = line.Substring(0, pos).Trim().ToLowerInvariant();
                    currentValue = line.Substring(pos + 1).Trim();
                }
            }
            return fields;
        }

        private string[] SplitAddressesFromHeaders(Dictionary<string, List<string>> fields, string fieldname)
        {
            List<string> result = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(200);

            if (fields.ContainsKey(fieldname))
            {
                foreach (string value in fields[fieldname])
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        //Split on commas except for quoted ones.
                        string hdrValue = null;
                        // A value is decoded only when it holds both markers of an encoded word;
                        // without a comma the whole value is one entry.
                        if (value.Contains("=?") && value.Contains("?="))
                        {
                            hdrValue = this.DecodeRFC2047(value, false);
                        }
                        else
                        {
                            hdrValue = value;
                        }

                        if (!hdrValue.Contains(","))
                        {
                            result.Add(hdrValue);
                        }
                        else
                        {
                            sb.Length = 0;
                            // Splits on commas outside a quoted name. A quote opens only at the
                            // start of an entry, leading spaces are skipped, and backslashes
                            // inside quotes are dropped. Example: "Doe, J" <j@x>, k@y gives "Doe,
                            // J" <j@x> and k@y.
                            bool inQuote = false;
                            char lastCh = ' ';
                            for (int i = 0; i < hdrValue.Length; i++)
                            {
                                // The last character also flushes the buffer, and is kept unless
                                // it is a space or a comma. Example: "a@x, b@y" and "a@x, b@y,"
                                // both yield "a@x" and "b@y".
                                if (!inQuote && hdrValue[i] == ',' || i == hdrValue.Length - 1)
                                {
                                    // With a trailing space after the last comma, an empty entry
                                    // is produced here; ParseAddressesFromInternetHeaders drops
                                    // it.
                                    if (i == hdrValue.Length - 1 && hdrValue[i] != ' ' && hdrValue[i] != ',') sb.Append(hdrValue[i]);
                                    result.Add(sb.ToString());
                                    sb.Length = 0;
                                }
                                else
                                {
                                    bool appendCh = true;
                                    if (hdrValue[i] == ' ' && sb.Length == 0)
                                    {
                                        appendCh = false;
                                    }

                                    if (hdrValue[i] == '\\' & inQuote)
                                    {
                                        appendCh = false;
                                    }

                                    // A quote closes unless the character before it was a
                                    // backslash, so an escaped quote inside a name keeps the quote
                                    // open.
                                    if (hdrValue[i] == '"' & inQuote && lastCh != '\\')
                                    {
                                        inQuote = false;
                                    }

                                    if (hdrValue[i] == '"' && sb.Length == 0)
                                    {
                                        inQuote = true;
                                    }

                                    if (appendCh) sb.Append(hdrValue[i]);
                                }
                                lastCh = hdrValue[i];
                            }
                        }
                    }
                }
            }

            return result.ToArray();
        }

        private string DecodeRFC2047(string adr, bool replaceUnderScore)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Each pass trims the rest and handles one piece. Decoded words and plain text are
                // joined with single spaces. Example: "=?us-ascii?Q?Doe?= <d@x>" becomes "Doe
                // <d@x>".
                while (!string.IsNullOrEmpty(adr))
                {
                    adr = adr.Trim();
                    int wordStart = adr.IndexOf("=?");
                    int charsetEnd = wordStart >= 0 ? adr.IndexOf("?", wordStart + 2) : -1;
                    int encodingEnd = charsetEnd >= 0 ? adr.IndexOf("?", charsetEnd + 1) : -1;
                    int wordEnd = encodingEnd >= 0 ? adr.IndexOf("?=", encodingEnd + 1) : -1;

                    // Only an encoded word at the very start is decoded; any plain text before one
                    // is copied out first and the loop comes back with the word at the front. Text
                    // with no complete encoded word is copied as it is.
                    if (wordStart == 0 && wordEnd >= 0)
                    {
                        string encodedWord = adr.Substring(wordStart, wordEnd - wordStart + 2);
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                // The decoding relies on the Name of an attachment created from
                                // the encoded word, which gives back the decoded text.
                                string decodedWord = System.Net.Mail.Attachment.CreateAttachmentFromString(string.Empty, encodedWord).Name;
                                if (sb.Length > 0) sb.Append(" ");
                                sb.Append(decodedWord);
                                i = 2;
                            }
                            catch (ArgumentException)
                            {
                                if (i == 0)
                                {
                                    // After a first ArgumentException, the charset is swapped for
                                    // us-ascii and the decode is tried once more. If that also
                                    // fails, the word is left out of the result.
                                    int j = encodedWord.IndexOf("?", 2);
                                    if (j > 0) encodedWord = "=?us-ascii?" + encodedWord.Remove(0, j + 1);
                                }
                            }
                        }

                        adr = adr.Substring(wordEnd + 2);
                    }
                    else
                    {
                        if (wordEnd == -1)
                        {
                            if (sb.Length > 0) sb.Append(" ");
                            sb.Append(adr);
                            adr = null;
                        }
                        else
                        {
                            if (sb.Length > 0) sb.Append(" ");
                            // Plain text in front of an encoded word is copied out, and the next
                            // pass starts at the word.
                            sb.Append(adr.Substring(0, wordStart));
                            adr = adr.Substring(wordStart);
                        }
                    }
                }

                string ret = sb.ToString();
                // Only the underscores still left after decoding are turned into spaces, and
                // double spaces are then halved; the calls here pass false.
                if (replaceUnderScore)
                {
                    ret = ret.Replace("_", " ");
                    ret = ret.Replace("  ", " ");
                }
                return ret;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Failed to encode display name >> " + ex.Message);
                return adr;
            }
        }

        /// <summary>
        /// Removes not necessary bcc
        /// </summary>
        /// <param name="bcc">BCC value</param>
        /// <param name="address">TO and CC values</param>
        /// <returns></returns>
        private string RemoveUnnecessaryBcc(string bcc, string address)
        {
            // With no To or Cc to compare against, Bcc is returned unchanged.
            if (String.IsNullOrEmpty(address)) return bcc;

            try
            {
                string[] recipsNotBcc = address.Split(';');

                string[] recipsBcc = bcc.Split(';');

                System.Text.StringBuilder sbBcc = new System.Text.StringBuilder(100);

                foreach (string recipBcc in recipsBcc)
                {
                    bool notBcc = false;
                    foreach (string recipNotBcc in recipsNotBcc)
                    {
                        // This is a case-sensitive substring test, not equality. With Bcc
                        // "a@x;b@y" and To "A <a@x>", "a@x" is dropped and "b@y" remains. Empty
                        // Bcc entries are also dropped, since every string contains "".
                        if (recipNotBcc.Contains(recipBcc))
                        {
                            notBcc = true;
                            break;
                        }
                    }

                    if (!notBcc)
                    {
                        sbBcc.Append(recipBcc + ";");
                    }
                }

                return sbBcc.ToString().TrimEnd(';');
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("RemoveUnnecessaryBcc >> " + ex.ToString());
                // On any exception, such as a null bcc, the input is returned as it was.
                return bcc; //we can't fix it just do nothing, and return original value
            }
        }

        private string SerializeAttachments(List<MessageInfo.DiscoveryAttachmentInfo> attachments, long docseqid)
        {
            Dictionary<int, long> documentAtts = GetDocumentAttachments(docseqid);
            string attachmentDetail = string.Empty;
            AttachmentInfo attInfoList = new AttachmentInfo();
            foreach (MessageInfo.DiscoveryAttachmentInfo att in attachments)
            {
                // Attachments that the stored document has no id for are still listed, with id -1;
                // a null result from the serializer makes the caller fail the document.
                if (documentAtts.ContainsKey(att.Number))
                {
                    attInfoList.AddAttachment(att.LongFileName, att.Number, att.Size, documentAtts[att.Number]);
                }
                else
                {
                    attInfoList.AddAttachment(att.LongFileName, att.Number, att.Size, -1);
                }
            }

            return AttachmentInfo.SerializeXml(attInfoList);
        }

        private void TraceDebugInfo(string method, string txt)
        {
            // Writes only when debug output is enabled for this program, prefixed with the plugin
            // id and method name.
            if (_config.DebugPlugin[_programID])
            {
                System.Diagnostics.Trace.WriteLine(string.Format("JalvaTo >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
            }
        }
    }
}

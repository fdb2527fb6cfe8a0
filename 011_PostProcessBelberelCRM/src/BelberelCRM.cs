using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using BraroRo.Data;
using PAMPostProcessAssembly;
using ScriptAPI;


namespace PostProcessBelberelCRM
{
    public class BelberelCRM : ExchangePAMPostProcessBase
    {
        #region Fields
        /// <summary>
        /// Created lazily by the DB property on first use, from the config entries for _programID.
        /// </summary>
        DBBelberel _db;
        // In-memory cache of known mailbox DN
        static Dictionary<string, string> MailboxesByDN = new Dictionary<string, string>();
        // In-memory cache of known display names
        static Dictionary<string, string> MailboxesByDisplayName = new Dictionary<string, string>();

        #endregion

        #region Private DBBelberel
        private DBBelberel DB
        {
            get
            {
                // The check is not locked; concurrent first calls on one instance could each build
                // a DBBelberel, and the instances are interchangeable.
                if (_db == null)
                {
                    _db = new DBBelberel(_config.DebugPlugin[_programID],
                                         _config.dbType[_programID],
                                         _config.connString[_programID],
                                         _config.schema[_programID], _pluginId);
                }
                return _db;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Process the message reading each use case or action
        /// </summary>
        /// <param name="ppMsg">the message information</param>
        /// <param name="ppDoc">the document information</param>
        protected override ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            // Comprueba que no exista el mail en la base de datos.
            if (DB.IsUnique("EXPAM|" + ppMsg.DOCGUID))
            {
                // Insertamos en la tabla "ExPAMCrmEvent"
                ProcessResult result = InsIntoExPamCrmEvent(ppMsg, ppDoc);
                
                return result;
            }
            else
            {
                // A message already recorded is reported as FAILED rather than being inserted a
                // second time.
                return ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// Insert into the "ExPAMCrmEvent" table the data of the procesed email.
        /// </summary>
        /// <param name="ppMsg">A "SMessageInfo" which contains the email data.</param>
        /// <param name="ppDoc">A "PostProcessDocument" which contains the email document data.</param>
        protected ProcessResult InsIntoExPamCrmEvent(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            try
            {
                // Email addresses from HEADERS section
                string internetTo = string.Empty;
                string internetCc = string.Empty;
                string internetBcc = string.Empty;

                // Obtenemos los recipientes de "ppMsg.ContactsList"
                if (string.IsNullOrEmpty(ppMsg.InternetHeader))
                {
                    // Email Data -> Recipients
                    PrepareEmailAddresses(ppMsg.ContactsList, out internetTo, out internetCc, out internetBcc);
                }
                else
                {
                    // Email Data -> Recipients
                    internetTo = this.ParseAddressesFromInternetHeaders(ppMsg.InternetHeader, "to:");
                    internetCc = this.ParseAddressesFromInternetHeaders(ppMsg.InternetHeader, "cc:");
                }
                // Bcc is still empty when it is taken from the headers, so contact-list Bcc values
                // are kept and never overwritten.
                if (string.IsNullOrEmpty(internetBcc) && !string.IsNullOrEmpty(ppMsg.InternetHeader))
                {
                    internetBcc = this.ParseAddressesFromInternetHeaders(ppMsg.InternetHeader, "bcc:");
                }

                // Email Data -> Sender
                string internetFrom = ppMsg.SenderEmailAddress;
                // The address type is compared with exact case here, while PrepareEmailAddresses
                // upper-cases it first.
                if (ppMsg.SenderAddressType == "EX") // Exchange Address
                {
                    // If the DN is not in the mailbox table, the result is null, because no
                    // display name is passed; the header fallback below then applies.
                    internetFrom = GetEmailAddressFromMBXDN(ppMsg.SenderEmailAddress, null);
                    Trace.WriteLine(String.Format("PostProcessBelberel >> PostProcessPlugin [{0}] >> InsIntoExPamCrmEvent >> EX address found: {1} : {2}", _pluginId, internetFrom, ppMsg.SenderEmailAddress));
                }
                else if (ppMsg.SenderAddressType == "SMTP" && _config.DebugPlugin[_programID] == true) // SMTP Address
                {
                    Trace.WriteLine(String.Format("PostProcessBelberel >> PostProcessPlugin [{0}] >> InsIntoExPamCrmEvent >> SMTP address found: {1}", _pluginId, internetFrom));
                }

                // Try to get the 'FROM' from the 'Internet Headers'
                if (String.IsNullOrEmpty(internetFrom) || internetFrom.IndexOf('@') < 0)
                {
                    // Parse email from the 'Internet Headers'
                    if (!String.IsNullOrEmpty(ppMsg.InternetHeader))
                    {
                        Trace.WriteLine(String.Format("PostProcessBelberel >> PostProcessPlugin [{0}] >> InsIntoExPamCrmEvent >> Parsing InternetHeaders", _pluginId));

                        string data = null;
                        // Getting the 'FROM'
                        data = ParseAddressesFromInternetHeaders(ppMsg.InternetHeader, "from:");
                        // If there is no 'FROM' try 'Return-Path'
                        if (String.IsNullOrEmpty(data)) data = ParseAddressesFromInternetHeaders(ppMsg.InternetHeader, "return-path:");

                        internetFrom = data;
                        Trace.WriteLine(String.Format("PostProcessBelberel >> PostProcessPlugin [{0}] >> InsIntoExPamCrmEvent >> Sender found in InternetHeaders: {1}", _pluginId, internetFrom));
                    }
                }

                // Use the display name if sender is still unknown
                if (String.IsNullOrEmpty(internetFrom))
                {
                    Trace.WriteLine(String.Format("PostProcessBelberel >> PostProcessPlugin [{0}] >> InsIntoExPamCrmEvent >> Sender still unknown", _pluginId));
                    // As a last resort, the display name is stored as the sender even though it is
                    // not an address.
                    internetFrom = ppMsg.DisplayFrom;
                }

                // Email Data -> Reply to
                string replyTo = GetReplyToAddresses(ppMsg.ReplyTo, ppMsg.InternetHeader);

                // Insertamos en la tabla ExPAMCrmEvent los datos del mensaje
                //Si estuvieran vacíos los campos de texto los ponemos a ""
                if (ppMsg.Subject == null) ppMsg.Subject = string.Empty;
                if (internetFrom == null) internetFrom = string.Empty;
                if (replyTo == null) replyTo = string.Empty;
                if (internetTo == null) internetTo = string.Empty;
                if (internetBcc == null) internetBcc = string.Empty;
                if (internetCc == null) internetCc = string.Empty;
                if (ppMsg.MessageClass == null) ppMsg.MessageClass = string.Empty;
                if (ppMsg.TEXT == null) ppMsg.TEXT = string.Empty;
                if (ppMsg.HTML == null) ppMsg.HTML = string.Empty;

                DB.InsertIntoCRMEventStore(ppMsg, ppDoc, internetFrom, internetTo, internetCc, internetBcc, replyTo);

                if (_config.DebugPlugin[_programID] == true)
                {
                    // Writing to the Output Window of Microsoft Visual Studio ...
                    Trace.WriteLine("PostProcessBelberel >> PostProcessPlugin [" + _pluginId + "] >> InitInsertIntoExPamCrmEvent >> Email Data (" + ppDoc.DocSeqId + ") inserted to the 'ExPAMCrmEvent' table !");
                }
                return ProcessResult.OK;
            }
            catch (Exception ex)
            {
                // Any failure, including one from the database, is logged and turned into FAILED, so
                // no exception reaches the caller.
                string txt = "PostProcessBelberel >> PostProcessPlugin >> InsIntoExPamCrmEvent >> Exception :";
                TraceError(txt, ex);
                return ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// Gets email address for mailbox DN
        /// </summary>
        /// <param name="mailboxDN">Exchange mailbox DN or SMTP address</param>
        /// <returns>SMTP address</returns>
        /// <example>
        /// From: /O=MyCompany/OU=First Administrative Group/CN=Recipients/CN=Fred Flintstone (/O=MyCompany/OU=First Administrative Group/CN=Recipients/CN=fflinstone)
        /// To: fflinstone@mycompany.example
        /// </example>
        protected string GetEmailAddressFromMBXDN(string inputMailboxDN, string displayName)
        {
            string mailboxDN = inputMailboxDN;
            string result = displayName;

            // Exchange 2000/2003  recipientDNs have a user friendly DN after the recipient, i.e
            // /O=MyCompany/OU=First Administrative Group/CN=Recipients/CN=Fred Flintstone (/O=MyCompany/OU=First Administrative Group/CN=Recipients/CN=fflinstone)
            int pos = mailboxDN.IndexOf(" (/O=", StringComparison.InvariantCultureIgnoreCase);
            if (pos > 0)
            {
                // Remove the user friendly DN, i.e we arrive at this
                // /O=MyCompany/OU=First Administrative Group/CN=Recipients/CN=Fred Flintstone
                mailboxDN = mailboxDN.Substring(0, pos).Trim();
            }

            lock (MailboxesByDN)
            {
                // The cache key keeps its original case, but the database lookup is not
                // case-sensitive, so DNs that differ only in case are looked up separately.
                if (MailboxesByDN.ContainsKey(mailboxDN))
                {
                    result = MailboxesByDN[mailboxDN] ?? displayName;
                }
                else
                {
                    result = DB.FindEmailAddressToMailboxDN(mailboxDN.ToLower());
                    // A miss is cached too, so a DN missing from the table is not looked up again
                    // until the process restarts; each call falls back to its own display name.
                    MailboxesByDN[mailboxDN] = result;

                    if (result == null)
                    {
                        result = displayName;
                    }
                }
            }

            return result;
        }

        protected string GetEmailAddressFromDisplayName(string displayName)
        {
            // Lookup, caching and a miss all use the trimmed name.
            displayName = displayName.Trim();
            string result = displayName;

            lock (MailboxesByDisplayName)
            {
                if (MailboxesByDisplayName.ContainsKey(displayName))
                {
                    result = MailboxesByDisplayName[displayName];
                }
                else
                {
                    result = DB.FindEmailAddressToDisplayName(displayName);
                    // Only hits are cached, so an unknown name queries the database every time.
                    if (!String.IsNullOrEmpty(result))
                    {
                        MailboxesByDisplayName[displayName] = result;
                    }

                    if (result == null)
                    {
                        result = displayName;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Getting email senders and receipts
        /// </summary>
        /// <param name="recipients">Contact list</param>
        /// <param name="addrTo">Recipients</param>
        /// <param name="addrCc">Carbon Copy</param>
        /// <param name="addrBcc">Blind Carbon Copy</param>
        private void PrepareEmailAddresses(List<SContactInfo> recipients, out string addrTo, out string addrCc, out string addrBcc)
        {
            StringBuilder rcpTo = new StringBuilder(1000);
            StringBuilder rcpCc = new StringBuilder(100);
            StringBuilder rcpBcc = new StringBuilder(100);

            // The list must not be null. contact.Email is read before the null check, so a null
            // entry throws there anyway.
            foreach (SContactInfo contact in recipients)
            {
                string address = contact.Email;

                if (contact != null)
                {
                    // Get SMTP for Exchange Address
                    if (contact.AddressType != null && contact.AddressType.ToUpper() == "EX")
                        address = GetEmailAddressFromMBXDN(contact.Email, contact.DisplayName);
                }

                // TO, CC, BCC
                switch (contact.Type)
                {
                    //To
                    case CdoRecipientType.MAPI_TO:
                    // The originator is added to the To list along with the main recipients. Other
                    // recipient types are dropped.
                    case CdoRecipientType.Originator:
                        if (rcpTo.Length > 0) { rcpTo.Append(";"); }
                        rcpTo.Append(address);
                        break;
                    //CC
                    case CdoRecipientType.CC:
                        if (rcpCc.Length > 0) { rcpCc.Append(";"); }
                        rcpCc.Append(address);
                        break;
                    //BCC
                    case CdoRecipientType.BCC:
                        if (rcpBcc.Length > 0) { rcpBcc.Append(";"); }
                        rcpBcc.Append(address);
                        break;
                }
            }

            addrTo = rcpTo.ToString();
            addrCc = rcpCc.ToString();
            addrBcc = rcpBcc.ToString();
        }

        /// <summary>
        /// Parse the "replyTo" addresses from the "ppMsg.InternetHeader" or "ppMsg.ReplyTo"
        /// </summary>
        /// <param name="replyTo">The replyTo addresses.</param>
        private string GetReplyToAddresses(string replyTo, string internetHeader)
        {
            StringBuilder sb = new StringBuilder(100);

            // A Reply-To header takes precedence; ppMsg.ReplyTo is used only when the header is
            // missing or empty.
            if (!String.IsNullOrEmpty(internetHeader))
            {
                string addresses = ParseAddressesFromInternetHeaders(internetHeader, "reply-to:");
                if (!string.IsNullOrEmpty(addresses))
                {
                    return addresses;
                }
            }
            if (!String.IsNullOrEmpty(replyTo))
            {
                foreach (string data in replyTo.Split(';'))
                {
                    if (sb.Length > 0) { sb.Append(";"); }
                    // Each name has its surrounding quotes removed and is resolved to an address,
                    // or kept as it is if unknown. For example, "\"Ann\";Bob" gives
                    // "ann-address;Bob" when only Ann is found.
                    sb.Append(GetEmailAddressFromDisplayName(data.Trim('"')));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// headerName must be lower case and end with ':', because it is matched against the
        /// lower-cased line. Only the first matching header is used.
        /// </summary>
        private string ParseAddressesFromInternetHeaders(string transportHeaders, string headerName)
        {
            StringBuilder buffer = new StringBuilder();

            string data = null;
            StringReader reader = new StringReader(transportHeaders);
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }
                // The match is a prefix match, so "to:" does not match a "reply-to:" line, but it
                // would match any header whose name starts with "to:".
                if (line.ToLower().StartsWith(headerName))
                {
                    // Remove the header part up to the first ':'
                    int pos = line.IndexOf(":");
                    data = line.Substring(pos + 1).Trim();

                    for (; ; )
                    {
                        // A header may be line wrapped with
                        // whitespace characters, so strip these
                        // out and substitute with a single space
                        string transformedLine = reader.ReadLine();

                        // Check for end of reader
                        if (string.IsNullOrEmpty(transformedLine))
                        {
                            break;
                        }
                        // Line continues if it start with a space or horizontal tab character
                        switch (transformedLine[0])
                        {
                            case '\t':
                            case ' ':
                                data += " " + transformedLine.TrimStart(' ', '\t');
                                continue;
                        }
                        // If a line does not continue the header, it is consumed anyway, but that
                        // is harmless because the outer loop stops right after.
                        break;
                    }
                    break;
                }
            }

            // Strip out any names
            if (data != null)
            {
                // Splitting on ',' breaks a quoted name that contains a comma into parts; each
                // part still goes through StripEmailAddress.
                foreach (string entry in data.Split(','))
                {
                    string address = entry.Trim();
                    if (address.Length > 0)
                    {
                        // Leaves just a email address
                        address = this.StripEmailAddress(address);
                        buffer.Append(address);
                        buffer.Append(';');
                    }
                }
            }
            // The result is joined with ';' and has no trailing ';'. An empty string means the
            // header was absent or held no addresses.
            return buffer.ToString().TrimEnd(';');
        }

        private string StripEmailAddress(string input)
        {
            // Process string of format "Jane Doe" <jane.doe@mail.example>
            int pos = input.IndexOf("<");
            if (pos >= 0)
            {
                // Strip out '<'
                string output = input.Substring(pos + 1);

                // Strip out '>'
                pos = output.IndexOf(">");
                // If there is no '>', everything after '<' is returned.
                if (pos > 0)
                {
                    output = output.Substring(0, pos);
                }

                return output;
            }
            return input;
        }

        #endregion
    }
}

/*
 * Turns a stored message, fetched by document id through COM components, into a
 * DiscoveryMessageInfo that holds its header fields, bodies, attachment list and recipient list.
 * DiscoveryMessageParser.AnalyseDocument writes the message out to a file, reads it, and decides
 * from one message property or the internet header whether it is a journal report. Ordinary
 * messages are copied straight through ReadFromExtern. Journal reports are re-read by
 * AnalyseJournalMessage, which takes recipients from the outer message and merges them with
 * addresses that ParseRecipients finds in the report's text body. The COM objects are released in
 * finally blocks, the temporary file is deleted when analysis ends, and failures are logged and
 * return null.
 */
using System.IO;
using PAMEXHANDLERLib;
using EXCHANGEPAMATTACHMENTLib;

namespace JalvaTo.MessageInfo
{
    /// <summary>
    /// Read-only record of one attachment's number, method, size and names, filled once from the
    /// COM attachment record in ReadFromExtern and never changed afterwards.
    /// </summary>
    internal sealed class DiscoveryAttachmentInfo
    {
        int _method;
        int _number;
        int _size;

        string _extension = string.Empty;
        string _fileName = string.Empty;
        string _longFileName = string.Empty;


        public DiscoveryAttachmentInfo(int number, int method, int size, string ext, string name, string longName)
        {
            _number = number;
            _method = method;
            _size = size;
            _extension = ext;
            _fileName = name;
            _longFileName = longName;
        }

        public string Extension
        {
            get
            {
                return _extension;
            }
        }
        public string FileName
        {
            get
            {
                return _fileName;
            }
        }
        public string LongFileName
        {
            get
            {
                return _longFileName;
            }
        }
        public int Number
        {
            get
            {
                return _number;
            }
        }
        public int Method
        {
            get
            {
                return _method;
            }
        }
        public int Size
        {
            get
            {
                return _size;
            }
        }
    }
    /// <summary>
    /// One recipient. It is either copied from the COM recipient records, with an empty
    /// ExpandedAddress, or built by ParseRecipients from a journal body. Type, DisplayName, Email
    /// and ExpandedAddress have setters so the journal merge can adjust entries; the parser uses
    /// Type values 1, 2 and 3 and -1, which line up with RecipientType.
    /// </summary>
    public class DiscoveryContactInfo
    {
        int _type;          //From, To, Cc, Bcc
        int _displayType;
        string _addressType = string.Empty;
        string _displayName = string.Empty;
        string _email = string.Empty;
        string _expandedAddress = string.Empty;

        public DiscoveryContactInfo(string addressType, string displayName, string email, int type, int displayType, string expandedAddress)
        {
            _addressType = addressType;
            _displayName = displayName;
            _email = email;
            _type = type;
            _displayType = displayType;
            _expandedAddress = expandedAddress;
        }

        public string AddressType
        {
            get
            {
                return _addressType;
            }
        }
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }
        public int Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        public int DisplayType
        {
            get
            {
                return _displayType;
            }
        }
        public string ExpandedAddress
        {
            get
            {
                return _expandedAddress;
            }
            set
            {
                _expandedAddress = value;
            }
        }
    }

    /// <summary>
    /// Flat holder of one message's fields. AttachmentsList and ContactsList stay null until
    /// ReadFromExtern has run, so it must be called before either list is used. Journal state
    /// changes only through SetJournalMessage.
    /// </summary>
    internal sealed class DiscoveryMessageInfo
    {
        int _action;
        System.DateTime _actionDate;
        string _entryID;
        bool _hasAttachment;
        string _htmlBody;
        string _textBody;
        int _messageFlags;
        int _messageSize;
        int _messageStatus;
        System.DateTime _modifiedDate;
        System.DateTime _receivedDate;
        System.DateTime _sentDate;
        string _internetHeader;

        string _docguid = string.Empty;
        string _subject = string.Empty;
        string _contentClass = string.Empty;
        string _displayBcc = string.Empty;
        string _displayCc = string.Empty;
        string _displayFrom = string.Empty;
        string _displayTo = string.Empty;
        string _replyTo = string.Empty;
        /// <summary>
        /// Starts at 1 and is overwritten by ReadFromExtern.
        /// </summary>
        int _importance = 1;
        string _messageClass = string.Empty;
        string _senderAddressType = string.Empty;
        string _senderEmailAddress = string.Empty;

        System.Collections.Generic.List<DiscoveryAttachmentInfo> _attachmentsList;
        System.Collections.Generic.List<DiscoveryContactInfo> _recipientsList;

        /// <summary>
        /// Stays false unless SetJournalMessage is called, and the same call fills _envelopeBody.
        /// </summary>
        private bool _isJournalMessage;
        private string _envelopeBody;

        public DiscoveryMessageInfo(string docguid)
        {
            _docguid = docguid;
        }

        /// <summary>
        /// Converts a COM date value to DateTime and never throws: any conversion failure is traced
        /// and yields DateTime.MinValue.
        /// </summary>
        private System.DateTime GetDateTimeFromVariant(object comDate)
        {
            try
            {
                System.DateTime result = System.Convert.ToDateTime(comDate);
                // A null converts to DateTime.MinValue above and is returned as MinValue here.
                // DBNull makes the conversion throw, so it reaches the catch and also ends as
                // MinValue.
                if (((null == comDate)
                    || (comDate == System.DBNull.Value)))
                {
                    return System.DateTime.MinValue;
                }
                // Dates before 1800 are raised to 1 January 1800; for example, a date in 1700
                // comes back as 1800-01-01.
                if (result.Year < 1800)
                {
                    result = new System.DateTime(1800, 1, 1);
                }
                return result;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("MessageInfo >> GetDateTimeFromVariant >> Exception >> " + e.ToString());
                return System.DateTime.MinValue;
            }
        }

        /// <summary>
        /// Copies every field from the COM message object. Both lists are recreated on each call,
        /// so a repeated call replaces attachments and recipients instead of adding to them. Any
        /// exception is logged and swallowed, which leaves the fields read so far in place and the
        /// rest at their previous values.
        /// </summary>
        public void ReadFromExtern(EXCHANGEPAMATTACHMENTLib.MsgInfo info)
        {
            try
            {
                _attachmentsList = new System.Collections.Generic.List<DiscoveryAttachmentInfo>();
                _recipientsList = new System.Collections.Generic.List<DiscoveryContactInfo>();

                _subject = info.Subject;
                _action = info.Action;
                _actionDate = this.GetDateTimeFromVariant(info.ActionDate);
                _contentClass = info.ContentClass;
                _displayBcc = info.DisplayBcc;
                _displayCc = info.DisplayCc;
                _displayFrom = info.DisplayFrom;
                _displayTo = info.DisplayTo;
                _replyTo = info.ReplyTo;
                _entryID = info.EntryID;
                // Any nonzero flag counts as having attachments.
                _hasAttachment = info.HasAttachment != 0 ? true : false;
                _htmlBody = info.HTMLBody;
                _textBody = info.TextBody;
                _importance = info.Importance;
                _messageClass = info.MessageClass;
                _messageFlags = info.MessageFlags;
                _messageSize = info.MessageSize;
                _messageStatus = info.MessageStatus;
                _modifiedDate = this.GetDateTimeFromVariant(info.ModifiedDate);
                _receivedDate = this.GetDateTimeFromVariant(info.ReceivedDate);
                _sentDate = this.GetDateTimeFromVariant(info.SentDate);
                _senderAddressType = info.SenderAddressType;
                _senderEmailAddress = info.SenderEmailAddress;

                // Attachments
                {
                    // Indexes run from 0 to count minus 1; a zero count leaves the list empty.
                    int attachmentCount = info.AttachmentCount();
                    for (int idx = 0; idx < attachmentCount; idx++)
                    {
                        EXCHANGEPAMATTACHMENTLib.structAttachmentInfo attInfo = info.GetAttachmentByIndex(idx);
                        DiscoveryAttachmentInfo attachmentInfo = new DiscoveryAttachmentInfo(attInfo.lNumber, attInfo.lMethod, attInfo.lSize,
                            attInfo.bsExtension, attInfo.bsFileName, attInfo.bsLongFileName);
                        _attachmentsList.Add(attachmentInfo);
                    }
                }
                // Contacts
                {
                    int recipientCount = info.RecipientCount();
                    for (int idx = 0; idx < recipientCount; idx++)
                    {
                        EXCHANGEPAMATTACHMENTLib.structContactInfo contactInfo = info.GetRecipientByIndex(idx);
                        // COM recipients get an empty ExpandedAddress; only journal body parsing
                        // fills that value.
                        DiscoveryContactInfo recipientInfo = new DiscoveryContactInfo(contactInfo.bsAddressType, contactInfo.bsDisplayName, contactInfo.bsEmail,
                            contactInfo.lType, contactInfo.lDisplayType, string.Empty);
                        _recipientsList.Add(recipientInfo);
                    }
                }

                // The header is looked up under the first tag and, only when that returns null,
                // under the second. If both return null, _internetHeader keeps its previous value,
                // which is null on a new object.
                object internetHeader = info.GetPropertyByName("007D001F");
                if (internetHeader == null)
                {
                    object ansiInternetHeader = info.GetPropertyByName("007D001E");
                    if (ansiInternetHeader != null)
                    {
                        _internetHeader = ansiInternetHeader.ToString();
                    }
                }
                else
                {
                    _internetHeader = internetHeader.ToString();
                }


            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("MessageInfo >> ReadFromExtern >> " + e.ToString());
                // The failure goes both to the trace output and to the shared post-process log.
                PAMPostProcessAssembly.PostProcessBase.Log.Error("DiscoveryMessageInfo >> ReadFromExtern", e);
            }
        }

        public string DOCGUID
        {
            get { return _docguid; }
        }
        public string Subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = value;
            }
        }

        public string ContentClass
        {
            get
            {
                return _contentClass;
            }
            set
            {
                _contentClass = value;
            }
        }
        public string MessageClass
        {
            get
            {
                return _messageClass;
            }
            set
            {
                _messageClass = value;
            }
        }
        public string DisplayBcc
        {
            get
            {
                return _displayBcc;
            }
            set
            {
                _displayBcc = value;
            }
        }
        public string DisplayCc
        {
            get
            {
                return _displayCc;
            }
            set
            {
                _displayCc = value;
            }
        }
        public string DisplayFrom
        {
            get
            {
                return _displayFrom;
            }
            set
            {
                _displayFrom = value;
            }
        }

        public string DisplayTo
        {
            get
            {
                return _displayTo;
            }
            set
            {
                _displayTo = value;
            }
        }

        public string ReplyTo
        {
            get
            {
                return _replyTo;
            }
            set
            {
                _replyTo = value;
            }
        }
        public string ENTRYID
        {
            get
            {
                return _entryID;
            }
            set
            {
                _entryID = value;
            }
        }
        public string HTML
        {
            get
            {
                return _htmlBody;
            }
            set
            {
                _htmlBody = value;
            }
        }
        public string TEXT
        {
            get
            {
                return _textBody;
            }
            set
            {
                _textBody = value;
            }
        }
        public string SenderAddressType
        {
            get
            {
                return _senderAddressType;
            }
            set
            {
                _senderAddressType = value;
            }
        }
        public string SenderEmailAddress
        {
            get
            {
                return _senderEmailAddress;
            }
            set
            {
                _senderEmailAddress = value;
            }
        }
        public int Action
        {
            get
            {
                return _action;
            }
            set
            {
                _action = value;
            }
        }
        public int Importance
        {
            get
            {
                return _importance;
            }
            set
            {
                _importance = value;
            }
        }
        public int MessageFlags
        {
            get { return _messageFlags; }
            set { _messageFlags = value; }
        }
        public int MessageSize
        {
            get
            {
                return _messageSize;
            }
            set
            {
                _messageSize = value;
            }
        }
        public int MessageStatus
        {
            get
            {
                return _messageStatus;
            }
            set
            {
                _messageStatus = value;
            }
        }
        public System.DateTime ModifiedDate
        {
            get
            {
                return _modifiedDate;
            }
            set
            {
                _modifiedDate = value;
            }
        }
        public System.DateTime ReceivedDate
        {
            get
            {
                return _receivedDate;
            }
            set
            {
                _receivedDate = value;
            }
        }
        public System.DateTime SentDate
        {
            get
            {
                return _sentDate;
            }
            set
            {
                _sentDate = value;
            }
        }
        public System.DateTime ActionDate
        {
            get
            {
                return _actionDate;
            }
            set
            {
                _actionDate = value;
            }
        }
        public System.Collections.Generic.List<DiscoveryAttachmentInfo> AttachmentsList
        {
            get
            {
                return _attachmentsList;
            }
        }
        public System.Collections.Generic.List<DiscoveryContactInfo> ContactsList
        {
            get
            {
                return _recipientsList;
            }
        }
        public string InternetHeader
        {
            get
            {
                return _internetHeader;
            }
        }
        public bool IsJournalMessage
        {
            get
            {
                return _isJournalMessage;
            }
        }
        public string EnvelopeBody
        {
            get
            {
                return _envelopeBody;
            }
        }
        /// <summary>
        /// Prefers the HTML body and falls back to the text body. It returns an empty string, never
        /// null, when both are null or empty.
        /// </summary>
        public string BodyText
        {
            get
            {
                string retBody = string.Empty;
                if (string.IsNullOrEmpty(_htmlBody))
                {
                    if (string.IsNullOrEmpty(_textBody) == false)
                    {
                        retBody = _textBody;
                    }
                }
                else
                {
                    retBody = _htmlBody;
                }
                return retBody;
            }
        }

        /// <summary>
        /// AnalyseDocument calls this after a successful journal analysis and passes the outer
        /// message's text body, which is the same text ParseRecipients read.
        /// </summary>
        public void SetJournalMessage(string body)
        {
            _isJournalMessage = true;
            _envelopeBody = body;
        }
    }

    /// <summary>
    /// Holds no state; each AnalyseDocument call creates and releases its own COM objects.
    /// </summary>
    internal sealed class DiscoveryMessageParser
    {
        public DiscoveryMessageParser()
        {
        }

        /// <summary>
        /// Reads recipient addresses from a journal report body and sets envelopeType. The value is
        /// 1 when the per-line layout is found. It stays 0 for an empty body, for a body with no
        /// marker, and for the "Recipients:" block layout. An empty list is returned in the first
        /// two cases.
        /// </summary>
        private System.Collections.Generic.List<DiscoveryContactInfo> ParseRecipients(string body, ref int envelopeType)
        {
            envelopeType = 0;       //Undefinied

            System.Collections.Generic.List<DiscoveryContactInfo> retContainer = new System.Collections.Generic.List<DiscoveryContactInfo>();
            if (string.IsNullOrEmpty(body))
            {
                return retContainer;
            }

            // The per-line layout is chosen when any of the four markers appears anywhere in the
            // body, not only at a line start; the StartsWith checks below then decide which lines
            // are used.
            if ((body.IndexOf("Recipient:") != -1) || (body.IndexOf("To:") != -1)
                || (body.IndexOf("Cc:") != -1) || (body.IndexOf("Bcc:") != -1))
            {
                envelopeType = 1;           //SMTP
                StringReader reader = new StringReader(body);
                string line = null;
                do
                {
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        string token = null;
                        int recipientType = -1;
                        if (line.StartsWith("Recipient:"))
                        {
                            // 10 is the length of "Recipient:". These entries keep Type -1, and
                            // it is resolved later from the message recipients.
                            token = line.Substring(10);
                        }
                        else
                        {
                            // These checks are separate ifs, but a line can start with only one of
                            // the three prefixes, so at most one sets token and type.
                            if (line.StartsWith("To:"))
                            {
                                token = line.Substring(3);
                                recipientType = 1;
                            }
                            if (line.StartsWith("Cc:"))
                            {
                                token = line.Substring(3);
                                recipientType = 2;
                            }
                            if (line.StartsWith("Bcc:"))
                            {
                                token = line.Substring(4);
                                recipientType = 3;
                            }
                        }
                        // Lines without a marker leave token null and are skipped.
                        if (token != null)
                        {
                            string expandedAddress = string.Empty;
                            string mailAndName = token.Trim();
                            // An ", Expanded:" suffix is looked for first and ", Forwarded:" only
                            // if it is absent. Example: "To: a, Expanded: b" yields DisplayName
                            // and Email "a", ExpandedAddress "b" and Type 1.
                            int idx = mailAndName.IndexOf(", Expanded:");
                            if (idx < 0)
                            {
                                idx = mailAndName.IndexOf(", Forwarded:");
                            }
                            if (idx >= 0)
                            {
                                mailAndName = mailAndName.Substring(0, idx);
                                expandedAddress = token.Substring(idx);
                                expandedAddress = expandedAddress.Substring(expandedAddress.IndexOf(":") + 1);
                                expandedAddress = expandedAddress.Trim();
                            }
                            // The address text fills both Email and DisplayName; the journal merge
                            // later replaces DisplayName with the name from the matching message
                            // recipient.
                            DiscoveryContactInfo recipientInfo = new DiscoveryContactInfo("SMTP", mailAndName, mailAndName,
                                recipientType, 0, expandedAddress);
                            retContainer.Add(recipientInfo);
                        }
                    }
                }
                while (line != null);
            }
            else if (body.IndexOf("Recipients:") >= 0)
            {
                // Everything before the first "Recipients:" is dropped, and the ReadLine below
                // consumes the line that holds the marker, so matching starts with the following
                // line.
                body = body.Remove(0, body.IndexOf("Recipients:"));

                StringReader reader = new StringReader(body);
                string line = reader.ReadLine();
                string recipientLine = string.Empty;

                // A line such as "N" <smtp:M> yields name N and mail M. Lines without both a
                // quoted part and an <smtp:...> part do not match and are skipped.
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(".*\"(?<name>.*)\".*<smtp:(?<mail>.*)>.*");
                while ((recipientLine = reader.ReadLine()) != null)
                {
                    System.Text.RegularExpressions.Match searchPattern = re.Match(recipientLine);
                    if (searchPattern.Success == true)
                    {
                        DiscoveryContactInfo recipientInfo = new DiscoveryContactInfo("SMTP", searchPattern.Groups["name"].Value, searchPattern.Groups["mail"].Value,
                            0, 0, string.Empty);

                        // An entry is skipped when one already in the list has the same email and
                        // display name, compared case-insensitively. Every entry in this layout
                        // has Type 0.
                        bool bAdd = true;
                        foreach (DiscoveryContactInfo oldRecipient in retContainer)
                        {
                            if (string.Compare(oldRecipient.Email, recipientInfo.Email, true) == 0
                                && string.Compare(oldRecipient.DisplayName, recipientInfo.DisplayName, true) == 0)
                            {
                                bAdd = false;
                                break;
                            }
                        }
                        if (bAdd != false)
                        {
                            retContainer.Add(recipientInfo);
                        }
                    }
                }
            }
            else
            {
                return retContainer;
            }

            return retContainer;
        }

        /// <summary>
        /// Re-reads the journal message file as a message of its own, replaces that message's
        /// recipients with those of the outer message msgInfo, and then merges the recipients
        /// parsed from the report body. The outer msgInfo belongs to the caller and is not released
        /// here. It returns null after logging any failure.
        /// </summary>
        private DiscoveryMessageInfo AnalyseJournalMessage(string docguid, string msgPath, string body ,EXCHANGEPAMATTACHMENTLib.MsgInfo msgInfo)
        {
            EXCHANGEPAMATTACHMENTLib.MsgReader msgReader = null;
            EXCHANGEPAMATTACHMENTLib.MsgInfo info = null;
            try
            {
                msgReader = new EXCHANGEPAMATTACHMENTLib.MsgReaderClass();
                // This opens the same file path again, so the file must still exist;
                // AnalyseDocument deletes it only in its finally, after this method has returned.
                info = (EXCHANGEPAMATTACHMENTLib.MsgInfo)msgReader.ReadMessage(msgPath, 7);
                // The received date comes from the outer message, not from the re-read one.
                info.ReceivedDate = msgInfo.ReceivedDate;

                DiscoveryMessageInfo retInfo = new DiscoveryMessageInfo(docguid);
                retInfo.ReadFromExtern(info);

                // Recipients from the re-read are discarded; the list is rebuilt from the outer
                // message below.
                retInfo.ContactsList.Clear();

                int count = msgInfo.RecipientCount();
                for (int idx = 0; idx < count; idx++)
                {
                    EXCHANGEPAMATTACHMENTLib.structContactInfo contactInfo = msgInfo.GetRecipientByIndex(idx);
                    DiscoveryContactInfo recipientInfo = new DiscoveryContactInfo(contactInfo.bsAddressType, contactInfo.bsDisplayName, contactInfo.bsEmail,
                        contactInfo.lType, contactInfo.lDisplayType, string.Empty);
                    retInfo.ContactsList.Add(recipientInfo);
                }

                int envelopeType = 0;
                System.Collections.Generic.List<DiscoveryContactInfo> parsedRecipients = ParseRecipients(body, ref envelopeType);
                // Parsed entries that match an outer recipient by email, case-insensitively, are
                // removed, one per recipient, and the rest are added as Bcc. Example: outer
                // recipients {a}, parsed {a, b}: b is added with Type 3.
                if (envelopeType == 0)
                {
                    //Undefined
                    foreach (DiscoveryContactInfo jrecipient in retInfo.ContactsList)
                    {
                        DiscoveryContactInfo recipient = null;
                        //Test, if jrecipient is known in body text (use for eliminate double entries)
                        foreach (DiscoveryContactInfo eRecipient in parsedRecipients)
                        {
                            if (string.Compare(eRecipient.Email, jrecipient.Email, true) == 0)
                            {
                                recipient = eRecipient;
                                break;
                            }
                        }
                        if (recipient != null)
                        {
                            parsedRecipients.Remove(recipient);
                        }
                    }

                    //Add all to recipients that are not double
                    //Copyto to Bcc (unknown)
                    foreach (DiscoveryContactInfo recipient in parsedRecipients)
                    {
                        recipient.Type = 3;     //Bcc
                        retInfo.ContactsList.Add(recipient);
                    }
                }
                else if (envelopeType == 1)
                {//=== SMTP as originator (new method)
                    // First pass: every parsed entry whose email matches an outer recipient takes
                    // that recipient's display name, and also its type if the entry still has Type
                    // -1.
                    foreach (DiscoveryContactInfo jrecipient in retInfo.ContactsList)
                    {
                        foreach (DiscoveryContactInfo eRecipient in parsedRecipients)
                        {
                            if (string.Compare(eRecipient.Email, jrecipient.Email, true) == 0)
                            {
                                if (eRecipient.Type == -1)
                                {
                                    //in journal message recipient bodyTxt Must be to,cc,bcc
                                    eRecipient.Type = jrecipient.Type;
                                }
                                eRecipient.DisplayName = jrecipient.DisplayName;
                            }
                        }
                    }

                    //Add all to recipients that are not double
                    foreach (DiscoveryContactInfo jrecipient in retInfo.ContactsList)
                    {
                        DiscoveryContactInfo recipient = null;
                        //Test, if jrecipient is known in body text (use for eliminate double entries)
                        foreach (DiscoveryContactInfo eRecipient in parsedRecipients)
                        {
                            if (string.Compare(eRecipient.Email, jrecipient.Email, true) == 0)
                            {
                                recipient = eRecipient;
                                break;
                            }
                        }
                        if (recipient != null)
                        {
                            parsedRecipients.Remove(recipient);
                        }
                    }

                    //Add all (rest) to recipients that are not double
                    foreach (DiscoveryContactInfo eRecipient in parsedRecipients)
                    {
                        retInfo.ContactsList.Add(eRecipient);
                    }
                }
                else
                {
                    //unknown
                }
                return retInfo;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("DiscoveryMessageParser >> AnalyseJournal >> " + e.ToString());
                PAMPostProcessAssembly.PostProcessBase.Log.Error("DiscoveryMessageParser >> AnalyseJournal", e);
                return null;
            }
            finally
            {
                // Release the objects.
                if (msgReader != null)
                {
                    // Only the reader and the re-read message created here are released; the
                    // caller's msgInfo is left alone.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(msgReader);
                    msgReader = null;
                }
                if (info != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(info);
                    info = null;
                }
            }
        }

        /// <summary>
        /// Fetches the message file for docguid, reads it, and returns either a journal analysis or
        /// a plain copy of the message fields. It returns null on any failure, after logging. The
        /// finally block releases every COM object created and deletes the file.
        /// </summary>
        public DiscoveryMessageInfo AnalyseDocument(string docguid)
        {
            PAMEXHANDLERLib.AspHandlerClass handler = null;
            EXCHANGEPAMATTACHMENTLib.MsgReaderClass msgReader = null;
            EXCHANGEPAMATTACHMENTLib.MsgInfo info = null;
            object infoObj = null;
            string msgFile = null;
            try
            {
                //retrieve MSG file
                handler = new PAMEXHANDLERLib.AspHandlerClass();
                // The handler writes the message to a file and returns its path, which the finally
                // block deletes.
                msgFile = handler.GetMSGFileOnly(docguid, 0, 0, string.Empty);

                msgReader = new EXCHANGEPAMATTACHMENTLib.MsgReaderClass();
                infoObj = msgReader.ReadMessage(msgFile, 1);
                // If the cast fails, info stays null and FindJournalProperty below throws; the
                // outer catch then logs the error and returns null.
                try
                {
                    info = (EXCHANGEPAMATTACHMENTLib.MsgInfo)infoObj;
                }
                catch (System.Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Analyse >> Error reading MsgInfo >> " + e.ToString());
                }
                bool isJournalMessage = false;
                //Are we really working on a journal Message?

                string journalProperty = FindJournalProperty(info);
                // The property value is upper-cased first, so the comparison ignores case.
                if ((journalProperty != null) && (journalProperty.ToUpper() == "EXJOURNALREPORT"))
                {
                    isJournalMessage = true;
                }
                if (isJournalMessage == false)
                {
                    string internetHeader = FindInternetHeader(info);
                    // The header is checked only when the property test fails; a substring match
                    // anywhere in the header is enough.
                    if ((internetHeader != null) && (internetHeader.Contains("X-MS-Journal-Report:")))
                    {
                        isJournalMessage = true;
                    }
                }
                if (isJournalMessage == true)
                {
                    // The outer message's text body is used as the report body, and the outer
                    // message itself supplies the recipients and the received date.
                    DiscoveryMessageInfo retInfo = AnalyseJournalMessage(docguid, msgFile, info.TextBody, info);
                    if (retInfo != null)
                    {
                        // A null result from the journal analysis is returned as is, without
                        // journal state.
                        retInfo.SetJournalMessage(info.TextBody);
                    }
                    return retInfo;
                }
                else
                {
                    DiscoveryMessageInfo retInfo = new DiscoveryMessageInfo(docguid);
                    retInfo.ReadFromExtern(info);
                    return retInfo;
                }

            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("DiscoveryMessageParser >> " + e.ToString());
                PAMPostProcessAssembly.PostProcessBase.Log.Error("DiscoveryMessageParser >> AnalyseDocument", e);
                return null;
            }
            finally
            {
                if (handler != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(handler);
                    handler = null;
                }
                if (msgReader != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(msgReader);
                    msgReader = null;
                }
                if (info != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(info);
                    info = null;
                }
                // The file is deleted last, after the journal re-read that also opens it has
                // finished.
                if (msgFile != null)
                {
                    System.IO.File.Delete(msgFile);
                    msgFile = null;
                }
            }
        }

        /// <summary>
        /// Uses the same two-tag lookup as ReadFromExtern and returns null when neither tag yields
        /// a value.
        /// </summary>
        private string FindInternetHeader(EXCHANGEPAMATTACHMENTLib.MsgInfo info)
        {
            string internetHeaders = null;
            object internetHeader = info.GetPropertyByName("007D001F");
            if (internetHeader == null)
            {
                object ansiInternetHeader = info.GetPropertyByName("007D001E");
                if (ansiInternetHeader != null)
                {
                    internetHeaders = ansiInternetHeader.ToString();
                }
            }
            else
            {
                internetHeaders = internetHeader.ToString();
            }

            return internetHeaders;
        }

        /// <summary>
        /// Returns the property read under the first tag, or under the second when the first yields
        /// null, or null when neither does.
        /// </summary>
        private string FindJournalProperty(EXCHANGEPAMATTACHMENTLib.MsgInfo info)
        {
            string retProperty = null;
            object messageClass = info.GetPropertyByName("0008001F");
            if (messageClass == null)
            {
                object ansiMessageClass = info.GetPropertyByName("0008001E");
                if (ansiMessageClass != null)
                {
                    retProperty = ansiMessageClass.ToString();
                }
            }
            else
            {
                retProperty = messageClass.ToString();
            }
            return retProperty;
        }

        /// <summary>
        /// Scans the header lines. Because later lines overwrite earlier ones, the last "from:" or
        /// "return-path:" line wins, and the prefixes are matched case-insensitively. It then keeps
        /// only the text between "&lt;" and "&gt;", for example "From: N &lt;m&gt;" gives "m". When
        /// no "&gt;" follows the "&lt;", everything after the "&lt;" is kept.
        /// </summary>
        private void ParseInternetHeaders(string headers)
        {
            if (!string.IsNullOrEmpty(headers))
            {
                string retAddress = null;
                StringReader reader = new StringReader(headers);
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    if (line.ToLower().StartsWith("from:"))
                    {
                        int idx = line.IndexOf(":");
                        retAddress = line.Substring(idx + 1).Trim();
                    }
                    if (line.ToLower().StartsWith("return-path:"))
                    {
                        int idx = line.IndexOf(":");
                        retAddress = line.Substring(idx + 1).Trim();
                    }
                }
                if (retAddress != null)
                {
                    int idx = retAddress.IndexOf("<");
                    if (idx >= 0)
                    {
                        string tmp = retAddress.Substring(idx + 1);
                        idx = tmp.IndexOf(">");
                        if (idx > 0)
                        {
                            tmp = tmp.Substring(0, idx);
                        }
                        retAddress = tmp;
                    }
                }
            }
        }
    }
}

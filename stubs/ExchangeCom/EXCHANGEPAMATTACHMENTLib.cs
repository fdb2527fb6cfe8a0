// Stand-in for the archive's native message reader and renderer (COM library EXCHANGEPAMATTACHMENTLib),
// which cannot be had here: it reads MIME files with MimeKit. See ComStandIn.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ExchangeCom;
using MimeKit;
using MimeKit.Utils;

namespace EXCHANGEPAMATTACHMENTLib
{
    public struct structAttachmentInfo
    {
        public int lNumber;
        public int lMethod;
        public int lSize;
        public string bsExtension;
        public string bsFileName;
        public string bsLongFileName;
    }

    public struct structContactInfo
    {
        public string bsAddressType;
        public string bsDisplayName;
        public string bsEmail;
        public int lType;
        public int lDisplayType;
    }

    public interface MsgInfo
    {
        string Subject { get; }
        int Action { get; }
        object ActionDate { get; }
        string ContentClass { get; }
        string DisplayBcc { get; }
        string DisplayCc { get; }
        string DisplayFrom { get; }
        string DisplayTo { get; }
        string ReplyTo { get; }
        string EntryID { get; }
        int HasAttachment { get; }
        string HTMLBody { get; }
        string TextBody { get; }
        int Importance { get; }
        string MessageClass { get; }
        int MessageFlags { get; }
        int MessageSize { get; }
        int MessageStatus { get; }
        object ModifiedDate { get; }
        object ReceivedDate { get; set; }
        object SentDate { get; }
        string SenderAddressType { get; }
        string SenderEmailAddress { get; }
        int AttachmentCount();
        structAttachmentInfo GetAttachmentByIndex(int index);
        int RecipientCount();
        structContactInfo GetRecipientByIndex(int index);
        object GetPropertyByName(string tag);
        void AddRecipient(int type, string displayName, string email, string addressType, int displayType);
    }

    public interface MsgReader
    {
        object ReadMessage(string path, int mode);
    }

    /// <summary>
    /// Mode 1 reads the message; mode 7 reads a journal report's embedded original message (the
    /// report itself when it embeds none).
    /// </summary>
    public class MsgReaderClass : ComStandIn, MsgReader
    {
        static MsgReaderClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        public object ReadMessage(string path, int mode)
        {
            if (!File.Exists(path)) throw ExchangeStore.NotFound(path);
            MimeMessage message = MimeMessage.Load(path);
            if (mode == 7)
            {
                MessagePart original = message.BodyParts.OfType<MessagePart>().FirstOrDefault();
                if (original != null)
                    return new MsgInfoClass(original.Message, (int)new FileInfo(path).Length);
            }
            return new MsgInfoClass(message, (int)new FileInfo(path).Length);
        }
    }

    internal class MsgInfoClass : ComStandIn, MsgInfo
    {
        static MsgInfoClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        private readonly MimeMessage _message;
        private readonly int _size;
        private readonly List<structContactInfo> _recipients = new List<structContactInfo>();
        private readonly List<MimeEntity> _attachments;

        public MsgInfoClass(MimeMessage message, int size)
        {
            _message = message;
            _size = size;
            AddRecipients(message.To, 1);
            AddRecipients(message.Cc, 2);
            AddRecipients(message.Bcc, 3);
            _attachments = message.Attachments.ToList();
            ReceivedDate = SentDate;
            string received = message.Headers[HeaderId.Received];
            DateTimeOffset date;
            if (received != null && received.Contains(";") && DateUtils.TryParse(received.Substring(received.LastIndexOf(';') + 1), out date))
                ReceivedDate = date.LocalDateTime;
        }

        private void AddRecipients(InternetAddressList list, int type)
        {
            foreach (MailboxAddress address in list.Mailboxes)
                AddRecipient(type, string.IsNullOrEmpty(address.Name) ? address.Address : address.Name, address.Address, "SMTP", 0);
        }

        private static string Display(InternetAddressList list)
        {
            return string.Join("; ", list.Mailboxes.Select(a => string.IsNullOrEmpty(a.Name) ? a.Address : a.Name));
        }

        public string Subject { get { return _message.Subject ?? ""; } }
        public int Action { get { return 0; } }
        // never acted on: MAPI's unset time, FILETIME zero
        public object ActionDate { get { return new DateTime(1601, 1, 1); } }
        public string ContentClass { get { return _message.Headers["Content-Class"] ?? "urn:content-classes:message"; } }
        public string DisplayBcc { get { return Display(_message.Bcc); } }
        public string DisplayCc { get { return Display(_message.Cc); } }
        public string DisplayFrom { get { return Display(_message.From); } }
        public string DisplayTo { get { return Display(_message.To); } }
        public string ReplyTo { get { return Display(_message.ReplyTo); } }
        public string EntryID { get { return _message.Headers["X-Entry-ID"] ?? _message.MessageId ?? ""; } }
        public int HasAttachment { get { return _attachments.Count > 0 ? 1 : 0; } }
        public string HTMLBody { get { return _message.HtmlBody; } }
        public string TextBody { get { return _message.TextBody; } }
        public int Importance { get { return _message.Importance == MessageImportance.Low ? 0 : _message.Importance == MessageImportance.High ? 2 : 1; } }
        public string MessageClass { get { return _message.Headers["X-Message-Class"] ?? "IPM.Note"; } }
        // MSGFLAG_READ, and MSGFLAG_HASATTACH when there are attachments
        public int MessageFlags { get { return 1 | (HasAttachment != 0 ? 0x10 : 0); } }
        public int MessageSize { get { return _size; } }
        public int MessageStatus { get { return 0; } }
        public object ModifiedDate { get { return SentDate; } }
        public object ReceivedDate { get; set; }
        public object SentDate { get { return _message.Date == DateTimeOffset.MinValue ? null : (object)_message.Date.LocalDateTime; } }
        public string SenderAddressType { get { return "SMTP"; } }

        public string SenderEmailAddress
        {
            get
            {
                MailboxAddress sender = _message.Sender ?? _message.From.Mailboxes.FirstOrDefault();
                return sender == null ? "" : sender.Address;
            }
        }

        public int AttachmentCount() { return _attachments.Count; }

        public structAttachmentInfo GetAttachmentByIndex(int index)
        {
            return Describe(_attachments[index], index);
        }

        internal static structAttachmentInfo Describe(MimeEntity entity, int index)
        {
            structAttachmentInfo info = new structAttachmentInfo();
            info.lNumber = index;
            // ATTACH_EMBEDDED_MSG for an attached message, ATTACH_BY_VALUE otherwise
            info.lMethod = entity is MessagePart ? 5 : 1;
            info.bsLongFileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? "attachment" + index;
            info.bsExtension = Path.GetExtension(info.bsLongFileName);
            string name = Path.GetFileNameWithoutExtension(info.bsLongFileName);
            info.bsFileName = (name.Length > 8 ? name.Substring(0, 6) + "~1" : name) + info.bsExtension;
            using (MemoryStream content = new MemoryStream())
            {
                Write(entity, content);
                info.lSize = (int)content.Length;
            }
            return info;
        }

        internal static void Write(MimeEntity entity, Stream target)
        {
            if (entity is MimePart) ((MimePart)entity).Content.DecodeTo(target);
            else if (entity is MessagePart) ((MessagePart)entity).Message.WriteTo(target);
        }

        public int RecipientCount() { return _recipients.Count; }
        public structContactInfo GetRecipientByIndex(int index) { return _recipients[index]; }

        /// <summary>
        /// The property named by its hex tag (id and type): the internet header (007D), subject
        /// (0037), body (1000), message class (001A) and content identifier (0008, the
        /// Content-Identifier header, which MimeKit keeps with the body's headers); null for any other.
        /// </summary>
        public object GetPropertyByName(string tag)
        {
            switch (tag.Substring(0, 4).ToUpperInvariant())
            {
                case "007D":
                    using (MemoryStream headers = new MemoryStream())
                    {
                        _message.Headers.WriteTo(headers);
                        return System.Text.Encoding.UTF8.GetString(headers.ToArray());
                    }
                case "0037": return Subject;
                case "1000": return TextBody;
                case "001A": return MessageClass;
                case "0008": return _message.Body == null ? null : _message.Body.Headers["Content-Identifier"];
                default: return null;
            }
        }

        public void AddRecipient(int type, string displayName, string email, string addressType, int displayType)
        {
            structContactInfo contact = new structContactInfo();
            contact.lType = type;
            contact.bsDisplayName = displayName;
            contact.bsEmail = email;
            contact.bsAddressType = addressType;
            contact.lDisplayType = displayType;
            _recipients.Add(contact);
        }
    }

    public interface OWARenderer
    {
        void AnalyseMSG(string path, string directory, int flag);
        int AttachmentCount { get; }
        int get_AttachmentNumber(int index);
        int get_AttachmentMethod(int index);
        int get_AttachmentSize(int index);
        string get_AttachmentExtension(int index);
        string get_AttachmentLongFileName(int index);
        string get_AttachmentSavedPath(int index);
    }

    /// <summary>Saves the attachments of a message into a directory and describes each.</summary>
    public class OWARendererClass : ComStandIn, OWARenderer
    {
        static OWARendererClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        private readonly List<structAttachmentInfo> _attachments = new List<structAttachmentInfo>();
        private readonly List<string> _savedPaths = new List<string>();

        public void AnalyseMSG(string path, string directory, int flag)
        {
            if (!File.Exists(path)) throw ExchangeStore.NotFound(path);
            List<MimeEntity> attachments = MimeMessage.Load(path).Attachments.ToList();
            for (int i = 0; i < attachments.Count; i++)
            {
                structAttachmentInfo info = MsgInfoClass.Describe(attachments[i], i);
                string saved = Path.Combine(directory, info.bsLongFileName);
                using (FileStream target = File.Create(saved))
                    MsgInfoClass.Write(attachments[i], target);
                _attachments.Add(info);
                _savedPaths.Add(saved);
            }
        }

        public int AttachmentCount { get { return _attachments.Count; } }
        public int get_AttachmentNumber(int index) { return _attachments[index].lNumber; }
        public int get_AttachmentMethod(int index) { return _attachments[index].lMethod; }
        public int get_AttachmentSize(int index) { return _attachments[index].lSize; }
        public string get_AttachmentExtension(int index) { return _attachments[index].bsExtension; }
        public string get_AttachmentLongFileName(int index) { return _attachments[index].bsLongFileName; }
        public string get_AttachmentSavedPath(int index) { return _savedPaths[index]; }
    }
}

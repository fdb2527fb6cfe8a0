/*
 * Extends IndexingMsg with the readable parts of a message: RecDate, subject, plain-text content,
 * From, OnBehalf, XAuthUser, the To, CC and BCC recipients, and an attachment name. Subject,
 * content and attachment name start as empty strings. Every recipient field starts as null, so
 * readers must check for null before using them. ResultMsg builds on this class to carry search
 * results.
 */
using System;

namespace FTObjects
{
    /// <summary>
    /// Message class contains common properties and collections of Recipients.
    /// </summary>
    [Serializable()]
    public class FullMsg : IndexingMsg
    {
        /// <summary>
        /// Actual Date of the message.
        /// </summary>
        private DateTime _dtRecDate;

        /// <summary>
        /// Subject of the Message.
        /// </summary>
        private string _subject = string.Empty;

        /// <summary>
        /// Plain text body of the message.
        /// </summary>
        private string _txtContent = string.Empty;

        /// <summary>
        /// Recipient objects whose constructor has already normalized the name and address text.
        /// </summary>
        private Recipient _from;
        private Recipient _onBehalf;
        /// <summary>
        /// Kept as a plain string, unlike the other sender fields, so it gets none of Recipient's
        /// normalization.
        /// </summary>
        private string _xAuthUser;
        /// <summary>
        /// The recipient arrays are null, not empty, until they are assigned.
        /// </summary>
        private Recipient[] _to;
        private Recipient[] _cc;
        private Recipient[] _bcc;
        private string _attachmentName = string.Empty;

        public FullMsg() { }

        /// <summary>
        /// Returns DateTime.MinValue, the default for DateTime, until a value is set.
        /// </summary>
        public DateTime RecDate
        {
            get { return _dtRecDate; }
            set { _dtRecDate = value; }
        }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public string Content
        {
            get { return _txtContent; }
            set { _txtContent = value; }
        }

        #region PROPERTIES Related with Recipients

        public Recipient From
        {
            get { return _from; }
            set { _from = value; }
        }
        public Recipient OnBehalf
        {
            get { return _onBehalf; }
            set { _onBehalf = value; }
        }
        public string XAuthUser
        {
            get { return _xAuthUser; }
            set { _xAuthUser = value; }
        }
        public Recipient[] To
        {
            get { return _to; }
            set { _to = value; }
        }
        public Recipient[] CC
        {
            get { return _cc; }
            set { _cc = value; }
        }
        public Recipient[] BCC
        {
            get { return _bcc; }
            set { _bcc = value; }
        }

        #endregion Recipients

        public string AttachmentName
        {
            get { return _attachmentName; }
            set { _attachmentName = value; }
        }
    }
}

/*
 * Collects the criteria of an advanced search: a query string with four flags for where to look,
 * sender and recipient strings with their resolved numeric ids, and typed criteria held in
 * SearchField objects. Arrays start empty and SearchField criteria start as new objects, so each
 * criterion is non-null on a new instance. For XML, each optional criterion has a hidden read-only
 * XSpecified property that XmlSerializer consults, so empty arrays, SearchField objects whose
 * IsEmpty() is true and null flags are left out. Resolved folder data is XmlIgnore and only
 * survives in memory or binary serialization.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace FTObjects
{
    [Serializable]
    public class AdvancedSearchOptions
    {
        String _queryString = string.Empty;

        /// <summary>
        /// Raw sender strings; together with _resolvedsenderids they start empty, which
        /// SendersSpecified and ResolvedSenderIDsSpecified read as absent.
        /// </summary>
        string[] _senders = new string[] { };

        int[] _resolvedsenderids = new int[] { };

        string[] _recipients = new string[] { };

        int[] _resolvedrecipientids = new int[] { };

        /// <summary>
        /// The four search-in flags start true and are written as the XML attributes InBody,
        /// InSubject, InAttachment and InFolder rather than as elements.
        /// </summary>
        bool _searchInBody = true;

        bool _searchInSubject = true;

        bool _searchInAttachment = true;

        bool _searchInFolder = true;

        SearchFieldString _name = new SearchFieldString();

        SearchFieldString _owner = new SearchFieldString();

        SearchFieldLong _version = new SearchFieldLong();

        SearchFieldString _folder = new SearchFieldString();

        SearchFieldLong _folderId = new SearchFieldLong();

        /// <summary>
        /// Its property and that of _resolvedSubfolderIds are XmlIgnore, so an XML round trip
        /// brings them back as false and an empty array.
        /// </summary>
        bool _isFolderResolved = false;

        int[] _resolvedSubfolderIds = new int[] { };

        SearchFieldString _msgClass = new SearchFieldString();

        SearchFieldDate _dtArchived = new SearchFieldDate();

        SearchFieldDate _dtRec = new SearchFieldDate();

        SearchFieldDate _dtRetentionExpires = new SearchFieldDate();

        SearchFieldDate _dtLastMod = new SearchFieldDate();

        SearchFieldLong _size = new SearchFieldLong();

        SearchFieldLong _archiveSize = new SearchFieldLong();

        SearchFieldLong _shortcutsize = new SearchFieldLong();

        SearchFieldLong _uncompressedsize = new SearchFieldLong();

        SearchFieldBool _hasAttachment = new SearchFieldBool();

        SearchFieldBool _isLocked = new SearchFieldBool();

        /// <summary>
        /// Null means the flag holds no value; IsTaggedSpecified and IsCommentedSpecified test
        /// HasValue so null leaves these flags out of the XML.
        /// </summary>
        bool? _isTagged = null;

        bool? _isShortcutted = null;

        bool? _isMarkedForDeletion = null;

        bool? _isCommented = null;

        SearchFieldLong _retention = new SearchFieldLong();

        /// <summary>
        /// Carries any caller object; for binary serialization of this class its runtime type must
        /// itself be serializable, or serialization throws.
        /// </summary>
        object _customSearchObject = null;

		public String QueryString
		{
			get { return _queryString; }
			set { _queryString = value; }
		}
        public string[] Senders
        {
            get
            {
                return _senders;
            }
            set
            {
                _senders = value;
            }
        }
        /// <summary>
        /// Follows XmlSerializer's XSpecified convention: when this is false the Senders element is
        /// not written. It reads Length directly, so Senders must not be set to null; the field
        /// starts as an empty array.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool SendersSpecified
        {
            get { return this._senders.Length > 0; }
        }
        public int[] ResolvedSenderIDs
        {
            get
            {
                return _resolvedsenderids;
            }
            set
            {
                _resolvedsenderids = value;
            }
        }
        /// <summary>
        /// Same convention as SendersSpecified, so resolved ids are written only when at least one
        /// exists.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool ResolvedSenderIDsSpecified
        {
            get { return this._resolvedsenderids.Length > 0; }
        }
        public string[] Recipients
        {
            get
            {
                return _recipients;
            }
            set
            {
                _recipients = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool RecipientsSpecified
        {
            get { return this._recipients.Length > 0; }
        }
        public int[] ResolvedRecipientIDs
        {
            get
            {
                return _resolvedrecipientids;
            }
            set
            {
                _resolvedrecipientids = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool ResolvedRecipientIDsSpecified
        {
            get { return this._resolvedrecipientids.Length > 0; }
        }
        /// <summary>
        /// Renaming this attribute changes the XML form, and XML written with the name InBody would
        /// then no longer map back to this property.
        /// </summary>
        [XmlAttribute(AttributeName="InBody")]
        public bool SearchInBody
        {
            get
            {
                return _searchInBody;
            }
            set
            {
                _searchInBody = value;
            }
        }
        [XmlAttribute(AttributeName = "InSubject")]
        public bool SearchInSubject
        {
            get
            {
                return _searchInSubject;
            }
            set
            {
                _searchInSubject = value;
            }
        }
        [XmlAttribute(AttributeName = "InAttachment")]
        public bool SearchInAttachment
        {
            get
            {
                return _searchInAttachment;
            }
            set
            {
                _searchInAttachment = value;
            }
        }
        [XmlAttribute(AttributeName = "InFolder")]
        public bool SearchInFolder
        {
            get
            {
                return _searchInFolder;
            }
            set
            {
                _searchInFolder = value;
            }
        }
        public SearchFieldString Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        /// <summary>
        /// Calls IsEmpty() on the field directly, so Name must stay non-null while the object is
        /// serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool NameSpecified
        {
            get { return !this._name.IsEmpty(); }
        }
        public SearchFieldString Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool OwnerSpecified
        {
            get { return !this._owner.IsEmpty(); }
        }

        public SearchFieldLong Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool VersionSpecified
        {
            get { return !this._version.IsEmpty(); }
        }
        public SearchFieldString Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool FolderSpecified
        {
            get { return !this._folder.IsEmpty(); }
        }
        public SearchFieldLong FolderId
        {
            get
            {
                return _folderId;
            }
            set
            {
                _folderId = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool FolderIdSpecified
        {
            get { return !this._folderId.IsEmpty(); }
        }
        /// <summary>
        /// Not written to XML, so after an XML round trip this reads false again.
        /// </summary>
        [XmlIgnore]
        public bool IsFolderResolved
        {
            get { return this._isFolderResolved; }
            set { this._isFolderResolved = value; }
        }
        /// <summary>
        /// Hidden from the editor and from XML; it survives binary serialization but comes back
        /// from XML as the empty default.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public int[] ResolvedSubfolderIds
        {
            get
            {
                return _resolvedSubfolderIds;
            }
            set
            {
                _resolvedSubfolderIds = value;
            }
        }
        public SearchFieldString MsgClass
        {
            get
            {
                return _msgClass;
            }
            set
            {
                _msgClass = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool MsgClassSpecified
        {
            get { return !this._msgClass.IsEmpty(); }
        }
        public SearchFieldDate ArchivedDate
        {
            get
            {
                return _dtArchived;
            }
            set
            {
                _dtArchived = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool ArchivedDateSpecified
        {
            get { return !this._dtArchived.IsEmpty(); }
        }
        public SearchFieldDate RecDate
        {
            get
            {
                return _dtRec;
            }
            set
            {
                _dtRec = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool RecDateSpecified
        {
            get { return !this._dtRec.IsEmpty(); }
        }

        public SearchFieldDate RetentionExpiresDate
        {
            get
            {
                return _dtRetentionExpires;
            }
            set
            {
                _dtRetentionExpires = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool RetentionExpiresDateSpecified
        {
            get { return !this._dtRetentionExpires.IsEmpty(); }
        }
        public SearchFieldDate LastModificationDate
        {
            get
            {
                return _dtLastMod;
            }
            set
            {
                _dtLastMod = value;
            }
        }
        [XmlIgnore]
        public bool LastModificationDateSpecified
        {
            get { return !this._dtLastMod.IsEmpty(); }
        }
        public SearchFieldLong Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool SizeSpecified
        {
            get { return !this._size.IsEmpty(); }
        }
        public SearchFieldLong ArchiveSize
        {
            get
            {
                return _archiveSize;
            }
            set
            {
                _archiveSize = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool ArchiveSizeSpecified
        {
            get { return !this._archiveSize.IsEmpty(); }
        }
        public SearchFieldLong ShortcutSize
        {
            get
            {
                return _shortcutsize;
            }
            set
            {
                _shortcutsize = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool ShortcutSizeSpecified
        {
            get { return !this._shortcutsize.IsEmpty(); }
        }
        public SearchFieldLong UncompressedSize
        {
            get
            {
                return _uncompressedsize;
            }
            set
            {
                _uncompressedsize = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool UncompressedSizeSpecified
        {
            get { return !this._uncompressedsize.IsEmpty(); }
        }
        public SearchFieldBool HasAttachment
        {
            get
            {
                return _hasAttachment;
            }
            set
            {
                _hasAttachment = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool HasAttachmentSpecified
        {
            get { return !this._hasAttachment.IsEmpty(); }
        }
        public SearchFieldBool IsLocked
        {
            get
            {
                return _isLocked;
            }
            set
            {
                _isLocked = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool IsLockedSpecified
        {
            // As the other criteria, an empty SearchFieldBool is not written.
            get { return this._isLocked != null && !this._isLocked.IsEmpty(); }
        }
        public bool? IsTagged
        {
            get
            {
                return _isTagged;
            }
            set
            {
                _isTagged = value;
            }
        }
        public bool? IsShortcutted
        {
            get
            {
                return _isShortcutted;
            }
            set
            {
                _isShortcutted = value;
            }
        }
        public bool? IsMarkedForDeletion
        {
            get
            {
                return _isMarkedForDeletion;
            }
            set
            {
                _isMarkedForDeletion = value;
            }
        }
        /// <summary>
        /// Uses HasValue because the flag is a nullable bool, so a null IsTagged is omitted from
        /// the XML.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool IsTaggedSpecified
        {
            get { return this._isTagged.HasValue; }
        }
        public bool? IsCommented
        {
            get
            {
                return _isCommented;
            }
            set
            {
                _isCommented = value;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool IsCommentedSpecified
        {
            get { return this._isCommented.HasValue; }
        }
        public SearchFieldLong Retention
        {
            get
            {
                return _retention;
            }
            set
            {
                _retention = value;
            }
        }
        /// <summary>
        /// Same IsEmpty() rule as the other SearchField criteria; Retention must not be null when
        /// serialized.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), XmlIgnore]
        public bool RetentionSpecified
        {
            get { return !this._retention.IsEmpty(); }
        }
        public object CustomSearchObject
        {
            get { return this._customSearchObject; }
            set { this._customSearchObject = value; }
        }
    }
}

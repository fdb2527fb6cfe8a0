/*
 * Defines a complete search request: who is searching, what to search (mail, files, mailboxes,
 * file servers, tags), field filters, and flags for caching and highlighting. SerializeQuery and
 * DeserializeQuery convert it to and from XML text using one shared XmlSerializer. The *Specified
 * properties tell that serializer to leave empty collections out. Clone makes a deep copy through
 * binary serialization, which works on fields and so also copies values the XML form ignores.
 * HasOptions and SearchByArchivedProperty inspect Options and Tags to decide whether any filter is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace FTObjects
{

    [Serializable]
    public class SearchQuery
    {
        /// <summary>
        /// Building an XmlSerializer generates code for the type, so one instance is created and
        /// shared by both static methods.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(SearchQuery));
        public static string SerializeQuery(SearchQuery query)
        {
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            // No XML declaration and indented output keep the text to the element tree alone.
            xmlWriterSettings.OmitXmlDeclaration = true;
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.NewLineOnAttributes = false;
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            XmlSerializerNamespaces xmlNameSpaces = new XmlSerializerNamespaces();
            xmlNameSpaces.Add("", "");
            StringBuilder stringBuilder = new StringBuilder();
            // The writer must be disposed before the builder is read, so that any buffered output
            // is flushed into it.
            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, xmlWriterSettings))
            {
                _serializer.Serialize(xmlWriter, query, xmlNameSpaces);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Malformed XML, or a root element other than SearchQuery, makes XmlSerializer throw
        /// InvalidOperationException. A null string throws from the StringReader constructor.
        /// </summary>
        public static SearchQuery DeserializeQuery(string s)
        {
            using (StringReader stringReader = new StringReader(s))
            {
                return _serializer.Deserialize(stringReader) as SearchQuery;
            }
        }

        /// <summary>
        /// Starts as a fresh UserContext, so Context is not null unless a caller sets it to null.
        /// </summary>
        private UserContext _context = new UserContext();        
        /// <summary>
        /// user context
        /// </summary>
        public UserContext Context
        {
            get { return _context; }
            set { _context = value; }
        }

        private string _id = null;

        /// <summary>
        /// DateTime.MinValue marks a start or finish time that has not been set.
        /// </summary>
        private DateTime _searchStarted = DateTime.MinValue;
        private DateTime _searchFinished = DateTime.MinValue;

        [System.Xml.Serialization.XmlAttribute()]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public DateTime SearchStarted
        {
            get { return _searchStarted; }
            set { _searchStarted = value; }
        }

        public DateTime SearchFinished
        {
            get { return _searchFinished; }
            set { _searchFinished = value; }
        }

        private string _advancedFilter = null;
        /// <summary>
        /// query string WITHOUT advanced properties (i.e. from 'simple search box')
        /// </summary>
        public string AdvancedFilter
        {
            get { return _advancedFilter; }
            set { _advancedFilter = value; }
        }

        private SearchInfo _info = new SearchInfo();
        /// <summary>
        /// Contains information about search object for existing search queries
        /// </summary>
        public SearchInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        private List<SearchInfo.SharedUser> _sharedUsers = new List<SearchInfo.SharedUser>();
        /// <summary>
        /// pass list of users whose archive is being searched, this is useful in case of sharing saved searches
        /// </summary>
        public List<SearchInfo.SharedUser> SharedUsers
        {
            get { return _sharedUsers; }
            set { _sharedUsers = value; }
        }

        /// <summary>
        /// XmlSerializer reads a bool property named after a member plus Specified to decide
        /// whether to write that member. With no shared users, the SharedUsers element is left out.
        /// It has no setter, so it plays no part in deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool SharedUsersSpecified
        {
            get { return _sharedUsers.Count > 0; }
        }

        private List<string> _providers = new List<string>();
        /// <summary>
        /// required when search email messages: search messages that were sent or received using these email servers
        /// they are not used as wildcards! may contain 'exchange', 'notes', 'smtp' and 'others'
        /// </summary>
        public List<string> Providers
        {
            get { return _providers; }
            set { _providers = value; }
        }

        /// <summary>
        /// Defaults to true, so results are cached unless a caller turns this off.
        /// </summary>
        private bool _cacheResult = true;
        /// <summary>
        /// if true search result will be written into Cache (necessary for paging, sorting and exports)
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public bool CacheResult
        {
            get { return _cacheResult; }
            set { _cacheResult = value; }
        }

        private Range _range;
        /// <summary>
        /// result'ts range
        /// </summary>
        public Range SearchRange
        {
            get { return _range; }
            set { _range = value; }
        }

        private bool _generateHitHighlight = true;
        /// <summary>
        /// if true, hit highlights will be produced automatically
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public bool GenerateHitHighlight
        {
            get { return _generateHitHighlight; }
            set { _generateHitHighlight = value; }
        }

        private SearchScope _scope = new SearchScope();
        /// <summary>
        /// define what to search
        /// </summary>
        public SearchScope Scope
        {
            get { return _scope; }
            set { _scope = value; }
        }

        /// <summary>
        /// Defaults to true, like CacheResult.
        /// </summary>
        private bool _readFromCache = true;

        public bool ReadFromCache
        {
            get { return _readFromCache; }
            set { _readFromCache = value; }
        }

        private AdvancedSearchOptions _options = new AdvancedSearchOptions();
        /// <summary>
        /// advanced search options (such as sender or file type)
        /// </summary>
        public AdvancedSearchOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }

        private List<AdvancedQueryField> _advancedQueries = new List<AdvancedQueryField>();
        /// <summary>
        /// search items based on their properties
        /// </summary>
        public List<AdvancedQueryField> AdvancedQueries
        {
            get { return _advancedQueries; }
            set { _advancedQueries = value; }
        }
        
        private string _advancedQueriesJSON = string.Empty;
        /// <summary>
        /// search items based on their properties
        /// </summary>
        public string AdvancedQueriesJSON
        {
            get { return _advancedQueriesJSON; }
            set { _advancedQueriesJSON = value; }
        }

        /// <summary>
        /// Starts as an empty array, so MbxListSpecified is false and the element stays out of the
        /// XML until ids are added.
        /// </summary>
        private int[] _mbxList = new int[] { };

        /// <summary>
        /// To limit the search result to a list of mailbox (userbox)
        /// </summary>
        [Obsolete("For AW 6+ use MbxLoc", false)]
        public int[] MbxList
        {
            get { return _mbxList; }
            set { _mbxList = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [Obsolete("For AW 6+ use MbxLoc", false)]
        public bool MbxListSpecified
        {
            get
            {
                // The catch turns a null array into false, so serialization simply leaves the
                // element out instead of failing.
                try
                {
                    return (_mbxList.Length > 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        private MbxLoc _mbxLoc = new MbxLoc();
        public MbxLoc MbxLoc
        {
            get { return _mbxLoc; }
            set { _mbxLoc = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool MbxLocSpecified
        {
            get
            {
                try
                {
                    // Returns false when MbxLoc or its MbxIds is null (through the catch) as well
                    // as when the array is empty.
                    return (_mbxLoc.MbxIds.Length > 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        private SearchTags _tags = new SearchTags();   
     
        public SearchTags Tags
        {
            get { return _tags; }
            set { _tags = value; }
        }
        /// <summary>
        /// Tags are written only when at least one tag guid is set. HasTags itself treats a null
        /// guid array as having no tags.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public bool TagsSpecified
        {
            get { return _tags.HasTags; }
        }

        /// <summary>
        /// An empty array means all servers, and FpServersSpecified then leaves the element out of
        /// the XML.
        /// </summary>
        private string[] _fpServers = new string[] { };
        /// <summary>
        /// By default all file protector servers are selected. 
        /// If DOS & DLP enabled, this option allows you to select server or servers that file archives scanned by DOS & DLP are hosted on. 
        /// Server IDs can be found in File Protector settings.
        /// Default IS emply array, which means 'all'
        /// </summary>
        public string[] FpServers
        {
            get { return _fpServers; }
            set { _fpServers = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool FpServersSpecified
        {
            get
            {
                try
                {
                    return (_fpServers.Length > 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Left out of the XML while the list is empty, through FpMachinesSpecified.
        /// </summary>
        private List<FpMachine> _fpMachines = new List<FpMachine>();
        public List<FpMachine> FpMachines
        {
            get { return _fpMachines; }
            set { _fpMachines = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool FpMachinesSpecified
        {
            get
            {
                try
                {
                    return (_fpMachines.Count > 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Search Filter object
        /// </summary>
        private AWFilter _filter;        
        /// <summary>
        /// Not part of the XML form, so a query read back by DeserializeQuery has no Filter.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public AWFilter Filter
        {
            get { return _filter; }
            set { _filter = value; }
        }

        /// <summary>
        /// Replaces the per-field filters in Options with fresh empty objects and sets the three
        /// nullable flags to null. QueryString, Owner, Senders, Recipients, CustomSearchObject and
        /// Tags are not touched, so HasOptions can still be true afterwards.
        /// </summary>
        public void ClearAdvancedOptions()
        {
            this.Options.Name = new SearchFieldString();
            this.Options.ArchivedDate = new SearchFieldDate();
            this.Options.ArchiveSize = new SearchFieldLong();
            this.Options.Folder = new SearchFieldString();
            this.Options.LastModificationDate = new SearchFieldDate();
            this.Options.MsgClass = new SearchFieldString();
            this.Options.Size = new SearchFieldLong();
            this.Options.RecDate = new SearchFieldDate();
            this.Options.ShortcutSize = new SearchFieldLong();
            this.Options.UncompressedSize = new SearchFieldLong();
            this.Options.HasAttachment = new SearchFieldBool();
            this.Options.IsLocked = new SearchFieldBool();
            this.Options.Version = new SearchFieldLong();
            this.Options.Retention = new SearchFieldLong();
            this.Options.IsCommented = null;
            this.Options.IsTagged = null;
            this.Options.IsShortcutted = null;
        }

        /// <summary>
        /// True if any condition depends on data kept only in the archive, such as tags, archive
        /// dates or sizes. The IsLocked null check is needed because ClearAdvancedOptions does not
        /// recreate it.
        /// </summary>
        public bool SearchByArchivedProperty()
        {
            // Returns as soon as one archive-only condition is found. Name, Folder, MsgClass,
            // Size, RecDate, Version, Retention and HasAttachment do not count here.
            if (_tags.HasTags) return true;
            if (!this.Options.ArchivedDate.IsEmpty()) return true;
            if (!this.Options.ArchiveSize.IsEmpty()) return true;
            if (!this.Options.LastModificationDate.IsEmpty()) return true;
            if (!this.Options.ShortcutSize.IsEmpty()) return true;
            if (!this.Options.UncompressedSize.IsEmpty()) return true;
            // IsLocked counts only when its So value is something other than SearchOption.none.
            if ((this.Options.IsLocked != null) && (this.Options.IsLocked.So != FTObjects.SearchOption.none)) return true;
            return false;
        }
        /// <summary>
        /// True when there is query text, at least one tag, or any advanced field that is set.
        /// Every option field except IsLocked is read directly, so all of them, including the
        /// Senders and Recipients arrays, must be non-null.
        /// </summary>
        public bool HasOptions
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Options.QueryString))
                    return true;

                if (this.Tags.HasTags)
                    return true;

				// Example: with only Options.Size set, Size.IsEmpty() is false, so the combined
				// condition fails and the getter reaches the final return true.
				if (this.Options.ArchivedDate.IsEmpty() &&
					this.Options.ArchiveSize.IsEmpty() &&
					this.Options.Folder.IsEmpty() &&
					this.Options.HasAttachment.IsEmpty() &&
					(this.Options.IsLocked == null || this.Options.IsLocked.IsEmpty()) &&
					this.Options.LastModificationDate.IsEmpty() &&
					this.Options.MsgClass.IsEmpty() &&
					this.Options.Name.IsEmpty() &&
					this.Options.Owner.IsEmpty() &&
					this.Options.RecDate.IsEmpty() &&
                    this.Options.Recipients.Length == 0 &&
                    this.Options.Senders.Length == 0 &&
					this.Options.ShortcutSize.IsEmpty() &&
					this.Options.Size.IsEmpty() &&
					this.Options.UncompressedSize.IsEmpty() &&
                    this.Options.Version.IsEmpty() &&
                    this.Options.CustomSearchObject == null && 
                    this.Options.Retention.IsEmpty() &&
                    !this.Options.IsCommented.HasValue &&
                    !this.Options.IsTagged.HasValue &&
                    !this.Options.IsShortcutted.HasValue
                    )
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Deep copy through a binary round trip, so changes to the clone's Options, lists or
        /// Context do not affect this instance. Every object reachable through fields must be of a
        /// Serializable type, or Serialize throws. Fields marked NonSerialized, such as the
        /// credentials in UserContext, come back null.
        /// </summary>
        public SearchQuery Clone()
        {
            using (System.IO.MemoryStream returnStream = new System.IO.MemoryStream())
            {
                BinaryFormatter objBinaryFormatter = new BinaryFormatter(null
                    , new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Clone));
                objBinaryFormatter.Serialize(returnStream, this);
                // Rewinds the stream so Deserialize reads from the start of what was just written.
                returnStream.Seek(0, SeekOrigin.Begin);
                return objBinaryFormatter.Deserialize(returnStream) as SearchQuery;
            }

        }
    }
}

using System;
using System.Collections.Generic;
using FTObjects;

namespace PFFTObjects
{
    /// <summary>
    /// Contains all informations neccessary to index a document
    /// </summary>
    [Serializable]
    public class IndexingFile : ArchivedFile
    {
        /// <summary> Serializing/Deserializing ArchivedFile </summary>
        public IndexingFile(){}

        /// <summary>
        /// FileRetrieveType decides how the content is fetched, and Size in the base class is
        /// measured after that conversion.
        /// </summary>
        private FileRetrieveType _retrType;
        /// <summary>
        /// File retrieve type (normal, ufr or shortcut).
        /// </summary>
        public FileRetrieveType RetrieveType
        {
            get { return _retrType; }
            set { _retrType = value; }
        }

        private string _fileServer = string.Empty;
        /// <summary>
        /// Sets the host server for this file.
        /// </summary>
        public string FileServer
        {
            get { return _fileServer; }
            set { _fileServer = value; }
        }

        private Int64 _hsmID;
        public Int64 HsmID
        {
            get { return _hsmID; }
            set { _hsmID = value; }
        }

        private Int64 _metaHsmID;
        public Int64 MetaHsmID
        {
            get { return _metaHsmID; }
            set { _metaHsmID = value; }
        }

        /// <summary>
        /// Starts as an empty list so indexing code can add entries without a null check; the
        /// setter still accepts null.
        /// </summary>
        private List<string> _acl = new List<string>();

        public List<string> ACL
        {
            get { return _acl; }
            set { _acl = value; }
        }
        /// <summary>
        /// Zero unless set; the meaning of other values is left to the code that reads it.
        /// </summary>
        private int _attType = 0;

        public int AttachmentType
        {
            get { return _attType; }
            set { _attType = value; }
        }

    }
}

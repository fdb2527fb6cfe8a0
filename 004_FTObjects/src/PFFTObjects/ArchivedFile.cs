using System;

namespace PFFTObjects
{
    /// <summary>
    /// Contains additional information about hoe a document was archived
    /// </summary>
    [Serializable]
    public class ArchivedFile : BaseFile
    {
        /// <summary> Serializing/Deserializing ArchivedFile </summary>
        public ArchivedFile(){}

        /// <summary>
        /// Left unset this stays DateTime.MinValue, which callers cannot tell apart from a real
        /// date without checking for that value.
        /// </summary>
        private DateTime _archivedDate;
        /// <summary> Date the document was archived </summary>
        public DateTime ArchivedDate
        {
            get { return _archivedDate; }
            set { _archivedDate = value; }
        }

        private string _createdBy = string.Empty;
        /// <summary> Owner of the document who creacted it in the first place </summary>
        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }

        private DateTime _createdDate;
        /// <summary> Date the document was created in teh first place </summary>
        public DateTime CreatedDate
        {
            get { return _createdDate; }
            set { _createdDate = value; }
        }

        /// <summary>
        /// Kept apart from CreatedBy: the creator is fixed, but the current owner can change after
        /// archiving.
        /// </summary>
        private string _owner = string.Empty;
        /// <summary> name of the current file owner, need for highlit </summary>
        public string Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Segments are joined with '/', so code that splits this path must not use the platform's
        /// '\' separator.
        /// </summary>
        private string _filePath = string.Empty;
        /// <summary> Logical file path of the document with '/' as separator </summary>
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        private string _fileName = string.Empty;
        /// <summary> Name of the document </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>
        /// Measured after ufr or shortcut conversion, so it may differ from the size of the file on
        /// its server.
        /// </summary>
        private Int64 _size;
        /// <summary> Size in bytes of the document (after ufr / shortcut conversion) </summary>
        public Int64 Size
        {
            get { return _size; }
            set { _size = value; }
        }

        private Int64 _seqId;
        public Int64 SeqId
        {
            get { return _seqId; }
            set { _seqId = value; }
        }

        private DateTime _lastModification;
        /// <summary> Last Mpdification date of the document </summary>
        public DateTime LastModification
        {
            get { return _lastModification; }
            set { _lastModification = value; }
        }

        /// <summary>
        /// An int rather than a bool, despite the summary; callers compare it against numbers, and
        /// values other than 0 and 1 are not rejected.
        /// </summary>
        private int _isLocked;
        /// <summary> True if the file is locked by someone at the moment </summary>
        public int IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }
    }
}

using System;

namespace PFFTObjects
{
    /// <summary>
    /// Contains basic informaion about the document
    /// </summary>
    [Serializable]
    public class BaseFile
    {
        /// <summary> Serializing/Deserializing ArchivedFile </summary>
        public BaseFile(){}

        /// <summary>
        /// Starts as empty rather than null, so a freshly built file serializes with an empty id
        /// and readers of DocGuid need not check for null.
        /// </summary>
        private string _docGuid = string.Empty;
        /// <summary>
        /// Unique id in FileTrends Index
        /// </summary>
        public string DocGuid
        {
            get { return _docGuid; }
            set { _docGuid = value; }
        }

        /// <summary>
        /// Zero until an archive version is assigned; nothing here checks that the value is
        /// positive.
        /// </summary>
        private int _version = 0;
        /// <summary>
        /// Archive version of the document
        /// </summary>
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        private string _machineName = string.Empty;
        /// <summary>
        /// Name of the server hosting the document
        /// </summary>
        public string MachineName
        {
            get { return _machineName; }
            set { _machineName = value; }
        }
    }
}

/*
 * Extends DBMsg with data for fetching a message's content: how to retrieve it, the file server, a
 * file id whose layout depends on RetrieveType, a file name, attachments and a list of access
 * SIDs.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class IndexingMsg : DBMsg
    {
        #region Private fields
        /// <summary>
        /// default(FileRetrieveType) is the enum's zero value, which is the retrieve type in force
        /// until a caller sets one.
        /// </summary>
        private FileRetrieveType _retrType = default(FileRetrieveType);

        /// <summary>
        /// The string fields start as string.Empty rather than null.
        /// </summary>
        private string _fileServer = string.Empty;

        private string _fileId = string.Empty;

        private string _fileName = string.Empty;

        /// <summary>
        /// Attachments and AccSIDs start as null, not empty, so callers must test for null before
        /// iterating them.
        /// </summary>
        private Attachment[] _attachments;

        private string[] _accSIDs;
        #endregion Private fields

        public IndexingMsg()
        {
        }

        public FileRetrieveType RetrieveType
        {
            get
            {
                return this._retrType;
            }
            set
            {
                this._retrType = value;
            }
        }
        public string FileServer
        {
            get
            {
                return _fileServer;
            }
            set
            {
                _fileServer = value;
            }
        }
        public Attachment[] Attachments
        {
            get { return this._attachments; }
            set { this._attachments = value; }
        }
        public string[] AccSIDs
        {
            get { return this._accSIDs; }
            set { this._accSIDs = value; }
        }

        /// <summary>
        /// FileRetrieveType.BSF - FTServer+"|"+DocPath
        /// FileRetrieveType.BSF_FREE_DISKSPACE - FTServer+"|"+NasId+"|"+DocPath
        /// FileRetrieveType.DATABASE - DocTableId+"|"+sqlCommandString
        /// </summary>
        public string FileId
        {
            get
            {
                return _fileId;
            }
            set
            {
                _fileId = value;
            }
        }

        /// <summary>
        /// Used only for FTP upload of attachments
        /// For example NativeName value of first attachment if retrieving native attachment
        /// </summary>
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }
    }
}

using System;
using System.Xml.Serialization;

namespace FTObjects
{
    /// <summary>
    /// Zajednicke osobine kod email objekata
    /// </summary>
    [Serializable]
    public class BaseMsg : BaseItemInfo
    {
        #region Private fields

        /// <summary>
        /// A message's location, mailbox and flags, shared by the indexing and export classes.
        /// </summary>
        long _docSeqId = default(long);

        //EntryId je property koji se vraca sa Search-a, a koristi se u opciji Retrieve by list
        string _entryId;

        /// <summary>
        /// 0 means no location was set.
        /// </summary>
        int _locationId = default(int);

        string _locationname;

        bool _istagged;

        bool _iscommented;

        int _mbxId;

        // If set to '1' the item was already marked as deleted in the UI
        private bool _isDeleted;

        // If not set, then it is not an archived item
        private bool _isArchived=true;
        #endregion Private fields

        /// <summary>
        /// Leaves the defaults: IsArchived true, other flags false.
        /// </summary>
        public BaseMsg()
        {
        }

        public long DocSeqId
        {
            get
            {
                return _docSeqId;
            }
            set
            {
                _docSeqId = value;
            }
        }
        /// <summary>
        /// EntryID of an item, used for 'Retrieve by EntryID' operation
        /// </summary>
        public string EntryId
        {
            get
            {
                return _entryId;
            }
            set
            {
                _entryId = value;
            }
        }
        public int LocationId
        {
            get
            {
                return _locationId;
            }
            set
            {
                _locationId = value;
            }
        }
        public string LocationName
        {
            get
            {
                return _locationname;
            }
            set
            {
                _locationname = value;
            }
        }
        public bool IsTagged
        {
            get
            {
                return _istagged;
            }
            set
            {
                _istagged = value;
            }
        }
        public bool IsCommented
        {
            get
            {
                return _iscommented;
            }
            set
            {
                _iscommented = value;
            }
        }
        public int MbxId
        {
            get
            {
                return _mbxId;
            }
            set
            {
                _mbxId = value;
            }
        }
        public bool IsArchived
        {
            get { return this._isArchived; }
            set { this._isArchived = value; }
        }
        public bool IsDeleted
        {
            get
            {
                return _isDeleted;
            }
            set
            {
                _isDeleted = value;
            }
        }
    }
}

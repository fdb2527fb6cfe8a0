/*
 * Extends BaseMsg with per-message data: folder, archive date, attachment flag, message class,
 * size and lock data. Every member is a plain get/set pair with no checks, so whatever a caller
 * stores is returned as is.
 */
using System;
using System.Xml.Serialization;

namespace FTObjects
{
    /// <summary>
    /// Osnovna klasa objekta koji se koristi u Indexingu, Exportu
    /// </summary>
    [Serializable]
    public class DBMsg : BaseMsg
    {
        /// <summary>
        /// Starts as string.Empty rather than null, as _msgClass does, so readers need no null
        /// check until a setter assigns null.
        /// </summary>
        private string _folder = string.Empty; //decoded folder name

        /// <summary>
        /// Until set, ArchiveDate is default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private DateTime _dtArchiveDate;

        private bool _hasAttachment;

        private string _msgClass = string.Empty; // decoded message class

        /// <summary>
        /// An int, so Size cannot hold values above int.MaxValue.
        /// </summary>
        private int _msgSize;

        /// <summary>
        /// Locked and LockStatus are separate fields, and nothing here keeps them consistent with
        /// each other.
        /// </summary>
        private bool _locked = default(bool);

        private int _lockstatus = default(int);

        public DBMsg()
        {
        }

        public string Folder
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

        public DateTime ArchiveDate
        {
            get
            {
                return _dtArchiveDate;
            }
            set
            {
                _dtArchiveDate = value;
            }
        }
        public bool HasAttachment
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
        public string MsgClass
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
        public int Size
        {
            get
            {
                return this._msgSize;
            }
            set
            {
                this._msgSize = value;
            }
        }
        public bool Locked
        {
            get
            {
                return _locked;
            }
            set
            {
                _locked = value;
            }
        }
        public int LockStatus
        {
            get
            {
                return _lockstatus;
            }
            set
            {
                _lockstatus = value;
            }
        }
    }
}

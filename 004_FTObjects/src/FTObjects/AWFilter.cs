/*
 * Holds the criteria of a filter over mailbox items and gives most of them in two forms: a typed
 * property that stores what the caller set, and a read-only Value_ property that returns object
 * for use as a database parameter value. Each Value_ getter turns an unset criterion into
 * DBNull.Value, so null or empty strings, null nullables and a null or empty id array all reach
 * the database as a null. The class is marked Serializable, and the MbxLoc it holds is too, so a
 * filter can travel by binary serialization.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class AWFilter
    {
        #region Private variables
        private string _subject;

        /// <summary>
        /// Defaults to true, unlike the other flags, so a new filter has ReadFromCache set until a
        /// caller clears it.
        /// </summary>
        private bool _readfromcache = true;

        private string _folder;

        private string _from;

        private string _to;

        /// <summary>
        /// Both a null array and a zero-length array make Value_Mailbox return DBNull.Value.
        /// </summary>
        private int[] _mbxids;

        /// <summary>
        /// Null leaves the lower size bound unset and makes Value_SizeFrom return DBNull.Value; the
        /// nullable fields below follow the same rule.
        /// </summary>
        private long? _sizeFrom = null;

        private long? _sizeTo = null;

        private DateTime? _recDateFrom = null;

        private DateTime? _recDateTo = null;

        private int? _lockMBXID = null;

        /// <summary>
        /// A plain bool, so it always holds true or false and starts as false; no Value_ getter
        /// maps it to DBNull.
        /// </summary>
        private bool _isDeleted = false;

        private string _owner;

        private long? _retentionTimeFrom = null;

        private long? _retentionTimeTo = null;

        /// <summary>
        /// Created here so MbxLoc is non-null on a new filter, though the setter can still replace
        /// it with null.
        /// </summary>
        private MbxLoc _mbxLoc = new MbxLoc();

        /// <summary>
        /// Tri-state: null means unset, and true or false are stored and returned as given.
        /// </summary>
        private bool? _islocked = null;

        private bool? _hasattachment = null;

        private bool? _istagged = null;

        private bool? _iscommented = null;
        #endregion Private variables

        #region Normal properties

        public string Subject
		{
			get
			{
                return _subject;
			}
			set
			{
                _subject = value;
			}
        }
        /// <summary>
        /// string.IsNullOrEmpty treats null and "" alike, so an empty subject and an unset one both
        /// give DBNull.Value; any other string is returned unchanged.
        /// </summary>
        public object Value_Subject
        {
            get
            {
                if (string.IsNullOrEmpty(_subject))
                {
                    return DBNull.Value;
                }
                else
                {
                    return _subject;
                }
            }
        }
        public bool ReadFromCache
        {
            get
            {
                return _readfromcache;
            }
            set
            {
                _readfromcache = value;
            }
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
        /// <summary>
        /// Same null-or-empty rule as Value_Subject: "" and null both give DBNull.Value.
        /// </summary>
        public object Value_Folder
        {
            get
            {
                if (string.IsNullOrEmpty(_folder))
                {
                    return DBNull.Value;
                }
                else
                {
                    return _folder;
                }
            }
        }
		public string From 
		{
			get 
			{
				return _from;
			}
			set
			{
				_from = value;
			}
        }
        public object Value_From
        {
            get
            {
                if (string.IsNullOrEmpty(_from))
                {
                    return DBNull.Value;
                }
                else
                {
                    return _from;
                }
            }
        }

		public string To 
		{
			get 
			{
				return _to;
			}
			set
			{
				_to = value;
			}
        }
        public object Value_To
        {
            get
            {
                if (string.IsNullOrEmpty(_to))
                {
                    return DBNull.Value;
                }
                else
                {
                    return _to;
                }
            }
        }
        public int[] MbxIds
        {
            get
            {
                return this._mbxids;
            }
            set
            {
                this._mbxids = value;
            }
        }
        /// <summary>
        /// Builds a comma-separated list by string concatenation, with a trailing comma after every
        /// id: ids {3, 7} give "3,7,". Repeated ids appear as many times as they occur, and the
        /// order of the array is kept.
        /// </summary>
        public object Value_Mailbox
        {
            get
            {
                // Checked first so a null array is never iterated and an empty one yields
                // DBNull.Value rather than an empty string.
                if (_mbxids == null || _mbxids.Length == 0)
                {
                    return DBNull.Value;
                }
                string strWhere = string.Empty;
                foreach (int mbxId in _mbxids)
                {
                    strWhere = strWhere + mbxId + ",";
                }
                return strWhere;
            }
        }
        public long? SizeFrom
        {
            get
            {
                return this._sizeFrom;
            }
            set
            {
                this._sizeFrom = value;
            }
        }
        /// <summary>
        /// With a value set the getter returns it boxed as a long, so SizeFrom 1024 gives
        /// (object)1024L; null gives DBNull.Value.
        /// </summary>
        public object Value_SizeFrom
        {
            get
            {
                if (_sizeFrom == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (long)(_sizeFrom.Value);
                }
            }
        }
        public long? SizeTo
        {
            get
            {
                return this._sizeTo;
            }
            set
            {
                this._sizeTo = value;
            }
        }
        public object Value_SizeTo
        {
            get
            {
                if (_sizeTo == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (long)(_sizeTo.Value);
                }
            }
        }
        public DateTime? RecDateFrom
        {
            get
            {
                return this._recDateFrom;
            }
            set
            {
                this._recDateFrom = value;
            }
        }
        /// <summary>
        /// Returns the stored DateTime as is, keeping its Kind; no conversion to UTC or local time
        /// happens here.
        /// </summary>
        public object Value_RecDateFrom
        {
            get
            {
                if (_recDateFrom == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (DateTime)(_recDateFrom.Value);
                }
            }
        }
        public DateTime? RecDateTo
        {
            get
            {
                return this._recDateTo;
            }
            set
            {
                this._recDateTo = value;
            }
        }
        public object Value_RecDateTo
        {
            get
            {
                if (_recDateTo == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (DateTime)(_recDateTo.Value);
                }
            }
        }
        public int? LockMBXID
        {
            get
            {
                return this._lockMBXID;
            }
            set
            {
                this._lockMBXID = value;
            }
        }
        /// <summary>
        /// Null gives DBNull.Value; otherwise the id is returned boxed as an int.
        /// </summary>
        public object Value_LockMBXID
        {
            get
            {
                if (_lockMBXID == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (int)(_lockMBXID.Value);
                }
            }
        }
        public bool IsDeleted
        {
            get
            {
                return this._isDeleted;
            }
            set
            {
                this._isDeleted = value;
            }
        }
        public string Owner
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
        /// <summary>
        /// Same null-or-empty rule as the other string criteria.
        /// </summary>
        public object Value_Owner
        {
            get
            {
                if (string.IsNullOrEmpty(_owner))
                {
                    return DBNull.Value;
                }
                else
                {
                    return _owner;
                }
            }
        }
        public long? RetentionTimeFrom
        {
            get { return this._retentionTimeFrom; }
            set { this._retentionTimeFrom = value; }
        }
        /// <summary>
        /// Same null-to-DBNull rule as the size bounds; no unit conversion is applied to the value.
        /// </summary>
        public object Value_RetentionTimeFrom
        {
            get
            {
                if (_retentionTimeFrom == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (long)(_retentionTimeFrom.Value);
                }
            }
        }
        public long? RetentionTimeTo
        {
            get { return this._retentionTimeTo; }
            set { this._retentionTimeTo = value; }
        }
        public object Value_RetentionTimeTo
        {
            get
            {
                if (_retentionTimeTo == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (long)(_retentionTimeTo.Value);
                }
            }
        }

        /// <summary>
        /// Returns the held MbxLoc itself, so changes a caller makes to its arrays act on this
        /// filter.
        /// </summary>
        public MbxLoc MbxLoc
        {
            get { return this._mbxLoc; }
            set { this._mbxLoc = value; }
        }
        public bool? IsLocked
        {
            get { return this._islocked; }
            set { this._islocked = value; }
        }
        /// <summary>
        /// True and false come back as boxed bools and null as DBNull.Value, so all three states
        /// stay distinct for the database.
        /// </summary>
        public object Value_IsLocked
        {
            get
            {
                if (_islocked == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (bool)(_islocked.Value);
                }
            }
        }
        public bool? HasAttachment
        {
            get { return this._hasattachment; }
            set { this._hasattachment = value; }
        }
        /// <summary>
        /// Same tri-state mapping as Value_IsLocked.
        /// </summary>
        public object Value_HasAttachment
        {
            get
            {
                if (_hasattachment == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (bool)(_hasattachment.Value);
                }
            }
        }
        public bool? IsTagged
        {
            get { return this._istagged; }
            set { this._istagged = value; }
        }
        /// <summary>
        /// Same tri-state mapping as Value_IsLocked.
        /// </summary>
        public object Value_IsTagged
        {
            get
            {
                if (_istagged == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (bool)(_istagged.Value);
                }
            }
        }

        public bool? IsCommented
        {
            get { return this._iscommented; }
            set { this._iscommented = value; }
        }
        /// <summary>
        /// Same tri-state mapping as Value_IsLocked.
        /// </summary>
        public object Value_IsCommented
        {
            get
            {
                if (_iscommented == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return (bool)(_iscommented.Value);
                }
            }
        }
        #endregion Normal properties
    }
}

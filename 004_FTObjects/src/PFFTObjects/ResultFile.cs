using System;
using FTObjects;

namespace PFFTObjects
{
    /// <summary>
    /// Contains information about files to display them in the search result
    /// </summary>
    [Serializable]
    public class ResultFile : ArchivedFile, IResultObject
    {
        /// <summary> Serializing/Deserializing ArchivedFile </summary>
        public ResultFile(){}

        /// <summary>
        /// Set by the search that produced this result; it carries no meaning outside that one
        /// result set.
        /// </summary>
        private int _rank;
        /// <summary>
        /// rank in search result
        /// </summary>
        public int Rank
        {
            get { return _rank; }
            set { _rank = value; }
        }

        private bool _isTagged = false;
        /// <summary>
        /// Is Item Tagged
        /// </summary>
        public bool IsTagged
        {
            get { return _isTagged; }
            set { _isTagged = value; }
        }

        private bool _isCommented = false;
        /// <summary>
        /// Is Item Commented
        /// </summary>
        public bool IsCommented
        {
            get { return _isCommented; }
            set { _isCommented = value; }
        }
        /// <summary>
        /// Satisfies IResultObject by exposing DocGuid, so files and other result objects can be
        /// matched by one identifier.
        /// </summary>
        public string DocIdentifier
        {
            get 
            { 
                return this.DocGuid; 
            }
        }
        private bool _isDeleted = false;
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

        /// <summary>
        /// Stays null unless highlights were produced, so callers must check it before indexing
        /// into it.
        /// </summary>
        private HitHighlightInfo[] _hitHighlight;
        public HitHighlightInfo[] HitHighlight
        {
            get { return _hitHighlight; }
            set { _hitHighlight = value; }
        }

        /// <summary>
        /// Zero means no override; any other value is the id of the retention policy that replaced
        /// the normal one.
        /// </summary>
        private int _retentionOverride = 0;
        /// <summary>
        /// if the document was marked as Retention Override. The value is the retention policy id.
        /// </summary>
        public int RetentionOverride
        {
            get { return _retentionOverride; }
            set { _retentionOverride = value; }
        }

        private int _locationId = 0;
        public int LocationId
        {
            get { return _locationId; }
            set { _locationId = value; }
        }

        private string _locationName = string.Empty;
        public string LocationName
        {
            get { return _locationName; }
            set { _locationName = value; }
        }

        /// <summary>
        /// MinValue marks that no expiry date was set.
        /// </summary>
        private DateTime _retentionExpiresOn = DateTime.MinValue;
        public DateTime RetentionExpiresOn
        {
            get { return _retentionExpiresOn; }
            set { _retentionExpiresOn = value; }
        }
    }
}

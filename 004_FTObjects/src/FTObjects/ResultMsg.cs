using System;

namespace FTObjects
{
    /// <summary>
    /// Message class contains common properties and collections of Recipients.
    /// </summary>
    [Serializable()]
    public class ResultMsg : FullMsg, IResultObject
    {
        /// <summary>
        /// Search engines ranking of the message.
        /// </summary>
        private int _rank;

        /// <summary>
        /// Message recipient for sent message
        /// </summary>
        private string _to = string.Empty;

        /// <summary>
        /// Stores the highlight info for the search term
        /// </summary>
        private HitHighlightInfo[] _hitHighlight;

        /// <summary>
        /// Retention policy override setting.
        /// </summary>        
        private int _retentionOverride;


        public int Rank
        {
            get { return _rank; }
            set { _rank = value; }
        }

        /// <summary>
        /// A single string, separate from the To recipient array inherited from FullMsg.
        /// </summary>
        public string MessageTo
        {
            get { return _to; }
            set { _to = value; }
        }

        /// <summary>
        /// Unique identifier of the message.
        /// </summary>
        public string DocIdentifier
        {
            // Archived messages are identified by DocGuid and the rest by EntryId, so the same
            // message changes identifier once it is archived.
            get { return (this.IsArchived) ? this.DocGuid : this.EntryId; }
        }

        public ResultMsg() { }


        /// <summary>
        /// Null when no highlight information has been attached to the message.
        /// </summary>
        public HitHighlightInfo[] HitHighlight
        {
            get { return _hitHighlight; }
            set { _hitHighlight = value; }
        }

        public int RetentionOverride
        {
            get { return _retentionOverride; }
            set { _retentionOverride = value; }
        }


    }
}

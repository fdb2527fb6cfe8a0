/*
 * Defines the holders a search engine returns. BaseResult carries counts, a search size, a
 * full-result flag and a list of DBServer entries, and SearchResult extends it with the array of
 * matched ResultMsg documents. SearchSummary records the start and end times, hit count and size
 * of one search. DBServer pairs a server name with an error text. In the IFT contracts,
 * GetTotalCount returns a BaseResult, while the similar-document and message search calls return a
 * SearchResult.
 */
using System;
using System.Collections.Generic;

namespace FTObjects
{
    /// <summary>
    /// Base class of a result object.
    /// </summary>
    [Serializable()]
    public class BaseResult
    {
        private bool _fullResult;
        private int _totalCount;
        private int _loadedCount;
        private long _searchSize;
        private int _hitCount;
        /// <summary>
        /// Starts as an empty list so callers can add entries without a null check; the setter can
        /// still replace it with null.
        /// </summary>
        private List<DBServer> _dbServerState = new List<DBServer>();

        public BaseResult() { }

        public bool FullResult
        {
            get { return _fullResult; }
            set { _fullResult = value; }
        }

        public int TotalCount
        {
            get { return _totalCount; }
            set { _totalCount = value; }
        }

        public int LoadedCount
        {
            get { return _loadedCount; }
            set { _loadedCount = value; }
        }

        public long SearchSize
        {
            get { return _searchSize; }
            set { _searchSize = value; }
        }
        
        public int HitCount
        {
            get { return _hitCount; }
            set { _hitCount = value; }
        }

        public List<DBServer> DBServersState
        {
            get { return _dbServerState; }
            set { _dbServerState = value; }
        }
    }

    [Serializable()]
    public class SearchSummary
    {
        /// <summary>
        /// Both times stay at DateTime.MinValue until they are assigned.
        /// </summary>
        private DateTime _searchStart = DateTime.MinValue;
        
        private DateTime _searchEnd = DateTime.MinValue;

        private int _hitscount;

        private long _searchSize;
        
        public SearchSummary() { }

        public DateTime SearchStart
        {
            get { return _searchStart; }
            set { _searchStart = value; }
        }

        public DateTime SearchEnd
        {
            get { return _searchEnd; }
            set { _searchEnd = value; }
        }


        public int HitsCount
        {
            get { return _hitscount; }
            set { _hitscount = value; }
        }


        public long SearchSize
        {
            get { return _searchSize; }
            set { _searchSize = value; }
        }
    }

    [Serializable()]
    public class DBServer
    {

        public DBServer() { }

        /// <summary>
        /// Name and error text start as empty strings rather than null.
        /// </summary>
        private string _dbServerName = "";
        public string DBServerName
        {
            get { return _dbServerName; }
            set { _dbServerName = value; }
        }

        private string _thrownError = "";
        public string ThrownError
        {
            get { return _thrownError; }
            set { _thrownError = value; }
        }

    }

    [Serializable()]
    public class SearchResult : BaseResult
    {
        /// <summary>
        /// These marker strings are static and public, so every SearchResult in the process shares
        /// them, and reassigning one affects all results.
        /// </summary>
        public static String HitStartTag = "[pamhitstart]";
        public static String HitEndTag = "[pamhitend]";

        /// <summary>
        /// Starts as a zero-length array, not null.
        /// </summary>
        private ResultMsg[] _docs = new ResultMsg[0];

        public SearchResult() { }

        public ResultMsg[] Docs
        {
            get { return _docs; }
            set { _docs = value; }
        }
    }
}

using System;
using FTObjects;

namespace PFFTObjects
{
    /// <summary>
    /// Contains search results
    /// </summary>
    [Serializable]
    public class SearchResult : BaseResult
    {
        /// <summary> Serializing/Deserializing ArchivedFile </summary>
        public SearchResult(){}
        /// <summary>
        /// Stays null unless assigned, and may hold no files even when matches exist.
        /// </summary>
        private ResultFile[] _files;
        /// <summary>
        /// documents found in the search. Might be empty if LimitResultFiles was set to false in the search options.
        /// </summary>
        public ResultFile[] Files
        {
            get { return _files; }
            set { _files = value; }
        }
    }
}

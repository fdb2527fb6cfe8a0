using System;
using System.Collections.Generic;

namespace FTObjects
{
    /// <summary>
    /// The result of an export run: counts plus the failed items.
    /// </summary>
    [Serializable]
    public class ExportResult
    {
        /// <summary>
        /// Number of exported items
        /// </summary>
        private int _processedCount;
        /// <summary>
        /// Number of items that failed with exporting
        /// </summary>
        private int _failedCount;
        /// <summary>
        /// Failed export GUIDs and reason why
        /// </summary>
        private List<KVP<string, string>> _failedGUIDs=new List<KVP<string,string>>();
        /// <summary>
        /// Backs Note and starts empty; the three-argument constructor also resets it to empty.
        /// </summary>
        private String _errMsg=String.Empty;

        public int ProcessedCount
        {
            get { return _processedCount; }
            set { _processedCount = value; }
        }
        public int FailedCount
        {
            get { return _failedCount; }
            set { _failedCount = value; }
        }
        /// <summary>
        /// LogKey is GUID, and LogValue is reason
        /// </summary>
        public List<KVP<string, string>> FailedGUIDs
        {
            get
            {
                return _failedGUIDs;
            }
            set
            {
                _failedGUIDs = value;
            }
        }
        /// <summary>
        /// Generic note, not specific to export
        /// </summary>
        public String Note
        {
            get { return _errMsg; }
            set { _errMsg = value; }
        }

        public ExportResult()
        {
        }
        /// <summary>
        /// Keeps the list passed in rather than copying it, so a null list makes FailedGUIDs null.
        /// </summary>
        public ExportResult(int processedCount,int failedCount, List<KVP<string,string>> failedGUIDs)
        {
            _processedCount = processedCount;
            _failedCount = failedCount;
            _failedGUIDs = failedGUIDs;
            _errMsg = string.Empty;
        }
        public ExportResult(int processedCount, int failedCount, List<KVP<string, string>> failedGUIDs, String noteToDisplay)
        {
            _processedCount = processedCount;
            _failedCount = failedCount;
            _failedGUIDs = failedGUIDs;
            _errMsg = noteToDisplay;
        }
    }
}

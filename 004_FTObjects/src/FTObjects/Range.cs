using System;
using System.Xml.Serialization;

namespace FTObjects
{
    /// <summary>
    /// Object containing the range of search results to be returned.
    /// </summary>
    [Serializable()]
    public class Range
    {
        private int _from;
        private int _count;

        /// <summary>
        /// First item of the result set.
        /// </summary>
        [XmlAttribute()]
        public int From
        {
            get { return _from; }
            set { _from = value; }
        }

        /// <summary>
        /// Number of items the result set contains
        /// </summary>
        [XmlAttribute()]
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        private string _sortColumn = string.Empty;

        [XmlAttribute()]
        public string SortColumn
        {
            get { return _sortColumn; }
            set { _sortColumn = value; }
        }

        private bool _sortAscending = true;

        [XmlAttribute()]
        public bool SortAscending
        {
            get { return _sortAscending; }
            set { _sortAscending = value; }
        }

        public Range() { }

        /// <summary>
        /// Unsorted by default: an empty sort column and ascending order.
        /// </summary>
        public Range(int from, int count) : this(from, count, string.Empty, true)
        {
            
        }

        public Range(int from, int count, string sortColumn, bool sortAscending)
        {
            _from = from;
            _count = count;
            _sortColumn = sortColumn;
            _sortAscending = sortAscending;
        }
    }
}

/*
 * A facet entry whose id, count and subfolder flag are set only through the constructor, while
 * DisplayText stays settable; the parameterless constructor leaves all four at their defaults.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class Facet
    {
        /// <summary>
        /// Public constants for callers; nothing in this class reads them.
        /// </summary>
        public const string DayPrefix = "D:";
        public const string MonthPrefix = "M:";
        public const string YearPrefix = "Y:";

        public const string DateFormat = "yyyyMMdd";

        object _id;
        string _displayText;
        int _count;
        bool _hasSubFolders;

        public object Id
        {
            get { return this._id; }
        }

        public string DisplayText
        {
            get { return this._displayText; }
            set { this._displayText = value; }
        }

        public int Count
        {
            get { return this._count; }
        }

        public bool HasSubFolders
        {
            get { return this._hasSubFolders; }
        }

        public Facet()
        {
        }

        public Facet(object id, string displayText, int count, bool hasSubFolders)
        {
            this._id = id;
            this._displayText = displayText;
            this._count = count;
            this._hasSubFolders = hasSubFolders;
        }
    }
}

using System;

namespace FTObjects
{
    /// <summary>
    /// Contains Tag objects to search
    /// </summary>
    [Serializable]
    public class SearchTags
    {
        public SearchTags() { }
        /// <summary>
        /// search tag objects with all tags or any tag (true = and-comparison)
        /// </summary>
        private bool _allTags = true;
        /// <summary>
        /// search tag objects with all tags or any tag (true = and-comparison)
        /// </summary>
        public bool AllTags
        {
            get { return _allTags; }
            set { _allTags = value; }
        }

        private string[] _tagGuids = new string[] { };
        public string[] TagGuids
        {
            get { return _tagGuids; }
            set { _tagGuids = value; }
        }

        /// <summary>
        /// Also false when TagGuids was set to null, which is why callers check this instead of the
        /// array.
        /// </summary>
        public bool HasTags
        {
            get { return _tagGuids != null && _tagGuids.Length > 0; }
        }
    }
}

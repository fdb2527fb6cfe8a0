/*
 * Holds one directory search result. Name, CN, path, object type and container flag are fixed at
 * construction, while DisplayName starts empty and can be set; GetAllADMembers reads the Path of
 * the single match to load the group.
 */
using System;

namespace PostProcessRecipients
{
    [Serializable]
    class XChild
    {
        private string _name;
        private string _cn;
        private string _path;
        private XObjectTypes _objectType;
        private bool _isContainer;
        private string _displayName;

        internal XChild(string name, string cn, string path, XObjectTypes objectType, bool isContainer)
        {
            _name = name;
            _cn = cn;
            _path = path;
            _objectType = objectType;
            _isContainer = isContainer;
            _displayName = string.Empty;
        }

        internal string CN { get { return _cn; } }
        internal string Path { get { return _path; } }
        internal string Name { get { return _name; } }
        internal XObjectTypes ObjectType { get { return _objectType; } }
        internal bool IsContainer { get { return _isContainer; } }
        internal string DisplayName { get { return _displayName; } set { _displayName = value; } }
    }
}

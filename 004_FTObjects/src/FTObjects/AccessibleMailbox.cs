/*
 * Describes one mailbox a user may reach, either in full or only through a list of allowed
 * folders, which can be checked by folder id or by path.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace FTObjects
{
    /// <summary>
    /// Both this class and the nested Folder are marked serializable, because Folder objects are
    /// held in AllowedFolders.
    /// </summary>
    [Serializable]
    public class AccessibleMailbox
    {
        private int _mbxId;
        /// <summary>
        /// The field is public and also exposed through Flag, so writing either one changes the
        /// same value.
        /// </summary>
        public int _flag = 0;
        private List<Folder> _allowedFolders = new List<Folder>();
        /// <summary>
        /// Defaults to true, so the parameterless constructor gives a fully accessible mailbox with
        /// an empty folder list.
        /// </summary>
        private bool _fullyAccessible = true;

        public AccessibleMailbox() { }

        public AccessibleMailbox(int mbxId, bool fullyAccessible)
        {
            _mbxId = mbxId;
            _fullyAccessible = fullyAccessible;
        }

        public int MBXID
        {
            get { return _mbxId; }
            set { _mbxId = value; }
        }

        public int Flag
        {
            get { return _flag; }
            set { _flag = value; }
        }

        public List<Folder> AllowedFolders
        {
            get { return _allowedFolders; }
            set { _allowedFolders = value; }
        }

        public bool FullyAccessible
        {
            get { return _fullyAccessible; }
            set { _fullyAccessible = value; }
        }

        /// <summary>
        /// Linear scan of AllowedFolders by id. It does not consult FullyAccessible, so it returns
        /// false for an empty list even when the mailbox is fully accessible.
        /// </summary>
        public bool ContainsFolder(int folderId)
        {
            foreach (Folder f in _allowedFolders)
            {
                if (f.Id == folderId)
                {
                    return true;
                }
            }
            return false;
        }
        public bool ContainsFolder(string fullpath)
        {
            foreach (Folder f in _allowedFolders)
            {
                // Both paths are HTML-decoded before a case-insensitive invariant comparison. For
                // example, a stored path of Inbox&amp;Sent matches inbox&Sent.
                if (string.Compare(HttpUtility.HtmlDecode(f.Path), HttpUtility.HtmlDecode(fullpath), System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        [Serializable]
        public class Folder
        {
            private int _id = 0;
            private string _path = null;
            public int Id
            {
                get { return _id; }
                set { _id = value; }
            }
            public string Path
            {
                get { return _path; }
                set { _path = value; }
            }
            public Folder(){}
            public Folder(int id, string path)
            {
                _id = id;
                _path = path;
            }
        }
    }
}

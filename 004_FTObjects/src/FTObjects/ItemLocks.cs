/*
 * Pairs an item GUID string with the mailbox ids of a lock result; both start empty rather than
 * null.
 */
using System;

namespace FTObjects
{
    [Serializable]
    public class ItemLocks
    {
        string _docguid = string.Empty;

        int[] _lockresultmailbox = new int[] { };

        public string ItemGUID
        {
            get { return this._docguid; }
            set { this._docguid = value; }
        }
        public int[] LockResultMailbox
        {
            get { return this._lockresultmailbox; }
            set { this._lockresultmailbox = value; }
        }
    }
}

/*
 * Carries tag rows as read from the database. MsgTag holds the id, the name and a shared GUID
 * string, and MsgTagCount adds the number of tagged documents and whether the tag is global. Name
 * and CommonGuid start as empty strings rather than null.
 */
using System;

namespace PostProcessAutoTagging.Classes
{   
    [Serializable]
    public class MsgTag
    {
        int _id;
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _commonGuid = string.Empty;
        public string CommonGuid
        {
            get { return _commonGuid; }
            set { _commonGuid = value; }
        }

    }

    [Serializable]
    public class MsgTagCount : MsgTag
    {
        private int _docCount;
        public int DocCount
        {
            get { return _docCount; }
            set { _docCount = value; }
        }

        /// <summary>
        /// if OWNER_MBXID is NULL (=global tag)
        /// </summary>
        
        private bool _isGlobal = true;
        /// <summary>
        /// Stays true until GetMsgTags sets it from the row.
        /// </summary>
        public bool IsGlobal
        {
            get { return _isGlobal; }
            set { _isGlobal = value; }
        }
    }
}

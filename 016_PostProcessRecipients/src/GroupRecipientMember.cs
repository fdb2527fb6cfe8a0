/*
 * Carries one stored member of a distribution-list recipient set: the set id, the recipient id,
 * the member's SID and display name. GetMembersForOneDLRecipient fills one per row, and
 * ResolvingDLMembers compares their Sid values with freshly read members.
 */
using System;

namespace PostProcessRecipients
{
    [Serializable]
    class GroupRecipientMember
    {
        private string _dlRecipID;
        private int _recipID;
        private string _sid;
        private string _displayName;

        public GroupRecipientMember()
        {

        }

        /// <summary>
        /// Copies all four values as given; the parameterless constructor leaves the strings null
        /// and RecipID zero.
        /// </summary>
        public GroupRecipientMember(string dlRecipID, int recipID, string sid, string displayName)
        {
            _dlRecipID = dlRecipID;
            _recipID = recipID;
            _sid = sid;
            _displayName = displayName;
        }

        public string DLRecipID
        {
            get { return _dlRecipID; }
            set { _dlRecipID = value; }
        }

        public int RecipID
        {
            get { return _recipID; }
            set { _recipID = value; }
        }

        public string Sid
        {
            get { return _sid; }
            set { _sid = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }
    }
}

/*
 * Holds one mailbox's attributes as serializable string properties. GetAllADMembers returns them
 * as dictionary values, and ResolvingDLMembers uses each entry's SID and DisplayName to store the
 * members of a distribution-list recipient set.
 */
using System;

namespace PostProcessRecipients
{
    [Serializable]
    class MailboxInfo
    {
        #region building block
        private string _alias = string.Empty;
        private string _displayName = string.Empty;
        private string _logonName = string.Empty;
        private string _email = string.Empty;
        private string _mailboxDN = string.Empty;
        private string _LDAPPath = string.Empty;
        private string _SID = string.Empty;
        private string _domain = string.Empty;
        #endregion

        /// <summary>
        /// The constructor sets every field to an empty string, so a fresh instance reads as empty
        /// on every property rather than null; a setter can still store null.
        /// </summary>
        public MailboxInfo()
        {
            _alias = string.Empty;
            _displayName = string.Empty;
            _logonName = string.Empty;
            _email = string.Empty;
            _mailboxDN = string.Empty;
            _LDAPPath = string.Empty;
            _SID = string.Empty;
            _domain = string.Empty;
        }
        public string Alias
        {
            get
            {
                return _alias;
            }
            set
            {
                _alias = value;
            }
        }
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }
        public string LogonName
        {
            get { return _logonName; }
            set { _logonName = value; }
        }
        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }
        public string MailboxDN
        {
            get { return _mailboxDN; }
            set { _mailboxDN = value; }
        }
        public string LDAPPath
        {
            get { return _LDAPPath; }
            set { _LDAPPath = value; }
        }
        /// <summary>
        /// SID is the value ResolvingDLMembers passes to AddDLRecipMember, while its later match
        /// against stored members checks the dictionary keys, not this property.
        /// </summary>
        public string SID
        {
            get { return _SID; }
            set { _SID = value; }
        }
        public string DomainName
        {
            get { return _domain; }
            set { _domain = value; }
        }
    }
}

/*
 * Holds one directory group's attributes as a serializable set of string and date properties.
 * GetAllADMembers receives one from ADClass.GetOneGroupFromAD, reads its SID to list the group's
 * members, and keeps it in a static cache keyed by group name.
 */
using System;
using System.DirectoryServices;

namespace PostProcessRecipients
{
    [Serializable]
    class GroupInfo
    {
        #region building block
        /// <summary>
        /// Every string field starts as an empty string and each date as DateTime.MinValue, so an
        /// unset value reads as empty rather than null unless a setter assigns null.
        /// </summary>
        private string _name = string.Empty;
        private string _displayName = string.Empty;
        private string _alias = string.Empty;
        private string _emailAddress = string.Empty;
        private string _ldapPath = string.Empty;
        private string _guid = string.Empty;
        private DateTime _creationDate = DateTime.MinValue;
        private DateTime _modificationDate = DateTime.MinValue;
        private string _SID = string.Empty;
        private string _domain = string.Empty;
        #endregion

        public GroupInfo()
        {

        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        /// <summary>
        /// RDN reads and writes the same field as Name, so setting either one changes both.
        /// </summary>
        public string RDN
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Alias
        {
            get { return _alias; }
            set{ _alias = value;}
        }

        public string EmailAddress
        {
            get { return _emailAddress; }
            set { _emailAddress = value; }
        }

        public string LDAPPath
        {
            get { return _ldapPath; }
            set { _ldapPath = value; }
        }

        public string GUID
        {

            get { return _guid; }
            set { _guid = value; }
        }

        public DateTime CreationDate
        {
            get { return _creationDate; }
            set { _creationDate = value; }
        }

        /// <summary>
        /// ModificationDate has no setter, so code outside this class cannot change it.
        /// </summary>
        public DateTime ModificationDate
        {
            get { return _modificationDate;}
        }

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

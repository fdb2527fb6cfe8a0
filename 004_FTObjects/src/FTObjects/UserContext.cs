/*
 * Carries the identity and rights of the user a search runs for: account and display names, SID,
 * an optional mailbox id, a location, allowed rights, and credentials that live only in memory.
 * The credentials are excluded from both binary and XML serialization. MBXID and AllowedUserRights
 * are left out of the XML when unset or empty.
 */
using System;
using System.Xml;

namespace FTObjects
{
    /// <summary>
    /// Explains the effectuse user context
    /// </summary>
    [Serializable]
    public class UserContext
    {
        public UserContext() { }
        private string _userName;
        /// <summary>
        /// Only the location name starts as an empty string; user name, display name and SID start
        /// null.
        /// </summary>
        private string _locationname = string.Empty;
        private string _udispName;
        private string _sid;
        private int? _mbxId;
        private bool _activated;
        private int _locationid;
        private MbxLoc _location = new MbxLoc();
        private string[] _allowedUserRights = new string[] { };
        private bool _isO365User = false;
        private bool _isSuperUser = false;
        /// <summary>
        /// NonSerialized, so a binary clone or deserialized copy has null credentials.
        /// </summary>
        [NonSerialized]
        private System.Net.ICredentials _currentCredentials;

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string UserNameShort
        {
            get 
            { 
                if (_userName.Contains("\\"))
                {
                    return _userName.Split('\\')[1];
                }
                else
                {
                    return _userName;
                }
            }
        }

        public string UserDisplayName
        {
            get { return _udispName; }
            set { _udispName = value; }
        }

        public string SID
        {
            get { return _sid; }
            set { _sid = value; }
        }

        public int? MBXID
        {
            get { return _mbxId; }
            set { _mbxId = value; }
        }

        /// <summary>
        /// Reads the nullable value directly and throws InvalidOperationException when MBXID has no
        /// value, so check MBXIDSpecified first.
        /// </summary>
        public int MailboxId
        {
            get { return _mbxId.Value; }
        }

        public bool Activated
        {
            get { return _activated; }
            set { _activated = value; }
        }

        public int LocationId
        {
            get { return _locationid; }
            set { _locationid = value; }
        }

        public string LocationName
        {
            get { return _locationname; }
            set { _locationname = value; }
        }

        public MbxLoc Location
        {
            get { return _location; }
            set { _location = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool MBXIDSpecified
        {
            // Tells XmlSerializer to leave MBXID out when it has no value.
            get { return _mbxId.HasValue; }
        }

        public string[] AllowedUserRights
        {
            get { return _allowedUserRights; }
            set { _allowedUserRights = value; }
        }

        public bool IsO365User
        {
            get { return _isO365User; }
            set { _isO365User = value; }
        }

        public bool IsSuperUser
        {
            get { return _isSuperUser; }
            set { _isSuperUser = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public bool AllowedUserRightsSpecified
        {
            // Reads Length directly, so it relies on AllowedUserRights being non-null, as it is by
            // default.
            get { return _allowedUserRights.Length > 0; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public System.Net.ICredentials CurrentCredentials
        {
            get { return _currentCredentials; }
            set { _currentCredentials = value; }
        }
    }
}

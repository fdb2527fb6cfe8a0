/*
 * Holds the metadata of a saved search, and in a nested class the users it is shared with, shaped
 * for XML serialization. Id, Name and CommonGUID are written as attributes, the two timestamps as
 * elements, and Comment, Owner, ReadOnly and IsPublic are left out of the XML entirely.
 */
using System;
using System.Xml;

namespace FTObjects
{
    /// <summary>
    /// Contains information about search object for existing search queries
    /// </summary>
    [Serializable]
	public class SearchInfo
    {
        /// <summary>
        /// A user a saved search is shared with. Id, Name and Hint are written as XML attributes,
        /// while LocationId has no attribute and is therefore written as a child element.
        /// </summary>
        [Serializable]
        public class SharedUser
        {
            private int _locId = 0;

            [System.Xml.Serialization.XmlAttribute()]
            public string Id
            {
                get { return _id; }
                set { _id = value; }
            }
            [System.Xml.Serialization.XmlAttribute()]
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }
            [System.Xml.Serialization.XmlAttribute()]
            public string Hint
            {
                get { return _hint; }
                set { _hint = value; }
            }
            private string _id = string.Empty;
            private string _name = string.Empty;
            private string _hint = string.Empty;


            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to create instances when
            /// deserializing.
            /// </summary>
            public SharedUser() { }

            public SharedUser(string id, string name, string hint)
            {
                _id = id;
                _name = name;
                _hint = hint;
            }

            public int LocationId
            {
                get { return _locId; }
                set { _locId = value; }
            }
        }
        /// <summary>
        /// String fields start as empty strings, not null, so a new instance reads back empty
        /// values and XML attributes are written with empty text.
        /// </summary>
        private string _id = string.Empty;
        private string _name = string.Empty;
        private string _comment = string.Empty;
        private string _owner = string.Empty;
        private bool _readonly = false;
        private bool _ispublic = false;
        private string _commonGUID = string.Empty;

        /// <summary>
        /// Public nullable fields. XmlSerializer writes them as elements, and binary serialization
        /// copies them with the rest of the fields.
        /// </summary>
        public System.Nullable<DateTime> CreatedOn;
        public System.Nullable<DateTime> ModifiedOn;

        /// <summary>
        /// search query id
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// user defined name of the query
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// XmlIgnore keeps Comment, Owner, ReadOnly and IsPublic out of any XML round trip. Binary
        /// serialization works on fields and still carries them.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public string Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public bool ReadOnly
        {
            get { return _readonly; }
            set { _readonly = value; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public bool IsPublic
        {
            get { return _ispublic; }
            set { _ispublic = value; }
        }

        /// <summary>
        /// Written as an attribute alongside Id and Name, so all three survive an XML round trip.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string CommonGUID
        {
            get { return _commonGUID; }
            set { _commonGUID = value; }
        }
	}
}

/*
 * Selects which kinds of content a query covers, using five flags written as short XML attributes
 * on the Scope element. By default neither mail nor files are selected. Document search covers
 * live documents but not deleted ones.
 */
using System;
using System.Xml;

namespace FTObjects
{
    [Serializable]
    public class SearchScope
    {
        private bool _searchMails = false;
        private bool _searchFiles = false;
        private bool _searchInDocs = true;
        private bool _searchInDeletedDocs = false;
        private bool _searchInLiveDocs = true;

        /// <summary>
        /// AttributeName sets the name used in XML, so serialized queries say Mails and not
        /// SearchMails. Changing it would stop XML text written with the old name from mapping onto
        /// this property.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Mails")]
        public bool SearchMails
        {
            get { return _searchMails; }
            set { _searchMails = value; }
        }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Files")]
        public bool SearchFiles
        {
            get { return _searchFiles; }
            set { _searchFiles = value; }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "InDocs")]
        public bool SearchInDocs
        {
            get { return _searchInDocs; }
            set { _searchInDocs = value; }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "InDeletedDocs")]
        public bool SearchInDeletedDocs
        {
            get { return _searchInDeletedDocs; }
            set { _searchInDeletedDocs = value; }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "InLiveDocs")]
        public bool SearchInLiveDocs
        {
            get { return _searchInLiveDocs; }
            set { _searchInLiveDocs = value; }
        }
    }
}

/*
 * Holds a list of attachment records (name, index, size, conid) and converts it to and from an XML
 * string with an ATTACHMENTS root and one ATTACHMENT element per entry, each field written as an
 * attribute. Entries live in an ArrayList that XmlSerializer reaches only through the Properties
 * array: the getter copies the list out when serializing, and the setter refills it when
 * deserializing. SerializeXml writes through the indented writer with no XML declaration and no
 * namespace attributes, and DeserializeXml reads the string back as UTF-8 bytes.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Collections;

namespace JalvaTo
{
    [XmlInclude(typeof(AttachmentInfoEntry))]
    [Serializable()]
    public class AttachmentInfoEntry
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("index")]
        public int   Index;

        [XmlAttribute("size")]
        public int   Size;

        [XmlAttribute("conid")]
        public long  Conid;

        public AttachmentInfoEntry()
        {}

        public AttachmentInfoEntry( string name, int index, int size, long conid )
        {
            Name  = name;
            Index = index;
            Size  = size;
            Conid = conid;
        }
    }

    [XmlRoot("ATTACHMENTS")]
    public class AttachmentInfo
    {
        /// <summary>
        /// Backing store for the entries, kept in the order they were added or deserialized.
        /// </summary>
        protected ArrayList attachments;

        public AttachmentInfo()
        {
            attachments = new ArrayList();
        }

        [XmlElement("ATTACHMENT")]
        public AttachmentInfoEntry[] Properties
        {
            set
            {
                // Null is same as empty array, just stay empty.
                if ( value == null )
                    return;

                // Add all entries.
                AttachmentInfoEntry[] attachs = value;
                // Clearing first makes the setter replace entries rather than append, so the list
                // ends up equal to the given array.
                attachments.Clear();
                foreach( AttachmentInfoEntry entry in attachs )
                    attachments.Add( entry );
            }

            get
            {
                // Now the .NET XML serializer accepts arrays, so copy entries to an array.
                AttachmentInfoEntry[] attachs = new AttachmentInfoEntry[attachments.Count];
                // The returned array is a new one, so replacing items in it does not change the
                // stored list.
                attachments.CopyTo( attachs );

                return attachs;
            }
        }

        public void AddAttachment( string name, int index, int size, long conid )
        {
            attachments.Add( new AttachmentInfoEntry(name, index, size, conid) );
        }

        public static string SerializeXml( AttachmentInfo info )
        {
            try
            {
                // Serialize info structure.
                XmlSerializer xs = new XmlSerializer( typeof(AttachmentInfo) );
                StringWriter  sw = new StringWriter();
                XmlWriter xw = new XmlTextWriterFormattedNoDeclaration( sw );
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // xmlns:xsi and xmlns:xsd attributes to the root.
                ns.Add(String.Empty, String.Empty);
                xs.Serialize( xw, info, ns);
                UTF8Encoding utf8 = new UTF8Encoding();
                return sw.ToString();
            }
            catch
            {
                // Any failure yields null, so callers must check the result.
                return null;
            }
        }

        public static AttachmentInfo DeserializeXml(string serialized)
        {
            try
            {
                // Create serializer for info structure.
                XmlSerializer xs = new XmlSerializer( typeof(AttachmentInfo) );

                // Convert string to UTF8 bytes and create a mem stream of them..
                UTF8Encoding utf8       = new UTF8Encoding();
                AttachmentInfo newInfo = null;

                using ( MemoryStream   memStm   = new MemoryStream(utf8.GetBytes(serialized)) ) {
                    // Deserialize the info structure.
                    newInfo = (AttachmentInfo) xs.Deserialize( memStm );
                }

                return newInfo;
            }
            catch
            {
                // A failure here, including malformed XML or a null string, gives an empty
                // AttachmentInfo rather than null.
                return new AttachmentInfo();
            }
        }
    }
}

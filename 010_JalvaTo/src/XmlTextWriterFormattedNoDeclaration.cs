/*
 * An XML writer that indents its output and skips the XML declaration, so serialized text starts
 * directly at the root element.
 */
using System.IO;
using System.Xml;

namespace JalvaTo
{
    public class XmlTextWriterFormattedNoDeclaration : XmlTextWriter
    {
        public XmlTextWriterFormattedNoDeclaration(TextWriter w) : base(w)
        {
            Formatting = Formatting.Indented;
        }

        public override void WriteStartDocument()
        {
            //Do nothing here  
        }
    }
}

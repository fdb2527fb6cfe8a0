/*
 * Holds an attachment's name, file id and integer type, and derives two views from them.
 * FixedAttachmentName and IsCompressed read the same name and type fields. IsCompressed gets the
 * extension through GetExtensionSafe, which lower-cases it, so the comparison with ".zip" does not
 * depend on case. Types 1 and 4 are the only values these properties test; any other type leaves
 * the name unchanged and is reported as not compressed.
 */
using System;
using System.IO;

namespace FTObjects
{
    /// <summary>
    /// Object to hold common properties of attachments
    /// </summary>
    [Serializable()]
    public class Attachment
    {
        public Attachment()
        {
            
        }

        private string _attachmentName = string.Empty;

        private string _fileId = string.Empty;

        /// <summary>
        /// Backward compatable accessor since conditional logic in getter.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetExtensionSafe(string filename)
        {
            string ext = string.Empty;
            try
            {
                // Path.GetExtension returns the text from the last dot on, or empty when there is
                // no dot, and null for a null name; both null and empty end as an empty result
                // below.
                ext = Path.GetExtension(filename);
            }
            catch (ArgumentException)
            { 
                // Reached when the name holds characters the path API rejects. Those characters
                // are removed first so that the manual search for the last dot works on the
                // cleaned text.
                foreach (char invalid in Path.GetInvalidFileNameChars())
                {
                    filename = filename.Replace(invalid.ToString(), string.Empty);
                }
                foreach (char invalid in Path.GetInvalidPathChars())
                {
                    filename = filename.Replace(invalid.ToString(), string.Empty);
                }
                // Takes everything from the last dot, the dot included; for example, a cleaned
                // "a.b.Doc" gives ".Doc", which is lowered to ".doc" below.
                int indexDot = filename.LastIndexOf('.');
                if (indexDot > -1)
                    ext = filename.Substring(indexDot);
            }
            if (!string.IsNullOrEmpty(ext))
                return ext.ToLowerInvariant();
            return string.Empty;
        }
        
        public string AttachmentName
        {
            get { return _attachmentName; }
            set { _attachmentName = value; }
        }

        public string FixedAttachmentName
        {
            get
            {
                // Only type 1 names ending in ".zip", in any case, lose their last four
                // characters; for example, "report.doc.ZIP" becomes "report.doc".
                if (_attType == 1 && _attachmentName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                {
                    return _attachmentName.Remove(_attachmentName.Length - 4, 4);
                }
                return _attachmentName; 
            }
        }
        
        public bool IsCompressed
        {
            get
            {
                string ext = GetExtensionSafe(_attachmentName);
                return ((this._attType == 1 && string.Compare(ext, ".zip", StringComparison.CurrentCulture) == 0) || this._attType == 4);
            }
        }

        public string FileId
        {
            get { return _fileId; }
            set { _fileId = value; }
        }


        private int _attType;

        public int AttachmentType
        {
            get { return _attType; }
            set { _attType = value; }
        }
    }

}

/*
 * Holds the three values that describe one content of a document, fixed at construction. The
 * plugin reads HSMID from each instance to build that content's row and its content ID.
 */
namespace PostProcessSelvono
{
    class ContentInfo
    {
        private long _hsmId;
        private long _contentId;
        private int _contentType;

        internal long HSMID
        {
            get
            {
                return _hsmId;
            }
        }
        internal long ContentID
        {
            get
            {
                return _contentId;
            }
        }
        internal int ContentType
        {
            get
            {
                return _contentType;
            }
        }

        /// <summary>
        /// Stores the arguments as given, without checking any of them.
        /// </summary>
        public ContentInfo(long hsmId, long contentId, int contentType)
        {
            _hsmId = hsmId;
            _contentId = contentId;
            _contentType = contentType;
        }

    }
}

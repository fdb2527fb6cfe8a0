using System;
using System.Data;

namespace Documents
{
    /// <summary>
    /// Class representing postprocessing document which shell be processed
    /// </summary>
    public class WorkItem
    {
        /// <summary>
        /// Set to 0 when a worker starts; the plug-in fills in the document id and errCount, which
        /// ProcessOneDocument reads after ProcessWorkItem returns.
        /// </summary>
        public Int64 doc_Id = 0;
        public DataRow dr;
        public int errCount = 0;
        public bool Abort = false;
        public int workID = 0;
    }

}

/*
 * Holds an archive server's id and name together with a retrieve server name, and both names start
 * as string.Empty rather than null.
 */
using System;
namespace FTObjects
{
	[Serializable]
	public class FpMachine
	{
        #region Private fields
        /// <summary>
        /// IdFPMachine
        /// </summary>
        int _archiveServerId;
        /// <summary>
        /// FPMachine name
        /// </summary>
		string _archiveServer = string.Empty;
		/// <summary>
		/// Kept apart from _archiveServer, so the retrieve server can differ from the archive
		/// server; it is empty until set.
		/// </summary>
		string _retrieveServer = string.Empty;
        #endregion Private fields

        public int ArchiveServerId
        {
            get
            {
                return _archiveServerId;
            }
            set
            {
                _archiveServerId = value;
            }
        }
        public string ArchiveServer
        {
            get
            {
                return _archiveServer;
            }
            set
            {
                _archiveServer = value;
            }
        }
        public string RetrieveServer
        {
            get
            {
                return _retrieveServer;
            }
            set
            {
                _retrieveServer = value;
            }
        }
	}
}

/*
 * Handles each document version selected for post processing by reading its content rows through
 * DB, building an IndexingMsg and sending it to a remote full-text object over .NET Remoting TCP.
 * ProcessElements creates the DB from the per-program configuration before base processing runs
 * and calls ProcessDocument, so _db must exist first. FTSv connects lazily on first use and caches
 * the proxy, and ThreadsStopped asks it to save its index after base handling. SPGetDocuments and
 * SPGetDocumentsErr give the stored procedure names for selecting documents and error documents
 * per database type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Configuration;

using Documents;
using PAMPostProcessAssembly;
using BraroRo.Data;
using FTObjects;

namespace PostProcessPAMSearchIndexDel
{
    public class SearchIndexPluginDel : ExchangePAMPostProcessBaseVersion
    {
        /// <summary>
        /// Null until ProcessElements runs; ProcessDocument depends on it being set.
        /// </summary>
        private DB _db;
        /// <summary>
        /// Static, so every instance in the process shares one registered client channel of this
        /// name.
        /// </summary>
        private static string channelname = "PostProcessPAMSearchChannel";
        /// <summary>
        /// Cached remote proxy returned by FTSv.
        /// </summary>
        private IFTRemoteObject _ftsv;

        /// <summary>
        /// One content row: HSMID 0 means the file is located by HSMGUID instead.
        /// </summary>
        public class HsmDoc
        {
            public long HSMID;
            public string HSMGUID;
            public string Filename = string.Empty;
            public int AttachmentIndex;
            public int AttachmentType;
        }

        public SearchIndexPluginDel() : base()
        { }

        /// <summary>
        /// Oracle procedures sit inside the EXCHANGEPAM package and MSSQL ones directly in the
        /// schema with an SP_EXPAM_ prefix; for schema "S" on Oracle this gives
        /// "S.EXCHANGEPAM.SELDELDOCSFORPPPLUGINEX".
        /// </summary>
        protected override string SPGetDocuments()
        {
            if (_config.dbType[_programID] == DatabaseType.ORACLE)
            {
                return _config.schema[_programID] + ".EXCHANGEPAM.SELDELDOCSFORPPPLUGINEX";
            }
            else
            {
                return _config.schema[_programID] + ".SP_EXPAM_SELDELDOCSFORPPPLUGINEX";
            }
        }

        protected override string SPGetDocumentsErr()
        {
            if (_config.dbType[_programID] == DatabaseType.ORACLE)
            {
                return _config.schema[_programID] + ".EXCHANGEPAM.SELDELDOCSPPPLUGINEXERR";
            }
            else
            {
                return _config.schema[_programID] + ".SP_EXPAM_SELDELDOCSPPPLUGINEXERR";
            }
        }

        protected override void ThreadsStopped(DocumentExecutive sender)
        {
            // Base handling runs first; a failed save is only traced and not rethrown.
            base.ThreadsStopped(sender);
            try
            {
                FTSv.SaveChanges();
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("Cannot save full text index >> " + ex.ToString()); 
            }
        }

        private IFTRemoteObject FTSv
        {
            get
            {
                if (_ftsv == null)
                {
                    // RegisterChannel throws if a channel with the same name is already
                    // registered, so it is only called when the name is not found.
                    if (ChannelServices.GetChannel(channelname) == null)
                    {
                        ChannelServices.RegisterChannel(new TcpClientChannel(channelname, new BinaryClientFormatterSinkProvider()), true);
                    }

                    string _luceneUri = _config.LuceneFulltextURI[_programID];
                    if (_luceneUri == null || _luceneUri.Length == 0)
                    {
                        // Thrown before anything is cached, so the next access checks the
                        // configuration again.
                        throw new ConfigurationErrorsException("The 'lucenefturi' key is not set.");
                    }

                    // Activator.GetObject only builds a proxy; errors reaching the server appear
                    // on its first call.
                    _ftsv = (IFTRemoteObject)Activator.GetObject(typeof(IFTRemoteObject), _luceneUri);
                }
                return _ftsv;
            }
        }

        protected string[] getAccSIDs(int workerId, PostProcessDocumentVer ppDoc)
        {
            return new string[0]; 
        }

        /// <summary>
        /// Called by post process execution when a document has been selected
        /// and is ready for processing
        /// </summary>
        /// <param name="ppDoc">Holds information about the document</param>
        /// <returns>The result of the processing of the document</returns>
        protected override PostProcessBase.ProcessResult ProcessDocument(PostProcessDocumentVer ppDoc, int workerId)
        {
            Trace.WriteLine(string.Format("Worker[{0}] >> Document: {1}_{2}", workerId, ppDoc.DocSeqId, ppDoc.DocVersion)); 

            try
            {
                // Throws when the message has no contents; the catch below turns that into FAILED.
                List<HsmDoc> contents = _db.GetContents(ppDoc.DocSeqId, ppDoc.DocVersion); 

                IndexingMsg msg = new IndexingMsg(); 
                msg.AccSIDs = getAccSIDs(workerId, ppDoc); 
                msg.MbxId = ppDoc.MBXID; 
                msg.ArchiveDate = ppDoc.CreationDate; 
                msg.DocGuid = ppDoc.DocGuid; 
                msg.DocSeqId = ppDoc.DocSeqId; 
                msg.Version = ppDoc.DocVersion; 
                msg.Size = ppDoc.MessageSize; 
                msg.Folder = ppDoc.ParentFolder;
                // Default only; a row of type -1 or -2 below sets the retrieve type from that row.
                msg.RetrieveType = FileRetrieveType.FILESERVER;
                msg.FileServer = HsmServer;

                List<Attachment> attachments = new List<Attachment>(); 

                foreach (HsmDoc hsmDoc in contents)
                {
                    //get HSMGUID or HsmId
                    switch (hsmDoc.AttachmentType)
                    {
                        case 10:
                        case 11:
                            continue;
                        case -2:
                        case -1:
                            if (hsmDoc.HSMID != 0)
                            {
                                msg.FileId = hsmDoc.HSMID.ToString();
                            }
                            else
                            {
                                msg.FileId = hsmDoc.HSMGUID;
                            }
                            // A non-zero HSMID means a file server id; otherwise the GUID is
                            // looked up in GUID storage.
                            msg.RetrieveType = hsmDoc.HSMID != 0 ? FileRetrieveType.FILESERVER : FileRetrieveType.GUIDSTORAGE;
                            msg.FileName = hsmDoc.Filename;
                            continue;
                    }

                    Attachment att = new Attachment();
                    att.AttachmentName = hsmDoc.Filename;
                    if (hsmDoc.HSMID != 0)
                    {
                        att.FileId = hsmDoc.HSMID.ToString();
                    }
                    else
                    {
                        att.FileId = hsmDoc.HSMGUID;
                    }
                    att.AttachmentType = hsmDoc.AttachmentType;
                    attachments.Add(att);
                }
                msg.Attachments = attachments.ToArray(); 

                // LocationId is a single configuration value, not indexed by program like the
                // other settings.
                msg.LocationId = _config.LocationId; 
                // Only a true return marks the document as OK; false and any exception both
                // give FAILED.
                bool ret = FTSv.InsertEPamDocument(msg);
                if (ret == true)
                {
                    return PostProcessBase.ProcessResult.OK; 
                }
                else 
                {
                    return PostProcessBase.ProcessResult.FAILED; 
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("SearchIndexPlugin >> ProcessDocument >> " + e.ToString());
                return PostProcessBase.ProcessResult.FAILED;
            }
        }

        public override void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            Trace.WriteLine("ProcessElements START >> threadforplugin >> " + threadforplugin); 
            // Rebuilt on every call from the settings for _programID before base processing
            // starts.
            _db = new DB(_config.dbType[_programID], _config.connString[_programID], _config.schema[_programID]);
            base.ProcessElements(threadforplugin, threadsRunning);
        }

        private string HsmServer
        {
            get { return _config.HSMServer[_programID]; }
        }

        /// <summary>
        /// Does no message processing and always reports OK.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocumentVer ppDoc)
        {
            return PostProcessBase.ProcessResult.OK; 
        }
    }
}

/*
 * Three post-process plugins that keep a full-text index in step with the archive: one indexes
 * current documents, one indexes deleted documents, and one removes purged documents. Each
 * plugin's ProcessElements builds its PamSearchProxy, and for the first two a DB, from
 * configuration indexed by _programID before handing over to the base class. ProcessDocument
 * depends on those fields. For each document, ProcessDocument checks server status, reads stored
 * parts through DB.GetContents where needed, fills an IndexingMsg and sends it. Any failure
 * becomes ProcessResult.FAILED. ThreadsStopped asks the server to save its index.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using PAMPostProcessAssembly;
using BraroRo.Data;
using FTObjects;
using log4net;

namespace PostProcessPAMSearchIndex
{
    public class SearchIndexPlugin : ExchangePAMPostProcessBaseVersion
    {
        /// <summary>
        /// Both fields stay null until ProcessElements assigns them.
        /// </summary>
        private DB _db = null;
        private PamSearchProxy _ftproxy = null;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public SearchIndexPlugin()
        {
        }

        /// <summary>
        /// Method is executed when all threads are end.
        /// Method sends SaveChanges message to Lucene FullText Server.
        /// </summary>
        /// <param name="sender">Sender Object (PAM)</param>
        protected override void ThreadsStopped(Documents.DocumentExecutive sender)
        {
            // Saving comes after the base class finishes. A failure is only traced, not rethrown.
            base.ThreadsStopped(sender);

            try
            {
                this._ftproxy.FTSv.SaveChanges();
            }
            catch (Exception e)
            {
                this.TraceError("Cannot save full text index >> ", e);
            }
        }

        /// <summary>
        /// Stub for future
        /// </summary>
        /// <param name="workerId"></param>
        /// <param name="ppDoc"></param>
        /// <returns></returns>
        protected string[] getAccSIDs(int workerId, PostProcessDocumentVer ppDoc)
        {
            // An empty array means every IndexingMsg carries no access SIDs.
            return new string[] { };
        }

        /// <summary>
        /// Method check Lucene FulltextServer status.
        /// Return PluginStatus value.
        /// </summary>
        /// <returns>Status of plugin (RUNNING, or NOTAVAILABLE)</returns>
        public override PluginStatus GetStatus()
        {
            try
            {
                // The return value of Status is ignored; only an exception counts. Errors from
                // building the proxy, such as an empty URI, also map to NOTAVAILABLE.
                this._ftproxy.FTSv.Status();
                return PluginStatus.RUNNING;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                return PluginStatus.NOTAVAILABLE;
            }
        }

        /// <summary>
        /// Indexes one live document version. Any exception, including "No contents found." from
        /// GetContents, ends in FAILED.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessDocument(PostProcessDocumentVer ppDoc, int workerId)
        {
            Trace.WriteLine(string.Format("Worker[{0}] >> Document: {1}_{2}", workerId, ppDoc.DocSeqId, ppDoc.DocVersion));

            try
            {
                // Checking status first makes an unreachable server give FAILED rather than a
                // half-built request.
                if (this.GetStatus() == PluginStatus.NOTAVAILABLE)
                {
                    return PostProcessBase.ProcessResult.FAILED;
                }

                // false selects the live tables, not the DEL ones.
                List<HsmDoc> contents = _db.GetContents(ppDoc.DocSeqId, ppDoc.DocVersion, false);

                IndexingMsg indexDocument = new IndexingMsg();
                indexDocument.AccSIDs = this.getAccSIDs(workerId, ppDoc);
                indexDocument.MbxId = ppDoc.MBXID;
                indexDocument.ArchiveDate = ppDoc.CreationDate;
                indexDocument.DocGuid = ppDoc.DocGuid;
                indexDocument.DocSeqId = ppDoc.DocSeqId;
                indexDocument.Version = ppDoc.DocVersion;
                indexDocument.Size = ppDoc.MessageSize;
                indexDocument.Folder = ppDoc.ParentFolder;
                indexDocument.FileServer = this.HsmServer;
                indexDocument.EntryId = ppDoc.EntryId;

                List<Attachment> attachments = new List<Attachment>();

                // The envelope and original entries overwrite the message-level file fields, so
                // with several such rows the last one in ATTACHMENTINDEX order is kept. If there
                // is none, RetrieveType and FileId keep the IndexingMsg defaults.
                foreach (HsmDoc entry in contents)
                {
                    switch (entry.AttachmentType)
                    {
                        // HSMID 0 means the file is addressed by GUID. For example, HSMID 0 with
                        // HSMGUID g gives FileId g and GUIDSTORAGE, while HSMID 42 gives FileId
                        // "42" and FILESERVER.
                        case (int)AttachmentType.MAIL_ENVELOPE:
                        case (int)AttachmentType.ATTACHMENT_ORIGINAL:
                            indexDocument.RetrieveType = entry.HSMID == 0 ? FileRetrieveType.GUIDSTORAGE : FileRetrieveType.FILESERVER;
                            indexDocument.FileId = entry.HSMID == 0 ? entry.HSMGUID : entry.HSMID.ToString();
                            indexDocument.FileName = entry.Filename;
                            break;

				        // continue inside the switch moves to the next row of the foreach, so
				        // streams and vCards are not indexed at all.
				        case (int)AttachmentType.STREAM:
				        case (int)AttachmentType.VCARD:
					        continue;
				        // Every other part type becomes an Attachment, with a FileId chosen by the
				        // same HSMID rule.
				        default:
					        Attachment att = new Attachment();
					        att.AttachmentName = entry.Filename;
                            att.FileId = entry.HSMID == 0 ? entry.HSMGUID : entry.HSMID.ToString();
					        att.AttachmentType = entry.AttachmentType;
					        attachments.Add(att);
					        break;
                    }
                }

                indexDocument.Attachments = attachments.ToArray();
                // LocationId comes from the shared configuration, not from a per-program entry.
                indexDocument.LocationId = _config.LocationId;

                // The server reports success as a bool, and false is mapped to FAILED just like an
                // exception.
                if (this._ftproxy.FTSv.InsertEPamDocument(indexDocument))
                {
                    return PostProcessBase.ProcessResult.OK;
                }
                else
                    return PostProcessBase.ProcessResult.FAILED;
            }
            catch (System.Exception ex)
            {
                this.TraceError($"SearchIndexPlugin >> ProcessDocument >> Worker[{workerId}] >> Document: {ppDoc.DocSeqId}_{ppDoc.DocVersion}", ex);

                return PostProcessBase.ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// The DB and the proxy must exist before base.ProcessElements runs, since ProcessDocument
        /// and GetStatus use them.
        /// </summary>
        public override void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            System.Diagnostics.Trace.WriteLine("ProcessElements START >> threadforplugin >> " + threadforplugin);
            this._db = new DB(
                    _config.dbType[_programID],
                    _config.connString[_programID],
                    _config.schema[_programID]);

            this._ftproxy = new PamSearchProxy(_config.LuceneFulltextURI[_programID]);

            base.ProcessElements(threadforplugin, threadsRunning);
        }

        /// <summary>
        /// The file server name for the current program, taken from configuration on every read.
        /// </summary>
        private string HsmServer
        {
            get
            {
                return _config.HSMServer[_programID];
            }
        }

        /// <summary>
        /// Returns OK without doing any work; all indexing happens in ProcessDocument.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocumentVer ppDoc)
        {
            return PostProcessBase.ProcessResult.OK;
        }

        /// <summary>
        /// One stored part as read by DB.GetContents; AttachmentType holds an AttachmentType value
        /// as an int.
        /// </summary>
        public class HsmDoc
        {
            public string Filename = string.Empty;
            public long HSMID;
            public string HSMGUID;
            public int AttachmentIndex;
            public int AttachmentType;

            public HsmDoc() { }
        }
    }

    /// <summary>
    /// Same flow as SearchIndexPlugin, but it reads documents from the deleted archive tables and
    /// selects them through its own stored procedures.
    /// </summary>
    public class SearchIndexPluginDel : ExchangePAMPostProcessBaseVersion
    {
        DB _db = null;
        PamSearchProxy _ftproxy = null;

        public SearchIndexPluginDel() 
        {
        }

        /// <summary>
        /// The procedure name depends on the database type. For example, with schema S, Oracle
        /// gives S.EXCHANGEPAM.SELDELDOCSFORPPPLUGINEX and other types give
        /// S.SP_EXPAM_SELDELDOCSFORPPPLUGINEX.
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

        /// <summary>
        /// The error-list counterpart of SPGetDocuments, with the same naming rule per database
        /// type.
        /// </summary>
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

        protected override void ThreadsStopped(Documents.DocumentExecutive sender)
        {
            base.ThreadsStopped(sender);
            try
            {
                this._ftproxy.FTSv.SaveChanges();
            }
            catch (Exception e)
            {
                // Only traced here; the other plugins send this failure to TraceError.
                System.Diagnostics.Trace.WriteLine("Cannot save full text index >> " + e.ToString());
            }
        }

        protected string[] getAccSIDs(int workerId, PostProcessDocumentVer ppDoc)
        {
            return new string[] { };
        }

        public override PluginStatus GetStatus()
        {
            try
            {
                this._ftproxy.FTSv.Status();
                return PluginStatus.RUNNING;
            }
            catch
            {
                // Any exception, whatever its type, is reported as NOTAVAILABLE without logging.
                return PluginStatus.NOTAVAILABLE;
            }
        }

        public override void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            System.Diagnostics.Trace.WriteLine("ProcessElements START >> threadforplugin >> " + threadforplugin);

            // Both fields are set before base.ProcessElements starts work.
            this._ftproxy = new PamSearchProxy(_config.LuceneFulltextURI[_programID]);

            this._db = new DB(
                    _config.dbType[_programID],
                    _config.connString[_programID],
                    _config.schema[_programID]);

            base.ProcessElements(threadforplugin, threadsRunning);
        }

        protected override PostProcessBase.ProcessResult ProcessDocument(PostProcessDocumentVer ppDoc, int workerId)
        {
            Trace.WriteLine(string.Format("Worker[{0}] >> Document: {1}_{2}", workerId, ppDoc.DocSeqId, ppDoc.DocVersion));

            try
            {
                // If plugin is not RUNNING => FAILED
                if (this.GetStatus() == PluginStatus.NOTAVAILABLE)
                {
                    return PostProcessBase.ProcessResult.FAILED;
                }

                // true makes GetContents read the EXCHANGEPAMDEL tables.
                List<SearchIndexPlugin.HsmDoc> contents = _db.GetContents(ppDoc.DocSeqId, ppDoc.DocVersion, true);

                IndexingMsg indexDocument = new IndexingMsg();
                indexDocument.AccSIDs = getAccSIDs(workerId, ppDoc);
                indexDocument.MbxId = ppDoc.MBXID;
                indexDocument.ArchiveDate = ppDoc.CreationDate;
                indexDocument.DocGuid = ppDoc.DocGuid;
                indexDocument.DocSeqId = ppDoc.DocSeqId;
                indexDocument.Version = ppDoc.DocVersion;
                indexDocument.Size = ppDoc.MessageSize;
                indexDocument.Folder = ppDoc.ParentFolder;
                // The file server, unless the message part below is kept in GUID storage.
                indexDocument.RetrieveType = FileRetrieveType.FILESERVER;
                indexDocument.FileServer = this.HsmServer;

                List<Attachment> attachments = new List<Attachment>();

                foreach (SearchIndexPlugin.HsmDoc entry in contents)
                {
                    switch (entry.AttachmentType)
                    {
                        case (int)AttachmentType.MAIL_ENVELOPE:
                        case (int)AttachmentType.ATTACHMENT_ORIGINAL:
                            // This matches the live plugin's rule: HSMID 0 uses the GUID and GUID
                            // storage, and any other value uses the id as text and the file
                            // server.
                            if (entry.HSMID == 0)
                                indexDocument.FileId = entry.HSMGUID;
                            else
                                indexDocument.FileId = entry.HSMID.ToString();
                            indexDocument.RetrieveType = entry.HSMID == 0 ? FileRetrieveType.GUIDSTORAGE : FileRetrieveType.FILESERVER;
                                
                            indexDocument.FileName = entry.Filename;
                            break;

                        case (int)AttachmentType.STREAM:
                        case (int)AttachmentType.VCARD:
                            // Leaves the switch and goes to the next row, so these part types are
                            // not sent.
                            continue;
                        default:
                            Attachment att = new Attachment();
                            att.AttachmentName = entry.Filename;

                            if (entry.HSMID == 0)
                                att.FileId = entry.HSMGUID;
                            else
                                att.FileId = entry.HSMID.ToString();

                            att.AttachmentType = entry.AttachmentType;
                            attachments.Add(att);
                            break;
                    }
                }

                // An empty list still gives an empty array, not null.
                indexDocument.Attachments = attachments.ToArray();
                indexDocument.LocationId = _config.LocationId;

                if (this._ftproxy.FTSv.InsertEPamDocument(indexDocument))
                    return PostProcessBase.ProcessResult.OK;
                else
                    return PostProcessBase.ProcessResult.FAILED;
            }
            catch (System.Exception ex)
            {
                // Unlike the live plugin, this trace omits the worker and document ids.
                Trace.WriteLine("SearchIndexPlugin >> ProcessDocument >> " + ex.ToString());

                return PostProcessBase.ProcessResult.FAILED;
            }
        }

        private string HsmServer
        {
            get
            {
                return _config.HSMServer[_programID];
            }
        }

        protected override PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocumentVer ppDoc)
        {
            return PostProcessBase.ProcessResult.OK;
        }
    }

    /// <summary>
    /// Removes purged documents from the full-text index; it needs no database reads, so it holds
    /// only the proxy.
    /// </summary>
    public class SearchIndexPluginPurged : ExchangePAMPostProcessBaseVersion
    {
        private PamSearchProxy _ftproxy = null;

        public SearchIndexPluginPurged() { }

        /// <summary>
        /// Uses the same naming rule as the deleted plugin, but with the purged-document
        /// procedures.
        /// </summary>
        protected override string SPGetDocuments()
        {
            if (_config.dbType[_programID] == DatabaseType.ORACLE)
            {
                return _config.schema[_programID] + ".EXCHANGEPAM.SELPURGEDDOCSFORPPPLUGINEX";
            }
            else
            {
                return _config.schema[_programID] + ".SP_EXPAM_SELPURGEDDOCSFORPPPLUGINEX";
            }
        }

        protected override string SPGetDocumentsErr()
        {
            if (_config.dbType[_programID] == DatabaseType.ORACLE)
            {
                return _config.schema[_programID] + ".EXCHANGEPAM.SELPURGEDDOCSPPPLUGINEXERR";
            }
            else
            {
                return _config.schema[_programID] + ".SP_EXPAM_SELPURGEDDOCSPPPLUGINEXERR";
            }
        }

        protected override void ThreadsStopped(Documents.DocumentExecutive sender)
        {
            base.ThreadsStopped(sender);
            try
            {
                this._ftproxy.FTSv.SaveChanges();
            }
            catch (Exception e)
            {
                this.TraceError("Cannot save full text index >> ", e);
            }
        }

        public override PluginStatus GetStatus()
        {
            try
            {
                this._ftproxy.FTSv.Status();
                return PluginStatus.RUNNING;
            }
            catch
            {
                return PluginStatus.NOTAVAILABLE;
            }
        }

        public override void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            // Only the proxy is built here, since ProcessDocument sends identifiers alone.
            this._ftproxy = new PamSearchProxy(_config.LuceneFulltextURI[_programID]);
            base.ProcessElements(threadforplugin, threadsRunning);
        }

        /// <summary>
        /// Sends a delete request that carries only the mailbox, document GUID, sequence id and
        /// version.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessDocument(PostProcessDocumentVer ppDoc, int workerId)
        {
            try
            {
                // If plugin is not RUNNING => FAILED
                if (this.GetStatus() == PluginStatus.NOTAVAILABLE)
                {
                    return PostProcessBase.ProcessResult.FAILED;
                }

                IndexingMsg indexDocument = new IndexingMsg();
                indexDocument.MbxId = ppDoc.MBXID;
                indexDocument.DocGuid = ppDoc.DocGuid;
                indexDocument.DocSeqId = ppDoc.DocSeqId;
                indexDocument.Version = ppDoc.DocVersion;

                // A false reply from the server is reported as FAILED.
                if (this._ftproxy.FTSv.DeleteEPamDocument(indexDocument))
                    return PostProcessBase.ProcessResult.OK;
                else
                    return PostProcessBase.ProcessResult.FAILED;
            }
            catch (System.Exception ex)
            {
                // The exception goes to Log instead of Trace.
                Log.Error(ex.ToString());
                return PostProcessBase.ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// Returns OK without doing any work.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocumentVer ppDoc)
        {
            return PostProcessBase.ProcessResult.OK;
        }
    }
}

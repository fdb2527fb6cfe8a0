using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using log4net;
using PAMPostProcessAssembly;
using BraroRo.Data;
using Documents;

namespace PAMPostProcessAssembly
{
    /// <summary>
    /// Base for plug-ins that handle archived mailbox messages one work item at a time. Subclasses
    /// implement ProcessMessage only.
    /// </summary>
    public abstract class ExchangePAMPostProcessBase : PostProcessBase
    {
        private ScriptAPI.MessageInfo _msgInfo = null;
        /// <summary>
        /// Created lazily so subclasses can use it before ProcessWorkItem has run.
        /// </summary>
        protected ScriptAPI.MessageInfo MsgInfo
        {
            get
            {
                if (_msgInfo == null)
                    _msgInfo = new ScriptAPI.MessageInfo();
                return _msgInfo;
            }
        }
        public ExchangePAMPostProcessBase()
            : base()
        {
            this.Document = true;
        }
        protected virtual int LoadDocCollToProcess(int threadforplugin, int[] threadsRunning)
        {
            TraceInfo("LoadDocCollToProcess", "Entered");

            return base.GetPostProcessDocuments(threadforplugin, threadsRunning);
        }
        /// <summary>
        /// Any exception from analysis or from the subclass is logged and turned into Failed, so
        /// one bad message does not stop the worker.
        /// </summary>
        protected virtual PostProcessBase.ProcessResult ProcessDocument(PostProcessDocument ppDoc, int workerId)
        {
            try
            {
                ScriptAPI.SMessageInfo ppMsg = MsgInfo.Analyse(ppDoc.DocGuid, 0);
                return ProcessMessage(ppMsg, ppDoc);
            }
            catch (Exception ex)
            {
                TraceError("ProcessDocument", ex);
                return ProcessResult.FAILED;
            }
        }
        protected abstract PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocument ppDoc);
        /// <summary>
        /// Reads the work item's data row, skips documents already processed, records an attempt,
        /// then processes the message. Exceptions are logged and reported as Failed.
        /// </summary>
        public override PostProcessBase.ProcessResult ProcessWorkItem(int workerId, WorkItem item)
        {
            try
            {
                long _srcDocSeqId = Convert.ToInt64(item.dr["DOCSEQID"]);
                item.doc_Id = _srcDocSeqId;
                int docVersion = Convert.ToInt32(item.dr["DOCVERSION"]);
                TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] Document: {1}", workerId, item.doc_Id));

                string _srcDocGuid = Convert.ToString(item.dr["DOCGUID"]);
                int msgSize = Convert.ToInt32(item.dr["MESSAGE_SIZE"]);
                int archSize = Convert.ToInt32(item.dr["ARCHIVE_SIZE"]);
                int mbxid = Convert.ToInt32(item.dr["MBXID"]);
                string mbxRDN = Convert.ToString(item.dr["RDN"]);
                string mbxDisplayName = Convert.ToString(item.dr["DISPLAYNAME"]);
                string parentFld = Convert.ToString(item.dr["PARENTFOLDER"]);
                DateTime creationDate = Convert.ToDateTime(item.dr["CREATIONDATE"]);
                // -1 means no processed record; PostProcessDocument treats any other value as
                // already processed.
                long processedDOCSEQID = -1;
                if (item.dr["PROCESSEDDOCSEQID"] != DBNull.Value)
                    processedDOCSEQID = Convert.ToInt64(item.dr["PROCESSEDDOCSEQID"]);
                PostProcessDocument ppDoc = new PostProcessDocument(_srcDocSeqId, _srcDocGuid, msgSize, archSize, mbxid, mbxRDN, mbxDisplayName, parentFld, creationDate, docVersion, processedDOCSEQID, Convert.ToString(item.dr["ENTRYID"]));
                if (ppDoc.IsDocumentAlreadyProcessed)
                {
                    TraceInfo("ProcessWorkItem", string.Format("Doc {0}_{1} already processed.", ppDoc.DocSeqId, ppDoc.DocVersion));
                    // update bookmark date with current creation date - 10 milliseconds
                    this.SetBookmark(ppDoc.CreationDate.AddMilliseconds(-10));
                    return ProcessResult.OK;
                }
                // An attempt is recorded before processing so the error count grows even if the
                // process dies midway. If the attempt cannot be recorded, the document is not
                // processed at all.
                if (!DocumentPostProcessFailed(ppDoc, item))
                    return ProcessResult.FAILED;
                // Abort is checked between steps so a stop request takes effect without waiting
                // for the next document.
                if (item.Abort)
                    return ProcessResult.FAILED;
                if (_msgInfo == null)
                {
                    TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] Creating MessageInfo object", workerId.ToString()));
                    _msgInfo = new ScriptAPI.MessageInfo();
                }
                if (item.Abort)
                    return ProcessResult.FAILED;
                // On success the document is written to the processed table. On failure nothing
                // more is written, because the error row was already added above.
                PostProcessBase.ProcessResult retval = ProcessDocument(ppDoc, workerId);
                if (item.Abort)
                    return ProcessResult.FAILED;
                switch (retval)
                {
                    case ProcessResult.OK:
                        TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument OK", workerId.ToString()));
                        DocumentPostProcessed(ppDoc, true, workerId);
                        break;
                    case ProcessResult.FAILED:
                        TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument Failed. Document {1} saved to ERROR table. Error count is {2}", workerId.ToString(), item.doc_Id, item.errCount));
                        break;
                }
                return retval;
            }
            catch (Exception ex)
            {
                TraceError(string.Format("ProcessWorkItem >> Worker[{0}]", workerId.ToString()), ex);
                return PostProcessBase.ProcessResult.FAILED;
            }
        }
        /// <summary>
        /// Errors are logged and swallowed, so a failed bookmark update never fails the document.
        /// </summary>
        protected void SetBookmark(DateTime bookmark)
        {
            try
            {
                using (PamDBConnection dbcn = new PamDBConnection(_config.dbType[_programID]))
                {
                    using (PamDBCommand PDC = new PamDBCommand())
                    {
                        PDC.Connection = dbcn;
                        PDC.Connection.ConnectionString = _config.connString[_programID];
                        PDC.CommandType = System.Data.CommandType.StoredProcedure;
                        PDC.CommandTimeout = _config.CommandTimeout[_programID];
                        // The procedure name depends on the database type. Any other type leaves
                        // CommandText unset.
                        switch (_config.dbType[_programID])
                        {
                            case DatabaseType.MSSQL:
                                PDC.CommandText = _config.schema[_programID] + @".SP_EXPAM_SETPPBOOKMARK_EX";
                                break;
                            case DatabaseType.ORACLE:
                                PDC.CommandText = _config.schema[_programID] + @".EXCHANGEPAM.SETPPBOOKMARK_EX";
                                break;
                        }
                        PDC.AddParameter("PLUGINID", FieldType.INTEGER, 0, "PLUGINID");
                        PDC.AddParameter("BOOKMARKDATE", FieldType.DATE, 0, "BOOKMARKDATE");

                        PDC.Connection.Open();
                        PDC.SetParameter("PLUGINID", _pluginId);
                        PDC.SetParameter("BOOKMARKDATE", bookmark);

                        PDC.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                TraceError(string.Format("SetBookmark >> {0}", bookmark), ex);
            }
        }
        /// <summary>
        /// While error processing is active, the bookmark is reset to 1900-01-01, which allows a
        /// full rescan rather than advancing past the current document.
        /// </summary>
        protected void DocumentPostProcessed(PostProcessDocument ppDoc, bool success, int workerId)
        {
            DateTime BookmarkDate = ppDoc.CreationDate.AddMilliseconds(-10);
            if (base.IsErrorProcessing)
                BookmarkDate = new DateTime(1900, 1, 1);

            try
            {
                TraceInfo("DocumentPostProcessed", string.Format("Worker[{0}] Document: {1}", workerId.ToString(), ppDoc.DocSeqId.ToString()));
                using (PamDBConnection dbcn = new PamDBConnection(_config.dbType[_programID]))
                {
                    using (PamDBCommand PDC = new PamDBCommand())
                    {
                        PDC.Connection = dbcn;
                        PDC.Connection.ConnectionString = _config.connString[_programID];
                        PDC.CommandType = System.Data.CommandType.StoredProcedure;
                        PDC.CommandTimeout = _config.CommandTimeout[_programID];
                        switch (_config.dbType[_programID])
                        {
                            case DatabaseType.MSSQL:
                                PDC.CommandText = _config.schema[_programID] + @".SP_EXPAM_ADDPPPROCESSEDDOC";
                                break;
                            case DatabaseType.ORACLE:
                                PDC.CommandText = _config.schema[_programID] + @".EXCHANGEPAM.ADDPPPROCESSEDDOC";
                                break;
                        }
                        PDC.AddParameter("DOCSEQID", FieldType.LONGINT, 0, "DOCSEQID");
                        PDC.AddParameter("DOCGUID", FieldType.VARCHAR, 32, "DOCGUID");
                        PDC.AddParameter("PLUGINID", FieldType.INTEGER, 0, "PLUGINID");
                        // SUCCESS is passed as 1 or 0 rather than a bool.
                        PDC.AddParameter("SUCCESS", FieldType.BOOLEAN, 0, "SUCCESS");
                        PDC.AddParameter("BOOKMARKDATE", FieldType.DATE, 0, "BOOKMARKDATE");
                        // RESULT is declared as an output parameter but is never read here.
                        PDC.AddParameter("RESULT", FieldType.INTEGER, 0, "RESULT");
                        PDC.SetParameterDirection("RESULT", ParameterDirection.Output);

                        PDC.Connection.Open();
                        PDC.SetParameter("DOCSEQID", ppDoc.DocSeqId);
                        PDC.SetParameter("DOCGUID", ppDoc.DocGuid);
                        PDC.SetParameter("PLUGINID", _pluginId);
                        PDC.SetParameter("SUCCESS", success ? 1 : 0);
                        PDC.SetParameter("BOOKMARKDATE", BookmarkDate);

                        PDC.ExecuteNonQuery();
                        // The log says "success" even when success is false.
                        TraceInfo("DocumentPostProcessed", string.Format("Worker[{0}] Document [{1}] saved to PROCESSED with status 1 (success)", workerId.ToString(), ppDoc.DocSeqId.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError(string.Format("DocumentPostProcessed >> Worker[{0}]", workerId.ToString()), ex);
            }
        }
        /// <summary>
        /// Returns true only when the attempt was recorded; the procedure's RESULT, stored in
        /// item.errCount, is the document's error count. Despite the name, true means processing
        /// may go ahead.
        /// </summary>
        protected bool DocumentPostProcessFailed(PostProcessDocument ppDoc, WorkItem item)
        {
            bool retval = false;
            try
            {
                // Passed to the procedure so it can weigh the attempt count against this limit.
                int maxDocProcAttempts = _config.MaxDocProcAttempts[_programID];
                using (PamDBConnection dbcn = new PamDBConnection(_config.dbType[_programID]))
                {
                    using (PamDBCommand PDC = new PamDBCommand())
                    {
                        PDC.Connection = dbcn;
                        PDC.Connection.ConnectionString = _config.connString[_programID];
                        PDC.CommandType = System.Data.CommandType.StoredProcedure;
                        PDC.CommandTimeout = _config.CommandTimeout[_programID];
                        switch (_config.dbType[_programID])
                        {
                            case DatabaseType.MSSQL:
                                PDC.CommandText = _config.schema[_programID] + @".SP_EXPAM_ADDPPERROR";
                                break;
                            case DatabaseType.ORACLE:
                                PDC.CommandText = _config.schema[_programID] + @".EXCHANGEPAM.ADDPPERROR";
                                break;
                        }
                        PDC.AddParameter("DOCSEQID", FieldType.LONGINT, 0, "DOCSEQID");
                        PDC.AddParameter("DOCGUID", FieldType.VARCHAR, 32, "DOCGUID");
                        PDC.AddParameter("PLUGINID", FieldType.INTEGER, 0, "PLUGINID");
                        PDC.AddParameter("MAXDOCPROCATTEMPTS", FieldType.INTEGER, 0, "MAXDOCPROCATTEMPTS");
                        PDC.AddParameter("RESULT", FieldType.INTEGER, 0, "RESULT");
                        PDC.SetParameterDirection("RESULT", ParameterDirection.Output);

                        PDC.Connection.Open();
                        PDC.SetParameter("DOCSEQID", ppDoc.DocSeqId);
                        PDC.SetParameter("DOCGUID", ppDoc.DocGuid);
                        PDC.SetParameter("MAXDOCPROCATTEMPTS", maxDocProcAttempts);
                        PDC.SetParameter("PLUGINID", _pluginId);

                        PDC.ExecuteNonQuery();
                        item.errCount = Convert.ToInt32(PDC.GetParameterValueEx("RESULT"));
                        retval = true;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError("DocumentPostProcessFailed", ex);
            }
            return retval;
        }
        /// <summary>
        /// Loading the documents does the work here; the count returned is only logged.
        /// </summary>
        public override void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            TraceInfo("ProcessElements", "Entered");
            int docNumber = LoadDocCollToProcess(threadforplugin, threadsRunning);
            TraceInfo("ProcessElements", "Finished. Number of documents read " + docNumber.ToString());
        }

        /// <summary>
        /// Returns strings read from the first column of each row returned by the procedure. Unlike
        /// the other database helpers, this one rethrows on failure.
        /// </summary>
        protected List<string> GetFolderACLs(int mbxid, string parentfolder)
        {
            List<string> retlist = new List<string>();

            try
            {
                using (PamDBConnection dbcn = new PamDBConnection(_config.dbType[_programID]))
                {
                    using (PamDBCommand PDC = new PamDBCommand())
                    {
                        PDC.Connection = dbcn;
                        PDC.Connection.ConnectionString = _config.connString[_programID];
                        PDC.CommandType = System.Data.CommandType.StoredProcedure;
                        PDC.CommandTimeout = _config.CommandTimeout[_programID];
                        DatabaseType DbType = _config.dbType[_programID];
                        switch (DbType)
                        {
                            case DatabaseType.MSSQL:
                                PDC.CommandText = _config.schema[_programID] + @".SP_EXPAM_GETMAILBOXACCESSORSSID";
                                break;
                            // Only Oracle registers a RESULTCURSOR output parameter, through which
                            // its procedures return rows; the SQL Server call gets just MBXID and
                            // PARENTFOLDER.
                            case DatabaseType.ORACLE:
                                PDC.CommandText = _config.schema[_programID] + @".EXCHANGEPAM.GETMAILBOXACCESSORSSID";
                                PDC.AddParameter("RESULTCURSOR", FieldType.CURSOR);
                                PDC.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);
                                break;
                        }

                        PDC.AddParameter("MBXID", FieldType.INTEGER);
                        PDC.AddParameter("PARENTFOLDER", FieldType.NVARCHAR);

                        PDC.SetParameter("MBXID", mbxid);
                        PDC.SetParameter("PARENTFOLDER", parentfolder);

                        PDC.Connection.Open();

                        using (IDataReader reader = PDC.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                retlist.Add(reader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError("Failed to read folder permissions", ex);
                throw new Exception("Failed to read folder permissions", ex);
            }
            return retlist;
        }
        /// <summary>
        /// Written only when plug-in debugging is enabled in the config.
        /// </summary>
        protected void TraceInfo(string method, string txt)
        {
            if (_config.DebugPlugin[_programID])
                Trace.WriteLine(string.Format("ExchangePAMPostProcessBase >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
        }
        /// <summary>
        /// Always written, both to log4net and to the trace.
        /// </summary>
        protected void TraceError(string method, Exception ex)
        {
            PostProcessBase.Log.Error(method, ex);
            Trace.WriteLine(string.Format("ExchangePAMPostProcessBase >> [{0}] >> {1} >> {2}", _pluginId, method, ex.ToString()));
        }

        protected void TraceAlways(string method, string txt)
        {
            Trace.WriteLine(string.Format("ExchangePAMPostProcessBase >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
        }
    }
    /// <summary>
    /// Immutable snapshot of one work item's data row.
    /// </summary>
    public class PostProcessDocument
    {
        protected long _docSeqId = -1;
        protected string _docGuid = string.Empty;
        protected string _entryId = string.Empty;
        protected DateTime _creationDate = DateTime.MinValue;
        protected int _msgSize;
        protected int _archSize;
        protected int _mbxid = -1;
        protected string _mbxRDN = string.Empty;
        protected string _mbxDisplayName = string.Empty;
        protected string _parentFld = string.Empty;
        protected int _docVersion = -1;
        protected long _processedDOCSEQID = -1;

        public long DocSeqId
        {
            get { return _docSeqId; }
        }
        public string DocGuid
        {
            get { return _docGuid; }
        }
        public string EntryId
        {
            get { return _entryId; }
        }
        public DateTime CreationDate
        {
            get { return _creationDate; }
        }

        public int MessageSize
        {
            get { return _msgSize; }
        }
        public int ArchiveSize
        {
            get { return _archSize; }
        }
        public int MBXID
        {
            get { return _mbxid; }
        }
        public string MbxRDN
        {
            get { return _mbxRDN; }
        }
        public string MbxDisplayName
        {
            get { return _mbxDisplayName; }
        }
        public string ParentFolder
        {
            get { return _parentFld; }
        }
        public int DocVersion
        {
            get { return _docVersion; }
        }
        public long ProcessedDOCSEQID
        {
            get { return _processedDOCSEQID; }
        }
        /// <summary>
        /// True whenever the row had a PROCESSEDDOCSEQID, since ProcessWorkItem uses -1 for DBNull.
        /// </summary>
        public bool IsDocumentAlreadyProcessed
        {
            get { return _processedDOCSEQID != -1; }
        }
        public PostProcessDocument(long docSeqId, string docGuid, int msgSize, int archSize, int mbxid, string mbxRDN, string mbxDisplayName,
            string parentFld, DateTime creationDate, int docVersion, long processedDOCSEQID, string entryId)
        {
            _docSeqId = docSeqId;
            _docGuid = docGuid;
            _entryId = entryId;
            _msgSize = msgSize;
            _archSize = archSize;
            _mbxid = mbxid;
            _mbxRDN = mbxRDN;
            _mbxDisplayName = mbxDisplayName;
            _parentFld = parentFld;
            _creationDate = creationDate;
            _docVersion = docVersion;
            _processedDOCSEQID = processedDOCSEQID;
        }
    }
}

/*
 * Serves as the base for post-processing plugins: each ProcessElements call loads up to
 * MaxDocPerRound documents through a stored procedure and passes them to a DocumentDispatcher,
 * which runs ProcessWorkItem for each row on its own thread. A round counter switches every tenth
 * round to the procedure for failed documents. Subclasses change behaviour by overriding
 * ProcessWorkItem, GetStatus, ThreadsStopped and the procedure-name methods. The caller's
 * threadsRunning array tracks the round: 1 while loading, the worker count while dispatching, and
 * 0 once done.
 */
using log4net;
using System;
using BraroRo.Data;
using System.Data;
using System.Diagnostics;

using Documents;

namespace PAMPostProcessAssembly
{
    public enum PluginStatus { RUNNING, NOTAVAILABLE };
    public interface IPAMPostProcessPlugIn
    {
        int PluginId { get; set; }
        BraroRo.Data.DBConfiguration Config { get; set; }
        int ProgramId { get; set; }
        string DisplayName { get; set; }
        string Description { get; set; }

        void ProcessElements(int threadforplugin, int[] threadsRunning);
        PluginStatus GetStatus();
    }
    /// <summary>
    /// Abstracht class representing base methods and constructor for all PostProcess types
    /// </summary>
    public abstract class PostProcessBase : IPAMPostProcessPlugIn
    {
        /// <summary>
        /// Static, so all plugin instances and every DocumentDispatcher log errors through this one
        /// logger.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(PostProcessBase));
        public static ILog Log { get { return _log; } }

        protected BraroRo.Data.DBConfiguration _config;
        protected string _displayName;
        protected string _description;

        /// <summary>
        /// Values returned by ProcessWorkItem. The dispatcher treats FAILED specially only for its
        /// permanent-error message.
        /// </summary>
        public enum ProcessResult { OK, FAILED, SKIPPED, SuccessMarkAsFailed };

        /// <summary>
        /// Records which procedure the latest round used. It is set before dispatch, so subclasses
        /// can read IsErrorProcessing during ProcessWorkItem.
        /// </summary>
        private bool _isErrorProcessing;

        protected bool IsErrorProcessing { get { return _isErrorProcessing; } }

        protected int _pluginId = -1;
        protected int _programID = -1;
        /// <summary>
        /// When false, the procedure names come from the _Ver variants of the configuration
        /// methods.
        /// </summary>
        protected Boolean Document = true;
        /// <summary>
        /// Round counter that starts at 1 and is raised once per round in the finally block, even
        /// when the round fails.
        /// </summary>
        protected int _workerCounter = 1;

        public int PluginId { get { return _pluginId; } set { this._pluginId = value; } }
        public int ProgramId { get { return this._programID; } set { this._programID = value; } }

        public BraroRo.Data.DBConfiguration Config { get { return this._config; } set { this._config = value; } }
        public string DisplayName { get { return _displayName; } set { _displayName = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        /// <summary>
        /// Returns the schema and procedure name joined with a dot, for use as the command text.
        /// </summary>
        protected virtual string SPGetDocuments()
        {
            if (Document)
                return _config.schema[_programID] + "." + _config.GetDocuments(_programID);
            else
                return _config.schema[_programID] + "." + _config.GetDocuments_Ver(_programID);
        }
        protected virtual string SPGetDocumentsErr()
        {
            if (Document)
                return _config.schema[_programID] + "." + _config.GetDocuments_Err(_programID);
            else
                return _config.schema[_programID] + "." + _config.GetDocuments_VerErr(_programID);
        }

        /// <summary>
        /// Empty constructor only to satisfy Dynamic loading CreateInstance
        /// </summary>
        public PostProcessBase()
        {

        }

        /// <summary>
        /// The document count returned by GetPostProcessDocuments is discarded here.
        /// </summary>
        public virtual void ProcessElements(int threadforplugin, int[] threadsRunning)
        {
            GetPostProcessDocuments(threadforplugin, threadsRunning);
        }

        private void TraceInfo(string method, string txt)
        {
            if (_config.DebugPlugin[_programID])
            {
                Trace.WriteLine(String.Format("PamPostProcessBaseAssembly >> PostProcessBase [{0}, plugin ID: {1}] >> {2} >> {3}",
                    _config.ProgramsNames[_programID], this.PluginId.ToString(), method, txt));
            }
        }

        /// <summary>
        /// Starts a bundle of workers to process documents
        /// </summary>
        protected int GetPostProcessDocuments(int threadforplugin, int[] threadsRunning)
        {
            // Stays null if loading fails, which makes the return value 0.
            DataTable dt = null;
            try
            {
                TraceInfo("GetPostProcessDocuments", "Entered");

                // Marks the plugin busy before anything else. The finally block resets it to 0 on
                // every path, including the NOTAVAILABLE return.
                threadsRunning[0] = 1;

                int maxDocPerRound = _config.MaxDocPerRound[_programID];
                int maxDocAttempts = _config.MaxDocProcAttempts[_programID];

                PluginStatus status = GetStatus();
                TraceInfo("GetPostProcessDocuments", String.Format("Status: {0}", status));

                // Returning here skips loading, but finally still resets threadsRunning and
                // advances the round counter.
                if (status == PluginStatus.NOTAVAILABLE) return 0;

                TraceInfo("GetPostProcessDocuments", String.Format("Database connection type: {0}", _config.dbType[_programID]));
                using (PamDBConnection conn = new PamDBConnection(_config.dbType[_programID]))
                {
                    TraceInfo("GetPostProcessDocuments", "Prepare command");
                    using (PamDBCommand cmd = new PamDBCommand())
                    {
                        cmd.Connection = conn;
                        cmd.Connection.ConnectionString = _config.connString[_programID];
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandTimeout = _config.CommandTimeout[_programID];

                        switch (_config.dbType[_programID])
                        {
                            // Oracle procedures return rows through an output cursor parameter,
                            // which is added before the shared parameters.
                            case DatabaseType.ORACLE:
                                cmd.Parameters.Add("RESULTCURSOR", FieldType.CURSOR);
                                cmd.Parameters["RESULTCURSOR"].Direction = ParameterDirection.Output;
                                break;
                            default:
                                break;
                        }

                        cmd.AddParameter("PLUGINID", FieldType.INTEGER);
                        cmd.AddParameter("MAXDOCSPERROUND", FieldType.INTEGER);
                        cmd.AddParameter("MAXDOCPROCATTEMPTS", FieldType.INTEGER);
                        TraceInfo("GetPostProcessDocuments", String.Format("Set command parameters >> OK (MaxDocPerRound: {0}, MaxDocAttempts: {1})", maxDocPerRound, maxDocAttempts));

                        cmd.SetParameter("PLUGINID", this.PluginId);
                        cmd.SetParameter("MAXDOCSPERROUND", maxDocPerRound);
                        cmd.SetParameter("MAXDOCPROCATTEMPTS", maxDocAttempts);
                        // With the counter starting at 1, rounds 10, 20, 30 and so on read failed
                        // documents, and all other rounds read new ones.
                        if (_workerCounter % 10 == 0 && _workerCounter > 0)
                        {
                            //every 10 rounds one will try to process failed documents
                            TraceInfo("GetPostProcessDocuments", "Process failed documents");
                            cmd.CommandText = this.SPGetDocumentsErr();
                            _isErrorProcessing = true;
                        }
                        else
                        {
                            TraceInfo("GetPostProcessDocuments", "Process new documents");
                            cmd.CommandText = this.SPGetDocuments();
                            _isErrorProcessing = false;
                        }
                        TraceInfo("GetPostProcessDocuments", String.Format("Execute command: {0}", cmd.CommandText));

                        PamDBDataAdapter da = new PamDBDataAdapter(conn);
                        DataSet ds = new DataSet();

                        da.SelectCommand = cmd;
                        TraceInfo("GetPostProcessDocuments", String.Format("Fill dataset"));
                        da.Fill(ds, "DOCUMENTS");
                        // The first table of the filled set is taken as the batch.
                        dt = ds.Tables[0];
                    }
                }

                if (dt != null)
                {
                    // Never starts more workers than there are rows. For example, 5 threads with 2
                    // rows gives 2, and 0 rows gives 0 and no dispatcher.
                    if (dt.Rows.Count < threadforplugin)  //need to add only posible number to process
                        threadforplugin = dt.Rows.Count;

                    // Callers read threadsRunning[0] as the number of workers in use for this round
                    // until the finally block sets it back to 0.
                    threadsRunning[0] = threadforplugin;

                    TraceInfo("GetPostProcessDocuments", string.Format("Number of loaded documents: {0}", dt.Rows.Count));
                    if (threadforplugin > 0)
                    {
                        DocumentDispatcher Documents = new DocumentDispatcher(_config, _programID, _pluginId, this, threadforplugin, threadsRunning, dt, _isErrorProcessing);
                        // Start blocks until every worker has released its slot or been aborted,
                        // so ThreadsStopped runs only after the whole batch is done.
                        Documents.Start();
                        // Empty virtual hook, called with null after each dispatched batch.
                        ThreadsStopped(null);
                    }
                    else
                    {
                        TraceInfo("GetPostProcessDocuments", "No thread to process");
                    }
                    TraceInfo("GetPostProcessDocuments", "No thread to process");
                }
            }
            catch (Exception ex)
            {
                // Errors, including any thrown by ThreadsStopped, are logged and not rethrown.
                Log.Error(ex.ToString());
                System.Diagnostics.Trace.WriteLine(String.Format("PamPostProcessBaseAssembly >> PostProcessBase >> GetPostProcessDocuments [{0}, plugin ID = {1}] >> Exception: {2}",
                    _config.ProgramsNames[_programID],
                    this.PluginId,
                    ex.Message + "\n" + ex.StackTrace.ToString()));
            }
            finally
            {
                threadsRunning[0] = 0;
                _workerCounter++;
            }

            // Counts rows loaded even when a later step failed, and returns 0 when nothing was
            // loaded.
            return (dt != null) ? dt.Rows.Count : 0;
        }

        //Added as a separate function to enable Unit testing without thrads
        protected virtual void ThreadsStopped(DocumentExecutive sender)
        {
        }

        /// <summary>
        /// Treats every document as done by default; plugins override it with the real work.
        /// </summary>
        public virtual ProcessResult ProcessWorkItem(int workerId, WorkItem item)
        {
            return ProcessResult.OK;
        }

        /// <summary>
        /// Reports RUNNING by default. An override returning NOTAVAILABLE stops a round before the
        /// query runs.
        /// </summary>
        public virtual PluginStatus GetStatus()
        {
            return PluginStatus.RUNNING;
        }


    }
}

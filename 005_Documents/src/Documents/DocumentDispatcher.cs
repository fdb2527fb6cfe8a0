/*
 * Runs one batch of document rows in parallel, one background thread per row, with a counting
 * semaphore capping concurrent workers at the configured worker count. The dispatching thread
 * takes a slot before starting each worker, and each worker gives its slot back when it ends.
 * While waiting for slots, the dispatcher polls for workers past the program's maximum run time,
 * removes and aborts them, and releases their slots itself. When program 1 gets a non-empty batch
 * whose rows all carry a PROCESSEDDOCSEQID, no workers start and only a bookmark may be stored.
 * The shared threadsRunning array is reset to 0 once the batch ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BraroRo.Data;
using System.Data;
using System.Diagnostics;

namespace Documents
{
    /// <summary>
    /// Class takes Documents DataTable and dispatch them to thread tanks, after that will monitor them until and check for finalization
    /// </summary>
    public sealed class DocumentDispatcher
    {
        /// <summary>
        /// Number of semaphore slots, and so the most workers alive at the same time. It is also
        /// the number of slots the final drain loop must collect.
        /// </summary>
        private int _workerCount;
        /// <summary>
        /// Live workers keyed by workID. Both the dispatching thread and the workers change it, so
        /// every access is under a lock on this dictionary.
        /// </summary>
        private Dictionary<int, ThreadInfo> _threads;

        private volatile BraroRo.Data.DBConfiguration _config;
        private volatile int _programID;
        private volatile string _programName;
        private volatile int _pluginID;
        private volatile PAMPostProcessAssembly.PostProcessBase _myBase;
        private DataTable _data;
        /// <summary>
        /// Array shared with the caller. Index 0 is set to 0 on every path out of
        /// StartProcessingDocuments.
        /// </summary>
        private volatile int[] _threadsRunning;

        /// <summary>
        /// Holds one slot per running worker. Capacity and starting count are both _workerCount, so
        /// holding all of them means no worker still owns one.
        /// </summary>
        private volatile Semaphore batchSemaphore;

        /// <summary>
        /// Compared with elapsed TotalMilliseconds, so it is a per-worker limit in milliseconds,
        /// counted from when the worker's ThreadInfo was made.
        /// </summary>
        private int _maxRunTime;

        /// <summary>
        /// Set when the batch came from the failed-documents query. Here it only decides whether
        /// the short-circuit path writes a bookmark.
        /// </summary>
        private Boolean _isErrorProcessing;

        public DocumentDispatcher(BraroRo.Data.DBConfiguration Config, int ProgramID, int PluginID, PAMPostProcessAssembly.PostProcessBase myBase, int threadforplugin, int[] threadsRunning, DataTable dt, Boolean isErrorProcessing)
        {
            this._data = dt;
            _config = Config;
            _programID = ProgramID;
            _programName = _config.ProgramsNames[_programID];
            _pluginID = PluginID;
            _myBase = myBase;
            _workerCount = threadforplugin;
            _threadsRunning = threadsRunning;
            _maxRunTime = _config.MaxRunTime[_programID];
            _isErrorProcessing = isErrorProcessing;

            // Starting count equals capacity. For example, with 3 workers the first three rows
            // start at once and the fourth waits until a slot comes back.
            this.batchSemaphore = new Semaphore(_workerCount, _workerCount);

            TraceInfo("DocumentDispatcher", "New dispatcher created");
        }

        /// <summary>
        /// Starts a bundle of workers to process documents
        /// </summary>
        public void Start()
        {
            StartProcessingDocuments();
        }

        /// <summary>
        /// Blocks the caller until every dispatched worker has finished or been aborted. Exceptions
        /// are logged, not thrown.
        /// </summary>
        private void StartProcessingDocuments()
        {
            try
            {
                TraceInfo("StartProcessingDocuments", string.Format("Start processing with {0} threads.", this._workerCount));

                //Additional check
                if (_programID == 1)
                {
                    // An empty batch has no creation date to set the bookmark from.
                    bool peekBatch = _data.Rows.Count > 0;
                    // Stays MinValue only if the loop never assigns it, and that case cannot reach
                    // SetBookmark because an empty batch leaves peekBatch false.
                    DateTime lastCreationDate = DateTime.MinValue;

                    // Stops at the first row with a null PROCESSEDDOCSEQID. Otherwise
                    // lastCreationDate ends as the CREATIONDATE of the final row in table order,
                    // which is not necessarily the latest date.
                    foreach (DataRow dr in _data.Rows)
                    {
                        long processedDocSeqId = -1;
                        if (dr["PROCESSEDDOCSEQID"] != DBNull.Value)
                        {
                            processedDocSeqId = Convert.ToInt64(dr["PROCESSEDDOCSEQID"]);
                        }

                        if (processedDocSeqId == -1)
                        {
                            peekBatch = false;
                            break;
                        }
                        lastCreationDate = Convert.ToDateTime(dr["CREATIONDATE"]);
                    }

                    // True only for a non-empty batch in which every row had a PROCESSEDDOCSEQID.
                    // For example, ids 5, 9, 12 take this path, while 5, null, 12 dispatches all
                    // three rows.
                    if (peekBatch)
                    {
                        if (!_isErrorProcessing)
                        {
                            //Setting the bookmark even for failed documents could result in documents being unjustly skipped.
                            //Mind however, that all the documents that had pages with given timestamp were returned in the query.
                            SetBookmark(lastCreationDate.AddMilliseconds(-10));
                        }

                        TraceInfo("StartProcessingDocuments", "All documents in the batch are already processed.");

                        // The return exits before _threads is created; the finally block still
                        // closes the semaphore and clears _data.
                        _threadsRunning[0] = 0;
                        return;
                    }
                }


                // Created here, so the short-circuit return above never allocates it.
                // CheckLongRunningThreads locks on it and must not run before this point.
                this._threads = new Dictionary<int, ThreadInfo>();
                // Sequential ids, unique within the batch, serve as dictionary keys and appear in
                // worker trace lines.
                int workID = 0;

                foreach (DataRow dr in _data.Rows)
                {
                    try
                    {
                        WorkItem item = new WorkItem();
                        item.dr = dr;
                        item.workID = workID++;

                        bool gotIn = false;
                        // Uses a one-second timeout so the long-running check still runs while all
                        // slots are taken. A slot freed by an abort lets this loop exit.
                        do
                        {
                            gotIn = this.batchSemaphore.WaitOne(1000);
                            this.CheckLongRunningThreads();

                        } while (!gotIn);

                        Thread newThread = new Thread(ProcessOneDocument);
                        newThread.IsBackground = true;

                        // StartTime is captured here, just before the thread starts, so the
                        // run-time limit counts from this moment.
                        ThreadInfo tInfo = new ThreadInfo(newThread, item);

                        // The entry is added before Start so the worker's finally block finds its
                        // own entry to remove.
                        lock (this._threads)
                        {
                            _threads.Add(item.workID, tInfo);
                        }

                        newThread.Start(tInfo);
                    }
                    catch (System.Exception exWork)
                    {
                        // A failure with one row is logged and the loop moves on to the next row.
                        TraceError("StartProcessingDocuments >> Row processing exception >> ", exWork);
                    }
                }

                TraceInfo("StartProcessingDocuments", "Documents dispatched, waiting to finish.");
                // Draining all _workerCount slots proves no worker still holds one. For example,
                // with 3 slots and two workers busy, the first WaitOne succeeds at once and the
                // next two succeed only as those workers release or are aborted.
                for (int i = 0; i < this._workerCount; i++)
                {
                    bool canGetOut = false;
                    do
                    {
                        canGetOut = this.batchSemaphore.WaitOne(1000);
                        this.CheckLongRunningThreads();
                    } while (!canGetOut);
                }
                TraceInfo("StartProcessingDocuments", "Documents processed.");
                // Restores the count to full after the drain; the semaphore is closed in finally
                // either way.
                this.batchSemaphore.Release(this._workerCount);
            }
            catch (System.Exception gen_ex)
            {
                this.TraceError("StartProcessingDocuments", gen_ex);
            }
            finally
            {
                // Runs on every path, including the early return, so the caller always sees 0
                // after dispatching.
                _threadsRunning[0] = 0;
                if (batchSemaphore != null) batchSemaphore.Close();
                // Drops the reference to the rows once the batch is over.
                _data = null;
                TraceInfo("StartProcessingDocuments", "Finally.");
            }

        }

        /// <summary>
        /// Stores this plugin's bookmark through a stored procedure whose schema-qualified name
        /// depends on the database type; other types leave CommandText unset. Errors are logged and
        /// swallowed, so the caller continues either way.
        /// </summary>
        private void SetBookmark(DateTime bookmark)
        {
            try
            {
                using (PamDBConnection bookmarkConn = new PamDBConnection(this._config.dbType[_programID]))
                using (PamDBCommand bookmarkCmd = new PamDBCommand())
                {
                    bookmarkCmd.Connection = bookmarkConn;
                    bookmarkCmd.Connection.ConnectionString = this._config.connString[_programID];
                    bookmarkCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    bookmarkCmd.CommandTimeout = this._config.CommandTimeout[_programID];
                    switch (this._config.dbType[_programID])
                    {
                        case DatabaseType.MSSQL:
                            bookmarkCmd.CommandText = this._config.schema[_programID] + ".SP_EXPAM_SETPPBOOKMARK_EX";
                            break;
                        case DatabaseType.ORACLE:
                            bookmarkCmd.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.SETPPBOOKMARK_EX";
                            break;
                        default:
                            break;
                    }
                    // Parameters are declared first and given values after the connection opens.
                    bookmarkCmd.AddParameter("PLUGINID", FieldType.INTEGER, 0, "PLUGINID");
                    bookmarkCmd.AddParameter("BOOKMARKDATE", FieldType.DATE, 0, "BOOKMARKDATE");

                    bookmarkCmd.Connection.Open();
                    bookmarkCmd.SetParameter("PLUGINID", this._pluginID);
                    bookmarkCmd.SetParameter("BOOKMARKDATE", bookmark);
                    bookmarkCmd.ExecuteNonQuery(this._config.Debug);
                }
            }
            catch (Exception exSetBookmark)
            {
                TraceError(string.Format("SetBookmark >> {0}", bookmark), exSetBookmark);
            }
            TraceInfo("DocumentDispatcher", "SetBookmark ended");
        }

        /// <summary>
        /// Called by the dispatching thread between semaphore waits. Under the lock it finds live
        /// workers older than _maxRunTime, for example a worker started 61 s ago against a 60000 ms
        /// limit. It marks each one Aborted, removes it from _threads and releases one slot for it;
        /// the Abort calls happen afterwards, outside the lock.
        /// </summary>
        private void CheckLongRunningThreads()
        {
            List<ThreadInfo> threadsToAbort = new List<ThreadInfo>();
            lock (this._threads)
            {
                try
                {
                    List<int> keysToRemove = new List<int>();
                    foreach (ThreadInfo tInfo in this._threads.Values)
                    {
                        if (tInfo.InnerThread.IsAlive)
                        {
                            // Uses local time on both sides, matching the DateTime.Now taken in
                            // ThreadInfo.
                            if ((DateTime.Now.Subtract(tInfo.StartTime)).TotalMilliseconds > this._maxRunTime)
                            {
                                TraceInfo("CheckLongRunningThreads", string.Format("Worker[{0}]/Document[{1}] reached maximum time and will be aborted. Start date: {2}",
                                    tInfo.Item.workID, tInfo.Item.doc_Id, tInfo.StartTime));
                                keysToRemove.Add(tInfo.Item.workID);
                            }
                        }
                    }

                    if (keysToRemove.Count > 0)
                    {
                        TraceInfo("CheckLongRunningThreads", string.Format("Number of items in the collection: {0}", keysToRemove.Count));
                        foreach (int keyToRemove in keysToRemove)
                        {
                            if (this._threads.ContainsKey(keyToRemove))
                            {
                                ThreadInfo threadToAbort = this._threads[keyToRemove];
                                // Set before the abort so the worker's finally block skips its own
                                // Release and the slot is returned only once, here.
                                threadToAbort.Aborted = true;
                                threadsToAbort.Add(threadToAbort);
                                this._threads.Remove(keyToRemove);
                            }

                            // Releases one slot for each key found over the limit.
                            int previousSemaphoreValue = this.batchSemaphore.Release();
                            TraceInfo("CheckLongRunningThreads", string.Format("Semaphore: {0}", previousSemaphoreValue));
                        }

                        TraceInfo("CheckLongRunningThreads", "Finished releasing resources");
                    }
                }
                catch (System.Exception genex)
                {
                    this.TraceError("CheckLongRunningThreads", genex);
                }
            }

            try
            {
                // Threads that ended after being chosen are skipped by the IsAlive check.
                foreach (ThreadInfo ti in threadsToAbort)
                {
                    if (ti.InnerThread.IsAlive)
                    {
                        ti.InnerThread.Abort();
                    }
                }
            }
            catch (Exception exAbort)
            {
                TraceError("CheckLongRunningThreads >> Abort threads", exAbort);
            }
        }

        /// <summary>
        /// Now: !We have to have number of workers equal or less than DocPerRound
        /// </summary>
        private void ProcessOneDocument(object state)
        {
            // Declared outside try so the catch and finally blocks can reach the worker's entry.
            // The state passed to Thread.Start is the ThreadInfo made by the dispatcher.
            ThreadInfo tInfo = null;
            try
            {
                tInfo = state as ThreadInfo;

                WorkItem item = tInfo.Item;
                // Clears per-run fields before ProcessWorkItem, which may fill doc_Id and errCount
                // for the checks and traces below.
                item.doc_Id = 0;
                item.Abort = false;
                item.errCount = 0;

                int maxErrCount = this._config.MaxDocProcAttempts[_programID];

                TraceInfo("ProcessOneDocument", string.Format("Worker[{0}]/Document[{1}]: Entered", item.workID, item.doc_Id));
                Stopwatch sw = new Stopwatch();
                sw.Start();
                PAMPostProcessAssembly.PostProcessBase.ProcessResult result = this._myBase.ProcessWorkItem(item.workID, item);
                sw.Stop();
                // Reports a permanent error only when the plugin returned FAILED and errCount
                // reached the configured attempts. For example, with 3 allowed, errCount 3 logs it
                // and errCount 2 does not.
                if (result == PAMPostProcessAssembly.PostProcessBase.ProcessResult.FAILED && item.errCount >= maxErrCount)
                {
                    string msg = string.Format(
                  "Worker[{0}] DocumentDispatcher >> ProcessOneDocument >> Permanent error: Failed to process document in {1} attempts; MaxDocumentProccesAttempts reached; pluginId: {2}; docId: {3}; ",
                  item.workID, maxErrCount, this._pluginID, item.doc_Id);
                    TraceError("ProcessOneDocument >> Worker[{0}]", new Exception(msg));
                }

                TraceInfo("ProcessOneDocument", string.Format("Worker[{0}]/Document[{1}]: Processing finished with result: {2}; Duration: {3}ms",
                   item.workID, item.doc_Id, result, sw.ElapsedMilliseconds));
            }
            catch (System.Threading.ThreadAbortException abEx)
            {
                // Reached when CheckLongRunningThreads aborts this thread. On .NET Framework the
                // exception is raised again after this block, but the finally block below still
                // runs.
                if (tInfo != null && tInfo.Item != null)
                {
                    TraceError("ProcessOneDocument", abEx, string.Format("Worker[{0}]: Operation failed.", tInfo.Item.workID.ToString()));
                }
                else
                {
                    TraceError("ProcessOneDocument", abEx, "Worker[NULL]: Operation failed.");
                }
            }
            catch (System.Exception ex)
            {
                if (tInfo != null && tInfo.Item != null)
                {
                    TraceError("ProcessOneDocument", ex, string.Format("Worker[{0}]: Operation failed.", tInfo.Item.workID.ToString()));
                }
                else
                {
                    TraceError("ProcessOneDocument", ex, "Worker[NULL]: Operation failed.");
                }
            }
            finally
            {
                try
                {
                    lock (this._threads)
                    {
                        // An aborted worker already had its entry removed and its slot released by
                        // CheckLongRunningThreads, so releasing here would return a slot twice.
                        if (!tInfo.Aborted)  // if we are aborted we are already removed
                        {
                            if (this._threads.ContainsKey(tInfo.Item.workID))
                            {
                                this._threads.Remove(tInfo.Item.workID);
                            }
                            // Gives back the slot the dispatcher took for this row, letting the
                            // next row start or the drain loop finish.
                            this.batchSemaphore.Release();
                        }
                    }
                }
                catch (System.Exception genEx)
                {
                    this.TraceError("ProcessOneDocument >> Funny, we were aborted in the finally phase...", genEx);
                }

            }
        }

        /// <summary>
        /// Writes only when DebugPlugin is set for this program.
        /// </summary>
        private void TraceInfo(string method, string txt)
        {
            if (_config.DebugPlugin[_programID])
            {
                Trace.WriteLine(String.Format("PamPostProcessBaseAssembly >> DocumentDispatcher [{0}, {1}] >> {2} >> {3}", _programName, _pluginID.ToString(), method, txt));
            }
        }
        /// <summary>
        /// Always writes, to the shared log4net logger and to Trace, whatever the debug setting.
        /// </summary>
        private void TraceError(string method, System.Exception ex)
        {
            PAMPostProcessAssembly.PostProcessBase.Log.Error(ex.ToString());
            Trace.WriteLine(String.Format("PamPostProcessBaseAssembly >> DocumentDispatcher [{0}, {1}] >> {2} >> {3}", _programName, _pluginID.ToString(), method, ex.ToString()));
        }

        private void TraceError(string method, System.Exception ex, string txt)
        {
            PAMPostProcessAssembly.PostProcessBase.Log.Error(ex.ToString());
            Trace.WriteLine(String.Format("PamPostProcessBaseAssembly >> DocumentDispatcher [{0}, {1}] >> {2} >> {3} >> {4}", _programName, _pluginID.ToString(), method, txt, ex.ToString()));
        }
    }

    /// <summary>
    /// Pairs a worker thread with its WorkItem, its creation time and the abort mark shared between
    /// the dispatcher and that worker.
    /// </summary>
    class ThreadInfo
    {
        private DateTime _startTime;
        private volatile Thread _innerThread;
        private volatile WorkItem _item;
        /// <summary>
        /// Written by the dispatching thread and read by the worker in its finally block.
        /// </summary>
        private volatile bool _aborted;
        public DateTime StartTime
        {
            get { return this._startTime; }
        }
        public Thread InnerThread
        {
            get { return this._innerThread; }
        }
        public WorkItem Item
        {
            get { return this._item; }
        }
        public bool Aborted
        {
            get { return this._aborted; }
            set { this._aborted = value; }
        }
        public ThreadInfo(Thread inner, WorkItem item)
        {
            this._innerThread = inner;
            this._startTime = DateTime.Now;
            this._item = item;
            this._aborted = false;
        }
    }

    /// <summary>
    /// Has no members; it appears only as the parameter type of PostProcessBase.ThreadsStopped,
    /// which is called with null.
    /// </summary>
    public class DocumentExecutive
    {
    }
}

using System;
using System.IO;
using System.Text;
using System.Net;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Data;
using System.Threading;
using System.Net.Mail;
using System.Diagnostics;

namespace PAMPostProcessAssembly
{
	/// <summary>
	/// This is the base for plugins that work on pool items not yet archived. It downloads them
	/// from the archive web service and tracks the pool status.
	/// </summary>
	public abstract class ExchangePamPostProcessBaseGeneral : ExchangePAMPostProcessBase
	{
		protected static volatile System.Threading.Thread _thread;

		protected abstract PostProcessBase.ProcessResult ProcessDocument(NotArchivedItem ppDoc, int workerId);

		protected string AppGUID
		{
			get{return "00000000-0000-0000-0000-000000000000";}
		}

        /// <summary>
        /// A missing epamwsurl setting throws on every read instead of returning null.
        /// </summary>
        protected string EPAMWSURL
        {
            get
            {
                if (ConfigurationManager.AppSettings["epamwsurl"] != null)
                {
                    return ConfigurationManager.AppSettings["epamwsurl"];
                }
                else
                {
                    throw new ConfigurationErrorsException("'epamwsurl' is not set.");
                }
            }
        }

        /// <summary>
        /// The name of the status-update procedure depends on the database type. Any other type
        /// yields an empty name.
        /// </summary>
        protected virtual string SPUpdateDocumentStatus()
		{
            switch (this._config.dbType[_programID])
            {
                case BraroRo.Data.DatabaseType.MSSQL:
                    return _config.schema[_programID] + ".SP_EXPAM_UPDATEINDEXPOOLITEM";
                case BraroRo.Data.DatabaseType.ORACLE:
                    return _config.schema[_programID] + ".EXCHANGEPAM.UPDATEINDEXPOOLITEM";
                default:
                    return string.Empty;
            }
		}

		/// <summary>
		/// Downloads a message file in two requests and returns the path of the saved temp file.
		/// Every failure is logged and turned into a null return, so callers must check for null
		/// rather than catch.
		/// </summary>
		protected string  GetFileFromWS(string downloadurl, string entryID, int mbxid)
		{
			try
			{
				CookieContainer cc = new CookieContainer();

				//1st request - obtain cookie
				TraceInfo("GetFileFromWS", "Downloading from >> " + downloadurl);

				HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(downloadurl);
				request.CookieContainer = cc;
				request.Credentials = CredentialCache.DefaultCredentials;

				//process the APPGUID
				request.Headers.Add("REQUESTSESSION", EncodeUtils.Encode6bit(this.AppGUID));

				string cookie=null;
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) 
				{
					using (Stream stream=response.GetResponseStream())
					{
						using (StreamReader reader=new StreamReader(stream))
						{
							// The body of the first response is kept and used as the key that
							// encodes the queryers of the second request.
							cookie = reader.ReadToEnd();
						}
					}
					// The cookies from the first response are added to the shared container so
					// that the second request sends them back.
					cc.Add(response.Cookies);
				}

				//using cookie as key, encrypt EntryID
				string key="entryid=" + entryID + "&mbxid=" + mbxid + "&TIMESTAMP=" + System.DateTime.Now.ToShortTimeString() + "&APPGUID=" + this.AppGUID;
				string query="";
				string url="";

				if (cookie != null)
				{
					query ="02BB015A_" + EncodeUtils.EncodeXOR(key, cookie);
					url = downloadurl + "?" + query;
				}
				else
				{
					query = EncodeUtils.Encode6bit(key);
					url = downloadurl + "?PARAM=" + query;
				}
			
				//2nd request passing queryrized URL within cookie for authentication
				request=(HttpWebRequest)System.Net.WebRequest.Create(url);
				request.CookieContainer = cc;
				request.Credentials = CredentialCache.DefaultCredentials;
				
				// Each call writes to a new random file name with a .msg extension in the temp
				// folder. Nothing here deletes the file, so whoever receives the path owns it.
				string messageFilePath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), ".msg"));

				using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
				{
					using (Stream responseStream = httpWebResponse.GetResponseStream())
					{
						using (FileStream fileStream = File.Open(messageFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							BinaryReader reader = new BinaryReader(responseStream);
							BinaryWriter writer = new BinaryWriter(fileStream);
							long size = 0;
							byte[] buffer;
							do
							{
								// BinaryReader.ReadBytes returns fewer than 32768 bytes only at
								// the end of the stream, so a short chunk ends the copy. An empty
								// body still takes one pass and writes zero bytes.
								buffer = reader.ReadBytes(32768);
								writer.Write(buffer);
								size += buffer.Length;
							} while (buffer.Length == 32768);
						}
					}
				}

				TraceInfo("GetFileFromWS", ".msg saved to >> " + messageFilePath);

				return messageFilePath;
			}
			catch (WebException web)
			{
				// With no response the failure happened before any HTTP reply arrived, so only the
				// exception can be logged.
				if (web.Response == null)
				{
					TraceError("GetFileFromWS", web);
					return null;
				}
				// When the service did reply, its error body is read in full and written into the
				// log text next to the exception.
				using (var reader = new StreamReader(((HttpWebResponse)web.Response).GetResponseStream()))
				{
					StringBuilder sb = new StringBuilder();
					char[] cbuffer = new char[1024];
					int byteRead = 0;
					while ((byteRead = reader.Read(cbuffer, 0, cbuffer.Length)) > 0)
					{
						sb.Append(cbuffer, 0, byteRead);
					}
					var body = sb.ToString();
					body = "GetFileFromWS, failed to download .msg file >> " + body;
					TraceError(body, web); // log exception that was thrown by web service
				}
				return null;
			}
			catch (Exception e1)
			{
				TraceError("GetFileFromWS", e1);
				return null;
			}
		}

        // Method called by base class when fetching documents to process from PP DB
        protected override string SPGetDocuments()
		{
            // Both the normal query and the error query use the same procedure. Only the database
            // type selects the name.
            string sp = (this._config.dbType[_programID] == BraroRo.Data.DatabaseType.ORACLE) ? "EXCHANGEPAM.SELPOOLDOCSFORPPPLUGIN" : "SP_EXPAM_SELPOOLDOCSFORPPPLUGIN";
			return string.Format("{0}.{1}", this._config.schema[_programID], sp);
		}
        protected override string SPGetDocumentsErr()
		{
			string sp = (this._config.dbType[_programID] == BraroRo.Data.DatabaseType.ORACLE)? "EXCHANGEPAM.SELPOOLDOCSFORPPPLUGIN" : "SP_EXPAM_SELPOOLDOCSFORPPPLUGIN";
			return string.Format("{0}.{1}", this._config.schema[_programID], sp);
		}

		// Implement PostProcessBase.ProcessWorkItem method.
		public override PostProcessBase.ProcessResult ProcessWorkItem(int workerId, Documents.WorkItem item)
		{
            Trace.WriteLine("ExchangePamPostProcessBaseGeneral >> ProcessWorkItem");
            try
            {
                // The pool row must supply POOLID, ENTRYID, INSERTDATE, MBXID and PARENTFOLDER. A
                // DBNull PARENTFOLDER makes the cast throw, and the item then fails.
                long poolId = Convert.ToInt64(item.dr["POOLID"]);
                string entryId = item.dr["ENTRYID"].ToString();
                DateTime insertDate = Convert.ToDateTime(item.dr["INSERTDATE"]);
                int mailboxId = Convert.ToInt32(item.dr["MBXID"]);
                string parentFolder = (string)item.dr["PARENTFOLDER"];
                NotArchivedItem ppItem = new NotArchivedItem(poolId, entryId, insertDate, mailboxId, parentFolder);
                #region Create Document of type PostProcessDocument
                PostProcessDocument ppDoc = new PostProcessDocument(ppItem.PoolId,
                                                                    ppItem.PoolId.ToString(),
                                                                    0,
                                                                    0,
                                                                    0,
                                                                    string.Empty,
                                                                    string.Empty,
                                                                    string.Empty,
                                                                    ppItem.InsertDate,
                                                                    0,
                                                                    0L,
                                                                    ppItem.EntryId);
                #endregion
                // The failure and retry bookkeeping runs before processing. If it cannot be
                // written, the item is reported FAILED and never processed.
                if (!DocumentPostProcessFailed(ppDoc, item))
                    return PostProcessBase.ProcessResult.FAILED;
                if (item.Abort)
                    return PostProcessBase.ProcessResult.FAILED;
                PostProcessBase.ProcessResult result = this.ProcessDocument(ppItem, workerId);
                // Once the item has been aborted, the result is dropped: no pool status is written
                // and no processed row is recorded.
                if (item.Abort)
                    return PostProcessBase.ProcessResult.FAILED;
                switch (result)
                {
                    case ProcessResult.OK:
                        TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument OK", workerId.ToString()));
                        // The pool status is 1 after success and 2 after failure. The status
                        // update and the processed record are written as separate calls.
                        this.UpdatePoolStatus(ppItem, 1);
                        this.DocumentPostProcessed(ppItem, true, workerId);
                        break;
                    case ProcessResult.FAILED:
                        this.UpdatePoolStatus(ppItem, 2);
                        this.DocumentPostProcessed(ppItem, false, workerId);
                        TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument Failed. Document {1} saved to ERROR table. Error count is {2}",
                                                                    workerId.ToString(),
                                                                    item.doc_Id,
                                                                    item.errCount));
                        break;
                }
                return result;
            }
            catch (Exception ex)
            {
                this.TraceError(string.Format("ProcessWorkItem >> Worker[{0}]", workerId.ToString()), ex);
                return PostProcessBase.ProcessResult.FAILED;
            }
		}

		/// <summary>
		/// This wraps the pool item in a document that carries only its pool id and insert date,
		/// with the other fields zero or empty, and records it as processed.
		/// </summary>
		protected void DocumentPostProcessed(NotArchivedItem ppItem, bool success, int workerId)
		{
			PostProcessDocument ppDoc = new PostProcessDocument(ppItem.PoolId,
																ppItem.PoolId.ToString(),
																0,
																0,
																0,
																string.Empty,
																string.Empty,
																string.Empty,
																ppItem.InsertDate,
																0,
																0L,
																ppItem.EntryId);

			this.DocumentPostProcessed(ppDoc, success, workerId);
		}

		/// <summary>
		/// This version always returns OK, because the work is done in the abstract ProcessDocument
		/// taking a NotArchivedItem.
		/// </summary>
		protected override PostProcessBase.ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocument ppDoc)
		{
			return PostProcessBase.ProcessResult.OK;
		}

		/// <summary>
		/// This writes the pool status through a stored procedure. Errors are logged and swallowed,
		/// so the caller never learns whether the update happened.
		/// </summary>
		private void UpdatePoolStatus(NotArchivedItem ppDoc, int statusCode)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("UpdatePoolStatus >> {0} >> statusCode >> {1}", ppDoc.PoolId, statusCode));
			try
			{
                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
                {
					conn.ConnectionString = this._config.connString[_programID];
					conn.Open();
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						cmdMain.CommandText = this.SPUpdateDocumentStatus();

                        cmdMain.AddParameter("POOLID", BraroRo.Data.FieldType.LONGINT);
                        cmdMain.AddParameter("STATUS", BraroRo.Data.FieldType.NVARCHAR);

						cmdMain.SetParameter("POOLID", ppDoc.PoolId);
						cmdMain.SetParameter("STATUS", statusCode);

						cmdMain.ExecuteNonQuery();
					}
					conn.Close();
				}
			}
			catch (Exception e)
			{
				TraceError("UpdatePoolStatus", e);
			}
		}

		/// <summary>
		/// This deletes the pool items older than the given time limit. Errors are only logged.
		/// </summary>
		protected void DeleteOldItems(DateTime dtOlder)
		{
			try
			{
                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
                {
					conn.ConnectionString = this._config.connString[_programID];
					conn.Open();
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						// Database types other than SQL Server and Oracle leave CommandText unset.
						switch (this._config.dbType[_programID])
						{
                            case BraroRo.Data.DatabaseType.MSSQL:
								cmdMain.CommandText = this._config.schema[_programID] + ".SP_EXPAM_DELETEOLDINDEXPOOLITEMS";
								break;
                            case BraroRo.Data.DatabaseType.ORACLE:
								cmdMain.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.DELETEOLDINDEXPOOLITEMS";
								break;
						}
						#region Setup queryers
						cmdMain.AddParameter("TIMELIMIT", BraroRo.Data.FieldType.DATE);
						#endregion
						#region Set queryers
						cmdMain.SetParameter("TIMELIMIT", dtOlder);
						#endregion
						cmdMain.ExecuteNonQuery();
					}
					conn.Close();
				}
			}
			catch (Exception e)
			{
				TraceError("DeleteOldItems", e);
			}
		}

		/// <summary>
		/// This deletes the pool item that has the given entry id. Errors are only logged.
		/// </summary>
		protected void DeleteOneItem(string entryID)
		{
			try
			{
                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
                {
					conn.ConnectionString = this._config.connString[_programID];
					conn.Open();
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						switch (this._config.dbType[_programID])
						{
                            case BraroRo.Data.DatabaseType.MSSQL:
								cmdMain.CommandText = this._config.schema[_programID] + ".SP_EXPAM_DELETEINDEXPOOLITEM";
								break;
                            case BraroRo.Data.DatabaseType.ORACLE:
								cmdMain.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.DELETEINDEXPOOLITEM";
								break;
						}
						#region Setup queryers
						cmdMain.AddParameter("ENTRYID", BraroRo.Data.FieldType.NVARCHAR);
						#endregion
						#region Set queryers
						cmdMain.SetParameter("ENTRYID", entryID);
						#endregion
						cmdMain.ExecuteNonQuery();
					}
					conn.Close();
				}
			}
			catch (Exception e)
			{
				TraceError("DeleteOneItem", e);
			}
		}

		protected void TraceInfo(string method, string txt)
		{
			// Info traces are written only when DebugPlugin is set for this program. Errors always
			// go to both the log and the trace.
			if (this._config.DebugPlugin[_programID])
				Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseGeneral >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
		}

		protected void TraceError(string method, Exception ex)
		{
			PostProcessBase.Log.Error(ex.ToString());
			Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseGeneral >> [{0}] >> {1} >> {2}", _pluginId, method, ex.ToString()));
		}

		protected void TraceAlways(string method, string txt)
		{
			Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseGeneral >> [{0}] >> {1} >> {2}", _pluginId, method, txt));
		}
	}

	/// <summary>
	/// This holds one pool row waiting for post-processing. Its pool id defaults to -1 until it is
	/// set.
	/// </summary>
	public class NotArchivedItem
	{
		private long				_poolId = -1;
		private string				_entryId = string.Empty;
		private DateTime			_insertDate;
		private int					_mbxId;
		private string				_parentFolder = string.Empty;

		public long PoolId
		{
			get { return _poolId; }
			set { _poolId = value; }
		}
		public string EntryId
		{
			get { return _entryId; }
			set { _entryId = value; }
		}
		public DateTime InsertDate
		{
			get { return _insertDate; }
			set { _insertDate = value; }
		}
		public int MBXID
		{
			get { return _mbxId; }
			set { _mbxId = value; }
		}
		public string ParentFolder
		{
			get { return _parentFolder;}
			set { _parentFolder = value;}
		}

		public NotArchivedItem(long poolId, string entryId, DateTime insertDate, int mbxid, string parentFolder)
		{
			this._poolId = poolId;
			this._entryId = entryId;
			this._insertDate = insertDate;
			this._mbxId = mbxid;
			this._parentFolder = parentFolder;
		}
	}



	/// <summary>
	/// This is the base for plugins that work on versioned archived documents. It tracks errors,
	/// processed rows and the bookmark per plugin id.
	/// </summary>
	public abstract class ExchangePAMPostProcessBaseVersion : PostProcessBase
	{
		private ScriptAPI.MessageInfo _msgInfo;

		protected ScriptAPI.MessageInfo MsgInfo
		{
			get
			{
				if (_msgInfo == null)
					_msgInfo = new ScriptAPI.MessageInfo();
				return _msgInfo;
			}
		}
		public ExchangePAMPostProcessBaseVersion() : base()
		{
			// Document is set to false for every plugin built on this base.
			this.Document = false;
		}

		protected virtual int LoadDocCollToProcess(int threadforplugin, int[] threadsRunning)
		{
			TraceInfo("LoadDocCollToProcess", "Entered");

			return base.GetPostProcessDocuments(threadforplugin, threadsRunning);
		}
		
		/// <summary>
		/// This analyses the message by its GUID and hands the result to ProcessMessage. Any
		/// exception becomes FAILED.
		/// </summary>
		protected virtual ProcessResult ProcessDocument(PostProcessDocumentVer ppDoc, int workerId)
		{
			try
			{
				ScriptAPI.SMessageInfo ppMsg = this.MsgInfo.Analyse(ppDoc.DocGuid, 0);
                return this.ProcessMessage(ppMsg, ppDoc);
			}
			catch(Exception ex)
			{
				TraceError("ProcessDocument", ex);
				return ProcessResult.FAILED;
			}
		}

		/// <summary>
		/// Implement PostProcessBase.ProcessWorkItem method.
		/// </summary>
		public override PostProcessBase.ProcessResult ProcessWorkItem(int workerId, Documents.WorkItem item)
		{
			try
			{
				// The sequence id is copied onto the work item so that later traces and error
				// messages show it.
				long docSeqId = Convert.ToInt64(item.dr["DOCSEQID"]);
				item.doc_Id = docSeqId;
				int docVersion = Convert.ToInt32(item.dr["DOCVERSION"]);
				TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] Document: {1}_{2}", workerId, item.doc_Id, docVersion));
				string docGuid = Convert.ToString(item.dr["DOCGUID"]);
			
				int messageSize = Convert.ToInt32(item.dr["MESSAGE_SIZE"]);
				int archiveSize = Convert.ToInt32(item.dr["ARCHIVE_SIZE"]);
				int mbxid = Convert.ToInt32(item.dr["MBXID"]);
				string mbxRDN = Convert.ToString(item.dr["RDN"]);
				string mbxDisplayName = Convert.ToString(item.dr["DISPLAYNAME"]);
				string parentFld = Convert.ToString(item.dr["PARENTFOLDER"]);
				DateTime creationDate = Convert.ToDateTime(item.dr["CREATIONDATE"]);
				// A DBNull PROCESSEDDOCSEQID maps to -1, which is the value
				// IsDocumentAlreadyProcessed treats as not yet processed.
				long processedDOCSEQID = -1;
				if (item.dr["PROCESSEDDOCSEQID"] != DBNull.Value)
				{
					processedDOCSEQID = Convert.ToInt64(item.dr["PROCESSEDDOCSEQID"]);
				}
				string entryID = item.dr["ENTRYID"].ToString();
				PostProcessDocumentVer ppDoc = new PostProcessDocumentVer(docSeqId, docGuid, messageSize, archiveSize, mbxid, mbxRDN, mbxDisplayName, parentFld, creationDate, docVersion, processedDOCSEQID, entryID);

				// An item that already has a processed id is not run again. The bookmark is moved
				// to just before its creation time, and OK is returned without writing an error or
				// a processed row.
				if (ppDoc.IsDocumentAlreadyProcessed)
				{
					TraceInfo("ProcessWorkItem", string.Format("Doc {0}_{1} already processed.", ppDoc.DocSeqId, ppDoc.DocVersion));
					DateTime bookmark = ppDoc.CreationDate;
					this.SetBookmark(bookmark.AddMilliseconds(-10));
                    return PostProcessBase.ProcessResult.OK;
				}

				// An attempt is recorded and the error count fetched before any processing. If
				// that database call fails, the item fails without being processed.
				if (!DocumentPostProcessFailed(ppDoc, item))
					return PostProcessBase.ProcessResult.FAILED;
				if (item.Abort)
					return PostProcessBase.ProcessResult.FAILED;

				// This creates the message analyser if the MsgInfo property has not been read yet.
				// ProcessDocument would otherwise create it lazily through the property.
				if (_msgInfo == null)
				{
					TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] Creating MessageInfo object", workerId.ToString()));
					_msgInfo = new ScriptAPI.MessageInfo();
				}
				if (item.Abort)
					return PostProcessBase.ProcessResult.FAILED;
				
				PostProcessBase.ProcessResult result = this.ProcessDocument(ppDoc, workerId);
				// After an abort the outcome is reported as FAILED, even if processing succeeded,
				// and no processed row is written.
				if (item.Abort)
					return PostProcessBase.ProcessResult.FAILED;
				switch (result)
				{
					case ProcessResult.OK:
						TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument OK", workerId.ToString()));
						this.DocumentPostProcessed(ppDoc, true, workerId);
						break;
					case ProcessResult.FAILED:
						TraceInfo("ProcessWorkItem", string.Format("Worker[{0}] ProcessDocument Failed. Document {1} saved to ERROR table. Error count is {2}",
																	workerId.ToString(),
																	item.doc_Id,
																	item.errCount));
						break;
				}
				return result;
			}
			catch (Exception ex)
			{
				TraceError(string.Format("ProcessWorkItem >> Worker[{0}]", workerId.ToString()), ex);
				return PostProcessBase.ProcessResult.FAILED;
			}
		}

		protected abstract ProcessResult ProcessMessage(ScriptAPI.SMessageInfo ppMsg, PostProcessDocumentVer ppDoc);

		/// <summary>
		/// Sets bookmark by last processed document(s).
		/// </summary>
		protected void SetBookmark(DateTime bookmark)
		{
			try
			{
                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
				{
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.Connection.ConnectionString = this._config.connString[_programID];
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						switch (this._config.dbType[_programID])
						{
                            case BraroRo.Data.DatabaseType.MSSQL:
								cmdMain.CommandText = this._config.schema[_programID] + ".SP_EXPAM_SETPPBOOKMARK_EX";
								break;
                            case BraroRo.Data.DatabaseType.ORACLE:
								cmdMain.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.SETPPBOOKMARK_EX";
								break;
						}
						cmdMain.AddParameter("PLUGINID", BraroRo.Data.FieldType.INTEGER, 0, "PLUGINID");
						cmdMain.AddParameter("BOOKMARKDATE", BraroRo.Data.FieldType.DATE, 0, "BOOKMARKDATE");
						cmdMain.Connection.Open();
						cmdMain.SetParameter("PLUGINID", _pluginId);
						cmdMain.SetParameter("BOOKMARKDATE", bookmark);

						cmdMain.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				TraceError(string.Format("SetBookmark >> {0}", bookmark), ex);
			}
		}

		/// <summary>
		/// This records a processed row with the success flag and the bookmark. The RESULT output
		/// is declared but never read here.
		/// </summary>
		protected void DocumentPostProcessed(PostProcessDocumentVer ppDoc, bool success, int workerId)
		{
			// The bookmark sits 10 ms before the document's creation time, for example
			// 12:00:00.000 becomes 11:59:59.990. While error items are processed it is forced to
			// 1900-01-01 instead.
			DateTime bookmark = ppDoc.CreationDate.AddMilliseconds(-10);
			if (this.IsErrorProcessing)
				bookmark = new DateTime(1900, 1, 1);
			try
			{
				this.TraceInfo("DocumentPostProcessed", string.Format("Worker[{0}] Document: {1}", workerId.ToString(), ppDoc.DocSeqId.ToString()));
                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
				{
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.Connection.ConnectionString = this._config.connString[_programID];
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						switch (this._config.dbType[_programID])
						{
                            case BraroRo.Data.DatabaseType.MSSQL:
								cmdMain.CommandText = this._config.schema[_programID] + ".SP_EXPAM_ADDPPPROCESSEDDOCEX";
								break;
                            case BraroRo.Data.DatabaseType.ORACLE:
								cmdMain.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.ADDPPPROCESSEDDOCEX";
								break;
						}
						cmdMain.AddParameter("DOCSEQID", BraroRo.Data.FieldType.LONGINT, 0, "DOCSEQID");
						cmdMain.AddParameter("DOCVER", BraroRo.Data.FieldType.INTEGER, 0, "DOCVER");
						cmdMain.AddParameter("DOCGUID", BraroRo.Data.FieldType.NVARCHAR, 32, "DOCGUID");
						cmdMain.AddParameter("PLUGINID", BraroRo.Data.FieldType.INTEGER, 0, "PLUGINID");
						cmdMain.AddParameter("SUCCESS", BraroRo.Data.FieldType.SMALLINT, 0, "SUCCESS");
						cmdMain.AddParameter("BOOKMARKDATE", BraroRo.Data.FieldType.DATE, 0, "BOOKMARKDATE");
						cmdMain.AddParameter("RESULT", BraroRo.Data.FieldType.INTEGER, 0, "RESULT");
						cmdMain.SetParameterDirection("RESULT", ParameterDirection.Output);
						cmdMain.Connection.Open();
						cmdMain.SetParameter("DOCSEQID", ppDoc.DocSeqId);
						cmdMain.SetParameter("DOCVER", ppDoc.DocVersion);
						cmdMain.SetParameter("DOCGUID", ppDoc.DocGuid);
						cmdMain.SetParameter("PLUGINID", _pluginId);
						cmdMain.SetParameter("SUCCESS", success ? 1 : 0);
						cmdMain.SetParameter("BOOKMARKDATE", bookmark);
						cmdMain.ExecuteNonQuery();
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
		/// This adds an error attempt for the document and reads back the attempt count. It returns
		/// false when the database call throws.
		/// </summary>
		protected bool DocumentPostProcessFailed(PostProcessDocumentVer ppDoc, Documents.WorkItem item)
		{
			bool fRes = false;
			try
			{
                // The attempt limit from the configuration is passed to the procedure together
                // with the document identity.
                int maxDocProcAttempts = this._config.MaxDocProcAttempts[_programID];

                using (BraroRo.Data.PamDBConnection conn = new BraroRo.Data.PamDBConnection(this._config.dbType[_programID]))
				{
                    using (BraroRo.Data.PamDBCommand cmdMain = new BraroRo.Data.PamDBCommand())
					{
						cmdMain.Connection = conn;
						cmdMain.Connection.ConnectionString = this._config.connString[_programID];
						cmdMain.CommandType = CommandType.StoredProcedure;
						cmdMain.CommandTimeout = this._config.CommandTimeout[_programID];
						switch (this._config.dbType[_programID])
						{
                            case BraroRo.Data.DatabaseType.MSSQL:
								cmdMain.CommandText = this._config.schema[_programID] + ".SP_EXPAM_ADDPPERROREX";
								break;
                            case BraroRo.Data.DatabaseType.ORACLE:
								cmdMain.CommandText = this._config.schema[_programID] + ".EXCHANGEPAM.ADDPPERROREX";
								break;
						}
						cmdMain.AddParameter("DOCSEQID", BraroRo.Data.FieldType.LONGINT, 0, "DOCSEQID");
						cmdMain.AddParameter("DOCVER", BraroRo.Data.FieldType.INTEGER, 0, "DOCVER");
						cmdMain.AddParameter("DOCGUID", BraroRo.Data.FieldType.NVARCHAR, 32, "DOCGUID");
						cmdMain.AddParameter("PLUGINID", BraroRo.Data.FieldType.INTEGER, 0, "PLUGINID");
						cmdMain.AddParameter("MAXDOCPROCATTEMPTS", BraroRo.Data.FieldType.INTEGER, 0, "MAXDOCPROCATTEMPTS");
						cmdMain.AddParameter("RESULT", BraroRo.Data.FieldType.INTEGER, 0, "RESULT");
						cmdMain.SetParameterDirection("RESULT", ParameterDirection.Output);
						cmdMain.Connection.Open();
						cmdMain.SetParameter("DOCSEQID", ppDoc.DocSeqId);
						cmdMain.SetParameter("DOCVER", ppDoc.DocVersion);
						cmdMain.SetParameter("DOCGUID", ppDoc.DocGuid);
						cmdMain.SetParameter("MAXDOCPROCATTEMPTS", maxDocProcAttempts);
						cmdMain.SetParameter("PLUGINID", _pluginId);
						cmdMain.ExecuteNonQuery();
						// The RESULT output queryer becomes the item's error count. True is
						// returned only when the whole call completed without an exception.
						item.errCount = Convert.ToInt32(cmdMain.GetParameterValueEx("RESULT"));
						fRes = true;
					}
				}
			}
			catch (Exception ex)
			{
				TraceError("DocumentPostProcessFailed", ex);
			}
			return fRes;
		}

		#region ProcessElements
		public override void ProcessElements(int threadforplugin, int[] threadsRunning)
		{
			TraceInfo("ProcessElements", "Entered");
			// The count is the value returned by GetPostProcessDocuments and is used only for the
			// trace.
			int documentsReadCount = LoadDocCollToProcess(threadforplugin, threadsRunning);
			TraceInfo("ProcessElements", "Finished. Number of documents read " + documentsReadCount);
		}
		#endregion

		#region Tracing
		protected void TraceInfo(string method, string txt)
		{
			// Info output is written only when DebugPlugin is set for this program.
			if (this._config.DebugPlugin[_programID])
				Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseVersion >> [{0}] >> {1} >> {2}", _pluginId.ToString(), method, txt));
		}
		protected void TraceInfo(string txt)
		{
			if (this._config.DebugPlugin[_programID])
				Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseVersion >> [{0}] >> {1}", _pluginId.ToString(), txt));
		}	
		protected void TraceError(string method, Exception ex)
		{
			// Errors go both to the shared log and to the trace, whatever the debug setting.
			PostProcessBase.Log.Error(ex.ToString());
			Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseVersion >> [{0}] >> {1} >> {2}", _pluginId.ToString(), method, ex.ToString()));
		}
		protected void TraceAlways(string method, string txt)
		{
			Trace.WriteLine(string.Format("ExchangePAMPostProcessBaseVersion >> [{0}] >> {1} >> {2}", _pluginId.ToString(), method, txt));
		}
		#endregion
	}

	/// <summary>
	/// This is an immutable snapshot of one document row. The -1 defaults mark ids that were not
	/// supplied.
	/// </summary>
	public class PostProcessDocumentVer
	{
		protected long		_docSeqId = -1;
		protected string	_docGuid = string.Empty;
		protected string	_entryId = string.Empty;
		protected DateTime	_creationDate = DateTime.MinValue;
		protected int		_msgSize;
		protected int		_archSize;
		protected int		_mbxid = -1;
		protected string	_mbxRDN = string.Empty;
		protected string	_mbxDisplayName = string.Empty;
		protected string	_parentFld = string.Empty;
		protected int		_docVersion = -1;
		protected long		_processedDOCSEQID = -1;

		public long DocSeqId
		{
			get { return this._docSeqId; }
		}
		public string DocGuid
		{
			get { return this._docGuid; }
		}
		public string EntryId
		{
			get { return this._entryId; }
		}
		public DateTime CreationDate
		{
			get { return this._creationDate; }
		}
		public int MessageSize
		{
			get { return this._msgSize; }
		}
		public int ArchiveSize
		{
			get { return this._archSize; }
		}
		public int MBXID
		{
			get { return this._mbxid; }
		}
		public string MbxRDN
		{
			get { return this._mbxRDN; }
		}
		public string MbxDisplayName
		{
			get { return this._mbxDisplayName; }
		}
		public string ParentFolder
		{
			get { return this._parentFld; }
		}
		public int DocVersion
		{
			get { return this._docVersion; }
		}
		public long ProcessedDOCSEQID
		{
			get{return this._processedDOCSEQID;}
		}
		public bool IsDocumentAlreadyProcessed
		{
			// Any value other than -1, zero included, counts as already processed.
			get{return !(this._processedDOCSEQID==-1);}
		}
		public PostProcessDocumentVer(long docSeqId, string docGuid, int msgSize, int archSize, int mbxid, string mbxRDN, string mbxDisplayName, string parentFld, DateTime creationDate, int docVersion, long processedDOCSEQID, string entryId)
		{
			this._docSeqId = docSeqId;
			this._docGuid = docGuid;
			this._msgSize = msgSize;
			this._archSize = archSize;
			this._mbxid = mbxid;
			this._mbxRDN = mbxRDN;
			this._mbxDisplayName = mbxDisplayName;
			this._parentFld = parentFld;
			this._creationDate = creationDate;
			this._docVersion = docVersion;
			this._processedDOCSEQID = processedDOCSEQID;
			this._entryId = entryId;
		}
	}

	/// <summary>
	/// OK is 0 and FAILED is 1.
	/// </summary>
	public enum ProcessResult
	{
		OK = 0,
		FAILED
	}
}

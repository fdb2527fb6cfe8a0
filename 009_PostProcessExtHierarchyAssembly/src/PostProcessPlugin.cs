/*
 * A post-processing plugin that, for each document, gets the folder tree of the document's mailbox
 * and then records the document through an insert stored procedure. ProcessDocument fetches the
 * tree under a static lock through GetExtFolderTree, which loads it from the database the first
 * time a mailbox is asked for and caches it only if the load succeeded. A missing tree or a failed
 * insert gives SKIPPED, otherwise the result is OK. ProcessMessage does no work and always returns
 * OK.
 */
using System;
using System.Collections;
using System.Diagnostics;


using PAMPostProcessAssembly;

using ScriptAPI;

using BraroRo.Data;


namespace PostProcessExtHierarchyAssembly
{
	public class PostProcessPlugin : PAMPostProcessAssembly.ExchangePAMPostProcessBase
	{
		/// <summary>
		/// Folder trees already loaded, keyed by mailbox id; ProcessDocument only reads and fills
		/// it through GetExtFolderTree while holding mbxFoldersLock.
		/// </summary>
		private Hashtable _extFoldersTreesByMbx = new Hashtable(); 
		/// <summary>
		/// Static, so one lock serialises tree loading across every plugin instance, not just this
		/// one.
		/// </summary>
		private static object mbxFoldersLock = new object();
		
		public PostProcessPlugin()
		{		
		}

		#region Private Methods
		/// <summary>
		/// Builds a fresh tree from rows of folder id and path, inserting each path with the
		/// two-argument InsertSubFolder, which creates missing intermediate folders with id -1 and
		/// never writes to the database; returns null if anything throws.
		/// </summary>
		protected ExtFoldersTree LoadExtFoldersTreeFromDB(int mbxId)
		{	
			PamDBDataReader rdr = null;
			ExtFoldersTree rootFolder = new ExtFoldersTree(mbxId);
			PamDBCommand ldExtFolders = null;
	
			try
			{
				ldExtFolders = new PamDBCommand();
				PamDBConnection conn = new PamDBConnection(_config.dbType[_programID]);

				ldExtFolders.Connection = conn; 

				// Set the connection string
				ldExtFolders.Connection.ConnectionString = _config.connString[_programID];

				// Set the command type and the command text using schema value.
				ldExtFolders.CommandType = System.Data.CommandType.StoredProcedure;

				// For a database type other than these two, CommandText is left unset.
				switch (_config.dbType[_programID])
				{
					case DatabaseType.MSSQL:
						ldExtFolders.CommandText = _config.schema[_programID] + ".SP_EXPAM_GETEXTARCHIVEFOLDERS";
						break;
					case DatabaseType.ORACLE:
						ldExtFolders.CommandText = _config.schema[_programID] + ".EXCHANGEPAM.GETEXTARCHIVEFOLDERS";
						break;
				}

				// Add the parameters to the command.
				ldExtFolders.AddParameter("MBXID", FieldType.INTEGER, 0, "MBXID"); 	
				
				// This parameter is used in case of an Oracle DB.
				if (_config.dbType[_programID] == DatabaseType.ORACLE)
				{
					// Oracle hands back the rows through an output cursor parameter, so it has to
					// be declared before executing; SQL Server returns the result set directly.
					ldExtFolders.AddParameter("RESULTCURSOR", FieldType.CURSOR);
					ldExtFolders.SetParameterDirection("RESULTCURSOR", System.Data.ParameterDirection.Output);
				}
		
				ldExtFolders.Connection.Open();
				ldExtFolders.SetParameter("MBXID", mbxId);	
				
				rdr = ldExtFolders.ExecuteReader(); 
				
				// Declared outside the loop and reset for each row, so a null column does not keep
				// the previous row's value.
				int folderId = -1;
				string folderPath = string.Empty;
				
				int folderIdOrd = rdr.GetOrdinal("FOLDERID");
				int folderPathOrd = rdr.GetOrdinal("FOLDERPATH");

				while(rdr.Read())
				{
					folderId = -1;
					folderPath = string.Empty;
					if (!rdr.IsDBNull(folderIdOrd))
					{
						folderId = rdr.GetInt32(folderIdOrd);
					}
					
					if (!rdr.IsDBNull(folderPathOrd))
					{
						folderPath = rdr.GetString(folderPathOrd);
					}

					// A null id becomes -1 and a null path the empty string; e.g. id 12 with path
					// "Inbox/Projects" creates "Inbox" with id -1 if it is not there yet and gives
					// "Projects" id 12, while an empty path adds a child whose name is the empty
					// string.
					rootFolder.InsertSubFolder(folderId, folderPath);
				}
				
			}

			catch(Exception ex)
			{
				Trace.WriteLine("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> LoadExtFolders >> Exception: " + ex.Message + "\n" +ex.StackTrace);
				// Returning null keeps GetExtFolderTree from caching a partial tree, so the next
				// document for this mailbox tries the load again.
				rootFolder = null;
			}

			finally
			{
				if( rdr != null )
					rdr.Close();

				rdr = null;
				
				ldExtFolders.Connection.Close();

			}


			return rootFolder;

				
		}

		/// <summary>
		/// Calls the insert-document procedure with the document sequence id, parent folder path
		/// and mailbox id; returns the new external sequence id when the RESULT output is 0, and -1
		/// on a non-zero RESULT or any exception.
		/// </summary>
		protected long InsertExtDocumentToDB(long docSeqid, string parentFolder, int MBXID)
		{
			long retVal = -1;
			
			PamDBCommand insert = null;
			
			try
			{
				insert = new PamDBCommand();
				PamDBConnection conn = new PamDBConnection(_config.dbType[_programID]);

				insert.Connection = conn; 

				// Set the connection string
				insert.Connection.ConnectionString = _config.connString[_programID];

				// Set the command type and the command text using schema value.
				insert.CommandType = System.Data.CommandType.StoredProcedure;

				switch (_config.dbType[_programID])
				{
					case DatabaseType.MSSQL:
						insert.CommandText = _config.schema[_programID] + ".SP_EXPAM_INSERTEXTDOCUMENTNEW";
						break;
					case DatabaseType.ORACLE:
						insert.CommandText = _config.schema[_programID] + ".EXCHANGEPAM.INSERTEXTDOCUMENTNEW";
						break;
				}
		
				insert.AddParameter("DOCSEQID", FieldType.LONGINT, 0, "DOCSEQID"); 
				insert.AddParameter("MBXID", FieldType.INTEGER,0, "MBXID");
				// Paths longer than the declared 2000 characters do not fit this parameter.
				insert.AddParameter("PARENTFOLDER", FieldType.NVARCHAR,2000, "PARENTFOLDER"); 
			
				insert.AddParameter("EXTDOCSEQID", FieldType.LONGINT, 0, "EXTDOCSEQID");
				insert.SetParameterDirection("EXTDOCSEQID", System.Data.ParameterDirection.Output);

				insert.AddParameter("RESULT", FieldType.INTEGER, 0, "RESULT");
				insert.SetParameterDirection("RESULT", System.Data.ParameterDirection.Output);

				insert.Connection.Open();
				insert.SetParameter("DOCSEQID", docSeqid); 
				insert.SetParameter("MBXID", MBXID);
				insert.SetParameter("PARENTFOLDER", parentFolder);

				insert.ExecuteNonQuery();

				// RESULT 0 is the procedure's success code; only then is EXTDOCSEQID read.
				if (Convert.ToInt32(insert.GetParameterValueEx("RESULT")) == 0)
				{
					retVal = Convert.ToInt64(insert.GetParameterValueEx("EXTDOCSEQID"));
					Trace.Write("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> InsertExtDocument >> Document inserted with the EXTDocSeqId = " + retVal);
					
				}

				else
				{
					Trace.Write("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> InsertExtDocument >> Insertion failed");
				}

			}

			catch(Exception ex)
			{
				Trace.WriteLine("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> InsertExtDocument >> Exception: " + ex.Message + "\n" +ex.StackTrace);
				retVal = -1;
			}

			finally
			{
				insert.Connection.Close();
			
			}	

			return retVal;

		}

		#endregion

		/// <summary>
		/// Get or load the folder hierarchy associated with a mailbox id
		/// </summary>
		/// <param name="mbxId">mailbox id for which to load folder hierarchy</param>
		/// <returns>a folder hierarchy</returns>
		protected ExtFoldersTree GetExtFolderTree(int mbxId)
		{
			// Check, load and Add are not atomic here; ProcessDocument's lock supplies that.
			if (_extFoldersTreesByMbx.ContainsKey(mbxId))
			{
				return (ExtFoldersTree)(_extFoldersTreesByMbx[mbxId]);
			}
	
			ExtFoldersTree folders = LoadExtFoldersTreeFromDB(mbxId);
			
			if (folders != null)
			{
				_extFoldersTreesByMbx.Add(mbxId, folders);
			}

			return folders;

		}


		protected override PostProcessBase.ProcessResult ProcessDocument(PostProcessDocument ppDoc, int workerId)
		{
			ExtFoldersTree extFolders = null;
			// Without the lock two workers could both miss the cache for one mailbox, load it
			// twice, and the second Hashtable.Add would throw on the duplicate key.
			lock (mbxFoldersLock)
			{
				extFolders = GetExtFolderTree(ppDoc.MBXID);
			}

			if (extFolders == null)
			{
				if(_config.DebugPlugin[_programID])
					Trace.WriteLine("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> ProcessDocument >> ExtFoldersTree is not available for the mailbox ID " + ppDoc.MBXID.ToString());

				// A document whose mailbox tree could not be loaded is skipped, not failed, and
				// the load is retried for later documents.
				return PostProcessBase.ProcessResult.SKIPPED;
			}

			// Insert a row in the EXTDOCUMENTS table
			if(InsertExtDocumentToDB(ppDoc.DocSeqId, ppDoc.ParentFolder, ppDoc.MBXID) <= 0)
			{
				if(_config.DebugPlugin[_programID])
					Trace.WriteLine("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> ProcessDocument >> Document insertion failed");

				// Zero is treated as failure too, not only the -1 that InsertExtDocumentToDB
				// returns on error.
				return PostProcessBase.ProcessResult.SKIPPED;
			}

			// We got this far - the document has been written to the DB.

			return PostProcessBase.ProcessResult.OK;

		}

		/// <summary>
		/// Message-level post-processing is a no-op that reports success.
		/// </summary>
		protected override PostProcessBase.ProcessResult ProcessMessage(SMessageInfo ppMsg, 
			                                                            PostProcessDocument ppDoc)
		{
			return PostProcessBase.ProcessResult.OK;
		}
		

	}
}

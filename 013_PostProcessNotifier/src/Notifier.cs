/*
 * Scans the subject and text of each archived message for words listed in a database table, and
 * records one alert per document and word. ProcessMessage tokenises the text through IsOffensive,
 * which looks each token up in the lazily loaded offensiveWords table. For each hit not already
 * alerted (IsNotified), InsertWord calls a stored procedure that records it and reports whether
 * alerts are ready. When any insert reports ready, SendReady fetches batches with GetReadyToSend,
 * renders each as an HTML table with Notifier.RenderTable and mails it over SMTP, using the
 * chunksize, senders, recipients and smtpserver app settings. Each database method opens its own
 * connection and closes it in finally.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Mail;
using PAMPostProcessAssembly;
using ScriptAPI;

using BraroRo.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.IO;

namespace PostProcessNotifier
{  
	/// <summary>
	/// One row returned by GetReadyToSend: mailbox id, document guid, word id, the word text and
	/// the mailbox name (RDN) it was recorded under. RenderTable turns each instance into one table
	/// row.
	/// </summary>
	public class DocumentNotification
	{
		public int		MBXID;
		public string	DOCGUID;
		public int		WORDID;
		public string	Word;
		public string	RDN;
	}

	public class Notifier
	{
		/// <summary>
		/// A null setting, or a string Convert.ToInt32 rejects (such as "abc" or "99999999999"),
		/// falls back to 5, while "20" gives 20. Zero and negative numbers pass through unchanged.
		/// </summary>
		public static int ChunkSize(string _chunkSize)
		{
			try
			{
				string wordChunkSize = _chunkSize;
				
				if(wordChunkSize == null)
					return 5;

				return Convert.ToInt32(wordChunkSize);
			}
			catch
			{
				return 5;
			}
		}

		/// <summary>
		/// Maps a missing setting to the empty string so the MailMessage constructor gets a string
		/// rather than null. Any other value is returned unchanged.
		/// </summary>
		public static string Recipients(string _recipients)
		{
			try
			{
				string recipients = _recipients;
				
				if(recipients == null)
					return "";

				return recipients;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Same null-to-empty mapping as Recipients, applied to the sender address.
		/// </summary>
		public static string Senders(string _senders)
		{
			try
			{
				string senders = _senders;
				
				if(senders == null)
					return "";

				return senders;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Same null-to-empty mapping, applied to the SMTP host name.
		/// </summary>
		public static string SmtpServer(string _server)
		{
			try
			{
				string smtpServer = _server;
				
				if(smtpServer == null)
					return "";

				return smtpServer;
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Builds an HtmlTable with a yellow five-column header row and one row per
		/// DocumentNotification, then renders it to a string. Because cells use InnerText, their
		/// values are HTML-encoded, so a word containing &lt; or &amp; appears as text. An empty
		/// list yields a header-only table. Every element must be a DocumentNotification, or the
		/// foreach cast throws.
		/// </summary>
		public static string RenderTable(ArrayList documents)
		{
			HtmlTable table = new HtmlTable();
			table.Border = 2;
			
			// header
			HtmlTableRow headerRow = new HtmlTableRow();
			headerRow.BgColor = "Yellow";

			HtmlTableCell mbxIdHeader = new HtmlTableCell();
			HtmlTableCell mailboxHeader = new HtmlTableCell();
			HtmlTableCell docGuidHeader = new HtmlTableCell();
			HtmlTableCell wordIdHeader = new HtmlTableCell();
			HtmlTableCell wordHeader = new HtmlTableCell();

			mbxIdHeader.InnerText = "MBXID";
			mailboxHeader.InnerText = "MAILBOX (RDN)";
			docGuidHeader.InnerText = "DOCGUID";
			wordIdHeader.InnerText = "WORD_ID";
			wordHeader.InnerText = "Word";
						
			headerRow.Cells.Add(mbxIdHeader);
			headerRow.Cells.Add(mailboxHeader);
			headerRow.Cells.Add(docGuidHeader);
			headerRow.Cells.Add(wordIdHeader);
			headerRow.Cells.Add(wordHeader);

			table.Rows.Add(headerRow);

			// values
			foreach(DocumentNotification dn in documents) 
			{
				HtmlTableRow row = new HtmlTableRow();

				HtmlTableCell mbxIdCell = new HtmlTableCell();
				HtmlTableCell mailboxCell = new HtmlTableCell();
				HtmlTableCell docGuidCell = new HtmlTableCell();
				HtmlTableCell wordIdCell = new HtmlTableCell();
				HtmlTableCell wordCell = new HtmlTableCell();

				mbxIdCell.InnerText = dn.MBXID.ToString();
				mailboxCell.InnerText = dn.RDN;
				docGuidCell.InnerText = dn.DOCGUID.ToString();
				wordIdCell.InnerText = dn.WORDID.ToString();
				wordCell.InnerText = dn.Word;

				// Cells must be added in the same order as the header cells above, or values land
				// under the wrong headings.
				row.Cells.Add(mbxIdCell);
				row.Cells.Add(mailboxCell);
				row.Cells.Add(docGuidCell);
				row.Cells.Add(wordIdCell);
				row.Cells.Add(wordCell);

				table.Rows.Add(row);
			}

			// render table
			StringWriter sw;
			HtmlTextWriter htw;		

			sw = new StringWriter();
			htw = new HtmlTextWriter(sw);

			// RenderControl writes into the StringWriter, and the markup is read from it before
			// either writer is closed.
			table.RenderControl(htw);

			string html = sw.ToString();

			htw.Close();
			sw.Close();

			return html;
		}
	}

	public class PostProcessPlugin : ExchangePAMPostProcessBase
	{
		#region protected section

		/// <summary>
		/// Maps each lowercased word to its integer ID. It stays null until offensiveWords is first
		/// read.
		/// </summary>
		private Hashtable _offensiveWords;
		/// <summary>
		/// Guards the one-time creation and load in the offensiveWords getter.
		/// </summary>
		private readonly object _offensiveWordsLock = new object();

		protected Hashtable offensiveWords
		{
			get
			{ 
				// The table is created empty before LoadOffensiveWords runs, because that method
				// clears and fills _offensiveWords directly; if the load fails the table stays
				// empty and is never reloaded, so every lookup then misses. The other workers wait
				// for the load.
				lock(_offensiveWordsLock)
				{
					if(_offensiveWords == null)
					{
						// don't waste time if we haven't really needed this
						// Temporary word collection here
						_offensiveWords = new Hashtable();
					
						// full initialise once it's needed (i.e. for future indexing)
						LoadOffensiveWords();
					}
				}
				return _offensiveWords;
			}
		}

		#endregion

		#region postprocessdb enhancement

		protected bool IsNotified(string docguid, int wordid)
		{
			if(_config.DebugPlugin[_programID])
			{
				Trace.WriteLine(string.Format("PostProcessNotifier  >> IsNotified [Worker ID = {0}] >> Entered", wordid.ToString()));
			}

			bool result = false;

			PamDBCommand dbCommand = null;

			try
			{
				dbCommand = new PamDBCommand();
				
				// Connection Object
				dbCommand.Connection = new PamDBConnection(_config.dbType[_programID]);
				
				// Connection String
				dbCommand.Connection.ConnectionString = _config.connString[_programID];

				if(_config.dbType[_programID] == DatabaseType.ORACLE)
				{
					dbCommand.CommandText = "SELECT count(*) FROM " + _config.schema[_programID] + ".EXPAMENOTIFIER_ALERT A INNER JOIN " + _config.schema[_programID] + ".EXPAMNOTIFIER_ALERTWORD AW ON (A.ID = AW.ALERT_ID) WHERE AW.WORD_ID = :WORDID AND A.DOCGUID = :DOCGUID AND A.STATUS = 1";
				}
				else if(_config.dbType[_programID] == DatabaseType.MSSQL)
				{
					dbCommand.CommandText = "SELECT count(*) FROM " + _config.schema[_programID] + ".EXPAMENOTIFIER_ALERT A INNER JOIN " + _config.schema[_programID] + ".EXPAMNOTIFIER_ALERTWORD AW ON (A.ID = AW.ALERT_ID) WHERE AW.WORD_ID = @WORDID AND A.DOCGUID = @DOCGUID AND A.STATUS = 1";
				}

				dbCommand.AddParameter("WORDID",FieldType.INTEGER);        
				dbCommand.AddParameter("DOCGUID",FieldType.VARCHAR);        

				dbCommand.Connection.Open();
    			
				dbCommand.SetParameter("DOCGUID",docguid);
				dbCommand.SetParameter("WORDID",wordid);

				// Convert.ToInt64 accepts whichever numeric type the provider returns for
				// count(*).
				if(Convert.ToInt64(dbCommand.ExecuteScalar()) > 0)
				{
					result =  true;				
				}
				else
				{
					result = false;
				}
			}
			catch(Exception ex)
			{
				string messageName = "PostProcessNotifier >> PostProcessPlugin >> IsNotified >> Exception :";
				TraceError(messageName,ex);

				result = false;
			}
			finally
			{
				dbCommand.Connection.Close();
			}
			
			return result;
		}

		/// <summary>
		/// Reads every ID and lowercased WORD into _offensiveWords, replacing what it held.
		/// Lowercasing in SQL matches the ToLower lookup in IsOffensive. It returns the number of
		/// distinct words, or -1 after logging on failure. It writes the field directly, so the
		/// field must already be assigned when this runs, as the getter ensures.
		/// </summary>
		protected int LoadOffensiveWords()
		{
			if(_config.DebugPlugin[_programID])
			{
				Trace.WriteLine("PostProcessNotifier >> LoadOffensiveWords >> Entered");
			}
			
			PamDBCommand dbCommand = null;
			PamDBDataReader drSource = null;
			
			try
			{
				dbCommand = new PamDBCommand();
							
				// Connection Object
				dbCommand.Connection = new PamDBConnection(_config.dbType[_programID]);

				// Connection String
				dbCommand.Connection.ConnectionString = _config.connString[_programID];

				if(_config.dbType[_programID] == DatabaseType.ORACLE)
				{
					dbCommand.CommandText = "SELECT ID, LOWER(WORD) AS WORD FROM " + _config.schema[_programID] + ".EXPAMNOTIFIER_WORD";
				}
				else if(_config.dbType[_programID] == DatabaseType.MSSQL)
				{
					dbCommand.CommandText = "SELECT ID, LOWER(WORD) AS WORD FROM " + _config.schema[_programID] + ".EXPAMNOTIFIER_WORD";
				}

				// Open Connection 
				dbCommand.Connection.Open();
				
				drSource = dbCommand.ExecuteReader();
				
				int iWORD = drSource.GetOrdinal("WORD");            
				int iWORDID = drSource.GetOrdinal("ID");            
				
				// The table is cleared only after the reader has opened. A failure before this
				// point leaves the table's contents as they were.
				_offensiveWords.Clear();
				
				while(drSource.Read())
				{
					string word = drSource[iWORD].ToString();
					int wordid = Convert.ToInt32(drSource[iWORDID]);
					// Traces every loaded word, whether or not DebugPlugin is set.
					Trace.WriteLine("OFFENSIVE: " + word + "; " + wordid);
					
					// Two rows whose WORD lowercases to the same text are one word: the later row's
					// id is kept.
					_offensiveWords[word] = wordid;
				}
			}  
			catch(Exception ex)
			{
				string messageName = "PostProcessNotifier >> PostProcessPlugin >> LoadOffensiveWords >> Exception :";
				TraceError(messageName,ex);
				
				return -1;
			}
			finally
			{
				if(drSource != null) 
				{
					drSource.Close();
					drSource = null;
				}

				dbCommand.Connection.Close();
			}

			return _offensiveWords.Count;
		}

		/// <summary>
		/// Calls SP_EXPAMNOTIFIER_INSERTWORD with the word id, document guid, mailbox id and
		/// mailbox name. The RESULT output goes to result, and the READY output is the return
		/// value. On any exception it returns -1 with result still -1, which ProcessMessage treats
		/// as failure. The declared sizes, 32 for DOCGUID and 128 for MAILBOX, bound those strings.
		/// </summary>
		protected int InsertWord(string docguid, int mbxid, string rdn, int wordid, out int result)
		{
			if(_config.DebugPlugin[_programID])
			{
				Trace.WriteLine("PostProcessNotifier >> InsertWord >> Entered");
			}

			result = -1;
			int ready = 0;

			PamDBCommand dbCommand = null;
			
			try
			{
				dbCommand = new PamDBCommand();

				// Connection Object
				dbCommand.Connection = new PamDBConnection(_config.dbType[_programID]);

				// Connection String
				dbCommand.Connection.ConnectionString = _config.connString[_programID];

				// Command Type
				dbCommand.CommandType = CommandType.StoredProcedure;
				
				if(_config.dbType[_programID] == DatabaseType.ORACLE)
				{
					dbCommand.CommandText = "SELECT ID, WORD FROM " + _config.schema[_programID] + ".EXPAMNOTIFIER_WORD";
				}
				else if(_config.dbType[_programID] == DatabaseType.MSSQL)
				{
					// SP
					dbCommand.CommandText = _config.schema[_programID] + ".SP_EXPAMNOTIFIER_INSERTWORD";
				}

				dbCommand.AddParameter("WORDID",FieldType.INTEGER,0,"WORDID");                              					                                    
				dbCommand.AddParameter("DOCGUID",FieldType.VARCHAR,32,"DOCGUID");                  					    
				dbCommand.AddParameter("MBXID",FieldType.INTEGER,0,"MBXID");							    
				dbCommand.AddParameter("MAILBOX",FieldType.VARCHAR,128,"MAILBOX");					    	            
				dbCommand.AddParameter("RESULT",FieldType.INTEGER,0,"RESULT");                              					    				
				dbCommand.SetParameterDirection("RESULT", ParameterDirection.Output);                                
				dbCommand.AddParameter("READY",FieldType.INTEGER,0,"READY");                              					    
				dbCommand.SetParameterDirection("READY", ParameterDirection.Output);                                
                                                      
				// Open Connection 
				dbCommand.Connection.Open();
				
				// prepare sql params for INSERT STRING
				
				dbCommand.SetParameter("MBXID",mbxid);
				dbCommand.SetParameter("MAILBOX",rdn);
				dbCommand.SetParameter("DOCGUID",docguid);
				dbCommand.SetParameter("WORDID",wordid);			

				// Execute
				dbCommand.ExecuteNonQuery();

				// SP return result
				result = (int)dbCommand.GetParameterValueEx("RESULT");

				// Bulk should alert
				ready = (int)dbCommand.GetParameterValueEx("READY");
			}
			catch(Exception ex)
			{
				string messageName = "PostProcessNotifier >> PostProcessPlugin >> InsertWord >> Exception :";
				TraceError(messageName,ex);
				
				return -1;
			}
			finally
			{
				dbCommand.Connection.Close();
			}
						
			return ready;
		}

		/// <summary>
		/// Runs SP_EXPAMNOTIFIER_GETREADY with TOPCOUNT and maps each row, by column name, to a
		/// DocumentNotification. The result set must contain MBXID, DOCGUID, WORD_ID, WORD and
		/// MAILBOX, or GetOrdinal throws. It returns an empty list when no rows come back and null
		/// on any error, and SendReady stops on either.
		/// </summary>
		protected ArrayList GetReadyToSend(int topCount)
		{
			if(_config.DebugPlugin[_programID])
			{
				Trace.WriteLine("PostProcessNotifier >> GetReadyToSend >> Entered");
			}
			
			ArrayList result = null;
			PamDBDataReader drSource = null;
			PamDBCommand dbCommand = null;
			
			try
			{
				result = new ArrayList();

				dbCommand = new PamDBCommand();
                
				// Connection Object
				dbCommand.Connection = new PamDBConnection(_config.dbType[_programID]);            

				// Connection String
				dbCommand.Connection.ConnectionString = _config.connString[_programID];

				// Command Type
				dbCommand.CommandType = CommandType.StoredProcedure;
				
				if(_config.dbType[_programID] == DatabaseType.ORACLE)
				{
					dbCommand.CommandText = "SELECT ID, WORD FROM " + _config.schema[_programID] + ".EXPAMNOTIFIER_WORD";
				}
				else if(_config.dbType[_programID] == DatabaseType.MSSQL)
				{
					// SP
					dbCommand.CommandText = _config.schema[_programID] + ".SP_EXPAMNOTIFIER_GETREADY";
				}

				dbCommand.AddParameter("TOPCOUNT",FieldType.INTEGER,0,"TOPCOUNT");                              
                                                      
				// Open Connection 
				dbCommand.Connection.Open();

				dbCommand.SetParameter("TOPCOUNT",topCount);

				drSource = dbCommand.ExecuteReader();
				
				int iMBXID = drSource.GetOrdinal("MBXID");            
				int iDOCGUID = drSource.GetOrdinal("DOCGUID");            
				int iWORD_ID = drSource.GetOrdinal("WORD_ID");            
				int iWORD = drSource.GetOrdinal("WORD");            
				int iMAILBOX = drSource.GetOrdinal("MAILBOX");            
				
				while(drSource.Read())
				{
					DocumentNotification dn = new DocumentNotification();

					dn.MBXID = Convert.ToInt32(drSource[iMBXID]);
					dn.DOCGUID = drSource[iDOCGUID].ToString();
					dn.WORDID = Convert.ToInt32(drSource[iWORD_ID]);
					dn.Word = drSource[iWORD].ToString();
					dn.RDN = drSource[iMAILBOX].ToString();

					result.Add(dn);
				}
			}  
			catch(Exception ex)
			{
				string messageName = "PostProcessNotifier >> PostProcessPlugin >> GetReadyToSend >> Exception :";
				TraceError(messageName,ex);
				
				return null;
			}
			finally
			{
				if(drSource != null) 
				{
					drSource.Close();
					drSource = null;
				}

				dbCommand.Connection.Close();
			}

			return result;
		}

		/// <summary>
		/// Splits on space, comma, period, colon, tab, CR and LF, and looks up each nonempty token
		/// lowercased. It returns pairs of the token as written and its boxed word id. For example,
		/// "Foo, foo." splits into "Foo", "", "foo", "", giving two hits with the same id if foo is
		/// listed. Other punctuation stays in the token, so "foo!" does not match. The first read
		/// of offensiveWords here triggers the table load.
		/// </summary>
		private ArrayList IsOffensive(string text)
		{
			if(_config.DebugPlugin[_programID])
			{
				Trace.WriteLine("PostProcessNotifier >> IsOffensive >> Entered");
			}

			ArrayList result = new ArrayList();

			char[] delimiters=new char[] {' ',',','.',':','\t','\r','\n'};
			string[] words=text.Split(delimiters);

			foreach(string word in words)
			{
				if(word.Length < 1)
					continue;
				
				// case insensitive search
				object oWord = offensiveWords[word.ToLower()];
				
				if(oWord != null)
				{
					result.Add(new DictionaryEntry(word, oWord));
				}
			}
			
			return result;
		}

		/// <summary>
		/// Records each offensive word of the subject and text not alerted yet for the document,
		/// then sends what is ready to send.
		/// </summary>
		protected override ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
		{
			// Keeps the largest READY value seen, so a single positive result is enough to trigger
			// sending.
			int ready = 0;
			foreach(DictionaryEntry hit in IsOffensive(ppMsg.Subject + "\n" + ppMsg.TEXT))
			{
				int wordid = (int)hit.Value;
				// Every hit is checked, including repeated tokens of the same word in one message.
				if(IsNotified(ppDoc.DocGuid, wordid))
					continue;

				int result;
				int wordReady = InsertWord(ppDoc.DocGuid, ppDoc.MBXID, ppDoc.MbxRDN, wordid, out result);
				// One failed insert ends the message with FAILED, and inserts already made for it
				// stay recorded.
				if(wordReady == -1)
					return ProcessResult.FAILED;
				ready = Math.Max(ready, wordReady);
			}

			// Sending runs only when some insert reported ready, and a send failure also fails the
			// message.
			if(ready > 0 && !SendReady())
				return ProcessResult.FAILED;
			return ProcessResult.OK;
		}

		/// <summary>
		/// One HTML mail for each batch of chunksize alerts ready to send, until none is left; false
		/// when a batch cannot be read or sent.
		/// </summary>
		protected bool SendReady()
		{
			NameValueCollection settings = _config.appsetting;
			ArrayList batch;
			// The chunk size is re-read on each pass. The loop ends when GetReadyToSend returns an
			// empty list or null.
			while((batch = GetReadyToSend(Notifier.ChunkSize(settings["chunksize"]))) != null && batch.Count > 0)
			{
				try
				{
					// MailMessage throws ArgumentException on an empty sender or recipient string,
					// so a missing setting ends up in the catch and returns false. The recipients
					// setting may hold several comma-separated addresses.
					using(MailMessage mail = new MailMessage(Notifier.Senders(settings["senders"]), Notifier.Recipients(settings["recipients"]),
						"Offensive words in archived messages", Notifier.RenderTable(batch)))
					{
						mail.IsBodyHtml = true;
						// A new SmtpClient is built for each batch, using the configured host and
						// the default port.
						new SmtpClient(Notifier.SmtpServer(settings["smtpserver"])).Send(mail);
					}
				}
				catch(Exception ex)
				{
					TraceError("PostProcessNotifier >> PostProcessPlugin >> SendReady >> Exception :", ex);
					return false;
				}
			}
			// True only when the loop ended on an empty batch rather than a read error.
			return batch != null;
		}

		#endregion	
	}
}

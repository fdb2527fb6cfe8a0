/*
 * Full-text indexing post-processing plugin that sends one archived document at a time to a remote
 * index service over .NET remoting. ProcessDocument first probes the service, then builds DB from
 * settings on first use and fetches the document's content entries. It proceeds only with exactly
 * one entry, fills an IndexingFile, collects read permissions through GetReadUsers and calls
 * InsertFile. GetReadUsers posts an encrypted metadata key to a GetFile.aspx page and turns the
 * returned SDDL or semicolon list into account names. Settings come from the "file" appSettings
 * section of the executable's configuration, and WebStream is a separate helper that downloads a
 * single HTTP response to a temporary file or string.
 */
using System;
using System.Configuration;
using System.Collections.Generic;

using System.Xml;
using System.Net;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

using Cryptography;
using BraroRo.Data;
using Documents;
using FTObjects;


using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;

using System.Web.UI;
using System.Web;

using PFFTObjects;
using IFTRemoteObject = PFFTObjects.IFTRemoteObject;
using WorkItem = Documents.WorkItem;

namespace PFPostProcessLuceneIndex
{
	public class PFPPLuceneIndexPlugin : PAMPostProcessAssembly.BraroRoPostProcessBaseVersion
	{
		/// <summary>
		/// The channel is looked up by this name before registering, because registering a second
		/// channel with the same name raises an error.
		/// </summary>
		private static string channelname = "PFPostProcessLuceneIndexChannel";

		private DB _db;
		/// <summary>
		/// Cached remoting proxy, created on first access to FTSv and reused afterwards.
		/// </summary>
		private IFTRemoteObject _ftsv;

		private IFTRemoteObject FTSv
		{
			get
			{
				if (_ftsv == null)
				{
					if (ChannelServices.GetChannel (channelname) == null)
					{
						ChannelServices.RegisterChannel (new TcpClientChannel (channelname, new BinaryClientFormatterSinkProvider ()), true);
					}
					// The service URI is looked up per program id; Activator.GetObject only builds
					// a proxy, so a wrong URI surfaces later at the first remote call.
					string uri = this._config.LuceneFulltextURI[this._programID];
					if (uri == null || uri.Length == 0)
						throw new ConfigurationErrorsException ("The 'lucenefturi' is not set.");
					this._ftsv = (IFTRemoteObject)Activator.GetObject (typeof(IFTRemoteObject), uri);
				}
				return _ftsv;
			}
		}

		/// <summary>
		/// Loaded once when the instance is created; every getter below reads from this snapshot,
		/// so later edits to the file are not seen.
		/// </summary>
		System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None);
		protected string ConfiguredDomainName
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;
				// Unlike the other settings, a missing domainname yields an empty string instead
				// of an exception.
				if (appSettings.Settings ["domainname"] != null)
					return appSettings.Settings["domainname"].Value;
				else
					return "";
			}
		}
		protected string DownloadUrlBase
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;
				if (appSettings.Settings ["downloadurlbase"] != null)
					return appSettings.Settings ["downloadurlbase"].Value;
				else
					throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> DownloadUrlBase >> 'downloadUrlBase' property is not available in the config file");
			}
		}

		protected string DBSchema
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;
				if (appSettings.Settings ["dbschema"] != null)
					return appSettings.Settings ["dbschema"].Value;
				else
					throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> DBSchema >> 'dbschema' property is not available in the config file");
			}
		}

		protected DatabaseType DBtype
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;
				if (appSettings.Settings ["dbtype"] != null)
				{
					// Matched case-insensitively; any other value maps to DatabaseType.NONE rather
					// than failing.
					if (string.Compare (appSettings.Settings ["dbtype"].Value, "MSSQL", true) == 0)
						return DatabaseType.MSSQL;
					else if (string.Compare (appSettings.Settings ["dbtype"].Value, "ORACLE", true) == 0)
						return DatabaseType.ORACLE;
					else
						return DatabaseType.NONE;
				}
				else throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> DBtype >> 'dbtype' property is not available in the config file");
			}
		}
		protected string ConnectionString
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;
				string connStr = string.Empty;
				string dbUser = string.Empty;
				string dbPassword = string.Empty;
				if (appSettings.Settings ["connectionstring"] != null)
				{
					connStr = appSettings.Settings ["connectionstring"].Value;
				}
				else
					throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> ConnectionString >> 'connectionstring' property is not available in the config file");

				// A substring test anywhere in the string, case-insensitive, decides whether user
				// and password are appended.
				bool isIntegratedAuth = connStr.IndexOf ("Integrated Security", StringComparison.OrdinalIgnoreCase) >= 0;

				// check for presence of user & pass only if the Sql Server isn't using integrated security
				string connString = null;
				if (!isIntegratedAuth)
				{
					if (appSettings.Settings ["dbuser"] != null)
					{
						dbUser = appSettings.Settings["dbuser"].Value;
					}
					else
						throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> ConnectionString >> 'dbuser' property is not available in the config file");
					if (appSettings.Settings ["dbpassword"] != null)
					{
						// The configured password is stored encrypted and is decrypted with
						// Crypter.decrypt before use.
						dbPassword = Crypter.decrypt (appSettings.Settings ["dbpassword"].Value);
					}
					else
						throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> ConnectionString >> 'dbpassword' property is not available in the config file");
					
					// The connection string is appended to with a leading space. For example,
					// "Data Source=db;" with user u gives: Data Source=db; user="u"; password="…".
					// connStr therefore needs to end with its own separator.
					connString = string.Format ("{0} user=\"{1}\"; password=\"{2}\"", connStr, dbUser, dbPassword); 
				}
				else
					connString = connStr;

				return connString;
			}
		}
		
		/// <summary>
		/// Reads the same downloadurlbase key as DownloadUrlBase.
		/// </summary>
		protected string WebServiceBase
		{
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;

				if (appSettings.Settings ["downloadurlbase"] != null)
					return appSettings.Settings["downloadurlbase"].Value;
				else
					throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> WebServiceBase >> 'downloadurlbase' property is not available in the config file");
			}
		}
		protected string HSMServer
		{ 
			get
			{
				AppSettingsSection appSettings = config.GetSection ("file") as AppSettingsSection;

				if (appSettings.Settings ["hsmserver"] != null)
					return appSettings.Settings ["hsmserver"].Value;
				else
					throw new Exception ("PostProcessing >> PFPPLuceneIndexPlugin >> HSMServer >> 'hsmserver' property is not available in the config file");
			}
		} 

		public PFPPLuceneIndexPlugin ()
		{
		}
		/// <summary>
		/// The base handling runs first; a failed save of the index is only traced and does not
		/// propagate.
		/// </summary>
		protected override void ThreadsStopped (DocumentExecutive sender)
		{
			base.ThreadsStopped (sender);
			try
			{
				this.FTSv.SaveChanges();
			}
			catch (Exception ex)
			{
				Trace.WriteLine ("Cannot save full text index >> " + ex.ToString ());
			}
		}
		/// <summary>
		/// The value returned by Status is ignored; any exception, including a missing URI or a
		/// channel failure while building the proxy, maps to NOTAVAILABLE.
		/// </summary>
		public override PAMPostProcessAssembly.PluginStatus GetStatus ()
		{
			try
			{
				FTSv.Status ();
				return PAMPostProcessAssembly.PluginStatus.RUNNING;
			}
			catch
			{
				return PAMPostProcessAssembly.PluginStatus.NOTAVAILABLE;
			}
		}

		protected override bool ProcessDocument (WorkItem item)
		{
			try
			{
				// Performs a remote Status call for every document before any other work.
				if (GetStatus () == PAMPostProcessAssembly.PluginStatus.NOTAVAILABLE)
					return false;

				// Created on the first document and then kept, so database settings are read only
				// once per plugin instance.
				if (_db == null)
					_db = new DB (DBtype, ConnectionString, DBSchema);
				//repack workitem
				PAMPostProcessAssembly.FPDocument doc = new PAMPostProcessAssembly.FPDocument (item);
				// GetContents throws when there are no content rows; the catch below turns that
				// into false.
				var docs = _db.GetContents (doc.DocID);
				// With two or more content entries (for example the same row found in both current
				// and version tables), the document is skipped and reported as not processed.
				if (docs.Count != 1)
					return false;
				
				IndexingFile file = new IndexingFile ();
				file.ArchivedDate = doc.CreatedOn;
				file.CreatedBy = doc.DocCreatedBy;
				file.DocGuid = doc.DocGuid;
				file.FileName = doc.FileName;
				file.FilePath = doc.FilePath;
				file.FileServer = HSMServer;
				file.HsmID = docs [0].HSMID;
				file.MetaHsmID = docs [0].MetaHSMID;
				file.MachineName = doc.MachineName;
				file.Owner = doc.Owner;
				file.RetrieveType = FileRetrieveType.HTTP;
				file.Size = doc.FileSize;
				file.Version = doc.DocVersion;
				List<string> acl;
				// Only a Flags value of exactly 1 sets AttachmentType to 4; otherwise
				// AttachmentType keeps its default.
				if (docs[0].Flags.HasValue && docs[0].Flags == 1)
				{
					file.AttachmentType = 4;
				}
				// Makes an HTTP call; network, XML or SDDL errors raised inside it end in the
				// catch below and return false.
				GetReadUsers (file, out acl);
				file.ACL = acl;
				if (_config.DebugPlugin [_programID])
				{
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >> File to be indexed: ");
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.FilePath >> " + file.FilePath);
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.FileName >> " + file.FileName);
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.FileServer >> " + file.FileServer);
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.MachineName >> " + file.MachineName);
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.HsmID >> " + file.HsmID);
					Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >>\t\t\t\t\t  file.MetaHsmID >> " + file.MetaHsmID);
				}
				// The service's own result becomes the processing result.
				return FTSv.InsertFile(file);
			} 
			catch (Exception ex)
			{
				Trace.WriteLine ("PFPPLuceneIndexPlugin >> ProcessDocument >> " + ex.ToString ());
				return false;
			}
		}

		/// <summary>
		/// Fetches the security metadata for the file and fills readUsers with the identities
		/// allowed to read it. For file-share paths these come from the SDDL's allow rules; for
		/// http(s) paths they come from the semicolon-separated sppusers value.
		/// </summary>
		private void GetReadUsers (IndexingFile file, out List<string> readUsers)
		{
			readUsers = new List<string> ();
			string filePath = Metalogix.IO.Path.Combine (file.FilePath, file.FileName);
			// For example, MetaHsmID 42 and path \\srv\share\a.doc give "42&\\srv\share\a.doc",
			// which is encrypted and then URL-encoded into the meta form field.
			string data = file.MetaHsmID.ToString (CultureInfo.InvariantCulture) + "&" + filePath;

			// Prepare web request...
			string postData = "meta=" + HttpUtility.UrlEncode (EncryptString (data));
			string urlBase = WebServiceBase + "/" + "GetFile.aspx";
			byte[] byteArray = System.Text.Encoding.UTF8.GetBytes (postData);
			HttpWebRequest request = WebRequest.Create(urlBase) as HttpWebRequest;
			request.Method        = "POST";
			request.ContentType   = "application/x-www-form-urlencoded";
			// The declared length must equal the bytes written to the request stream below.
			request.ContentLength = byteArray.Length;
			using (Stream dataStream = request.GetRequestStream ())
			{
				dataStream.Write (byteArray, 0, byteArray.Length);
			}
			string securityMetaData = "";
			string sharepointMetaData = null;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				using (XmlTextReader reader = new XmlTextReader (response.GetResponseStream()))
				{
					reader.DtdProcessing = DtdProcessing.Prohibit;
					// The reader expects meta containing modified, then security, then an optional
					// sppusers; ReadStartElement throws if the elements come in any other order or
					// with other names.
					reader.ReadStartElement ("meta");

					reader.ReadStartElement ("modified");
					// The modified value is read only to move past it.
					reader.ReadString();
					reader.ReadEndElement ();

					reader.ReadStartElement ("security");
					securityMetaData = reader.ReadString ();
					reader.ReadEndElement ();

					if (reader.IsStartElement ("sppusers"))
					{
						reader.ReadStartElement ("sppusers");
						sharepointMetaData = reader.ReadString ();
						reader.ReadEndElement ();
					}

					reader.ReadEndElement ();
				}
			}

			// The SDDL is parsed for every path, SharePoint ones included, so an invalid security
			// value throws here.
			FileSecurity sec = new FileSecurity();
			sec.SetSecurityDescriptorSddlForm (securityMetaData);
			readUsers = new List<string>();

			if (!this.IsSharepointPath (file.FilePath))
			{
				// Both explicit and inherited rules are returned, with identities translated to NT
				// account names.
				AuthorizationRuleCollection rules = sec.GetAccessRules (true, true, typeof (NTAccount));
				foreach (FileSystemAccessRule auth in rules)
				{
					try
					{
						// Only Allow rules are counted, and deny rules are not subtracted. A rule
						// counts if it contains all bits of any listed right; for example, a rule
						// granting just ReadAndExecute also contains all Read bits and passes.
						if (auth.AccessControlType == AccessControlType.Allow && (((auth.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
							|| ((auth.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify)
							|| ((auth.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
							|| ((auth.FileSystemRights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute)))
						{
							readUsers.Add (auth.IdentityReference.Value);
							if (_config.DebugPlugin [_programID])
								Trace.WriteLine ("PFPPLuceneIndexPlugin >> GetReadUsers >> user or group: " + auth.IdentityReference + " has READ rights: " + auth.FileSystemRights);
						}
						else if (_config.DebugPlugin [_programID])
							Trace.WriteLine ("PFPPLuceneIndexPlugin >> GetReadUsers >> user or group: " + auth.IdentityReference + " has NO rights for reading: " + auth.FileSystemRights);
					}
					catch (Exception ex)
					{
						Trace.WriteLine ("PFPPLuceneIndexPlugin >> GetReadUsers " + ex.ToString ());
						throw ex;
					}
				}
				securityMetaData = sec.GetSecurityDescriptorSddlForm (AccessControlSections.All);
			}
			else
			{
				Trace.WriteLine ("PFPPLuceneIndexPlugin >> GetReadUsers >> Sharepoint file " + Metalogix.IO.Path.Combine (file.FilePath, file.FileName));
				// When the response had no sppusers element, this value is still null and Split
				// throws, which ProcessDocument turns into false.
				foreach (string id in sharepointMetaData.Split (new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
				{
					readUsers.Add (id);
				}
			}
		}

		private bool IsSharepointPath (string path)
		{
			if ((string.Compare (path, 0, "http", 0, 4, true) == 0) || (string.Compare (path, 0, "https", 0, 5, true) == 0))
				return true;
			return false;
		}

		/// <summary>
		/// Creates a new Crypter on every call and passes it constant arguments; GetReadUsers uses
		/// the result as the meta form value.
		/// </summary>
		public static string EncryptString (string s)
		{
			Crypter _crypter = new Crypter ();
			return _crypter.encrypt2adv (s, "PASSPHRASE_PLACEHOLDER", "SALT_PLACEHOLDER", "SHA1", 2, "IV_PLACEHOLDER16", 256);
		}

		/// <summary>
		/// Filled by DB.GetContents, which never sets FilePath. Flags stays null when the FLAGS
		/// column is NULL.
		/// </summary>
		public class HsmDoc
		{
			public Int64 HSMID;
			public Int64 MetaHSMID;
			public string FilePath;
			public string Filename;
			public int? Flags;
		}
	}

	/// <summary>
	/// Wraps one GET response. Save and GetText each consume the body and close the response, so
	/// only the first of them returns data and later calls return null.
	/// </summary>
	internal class WebStream : IDisposable
	{
		private HttpWebResponse _response;
		#region General Methods

		public WebStream (string url)
		{
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			// Authenticates with the credentials of the account the process runs as.
			request.Credentials = CredentialCache.DefaultCredentials;
			request.Method = "GET";
			try
			{
				this._response = request.GetResponse () as HttpWebResponse; 
			}
			catch (Exception exception)
			{
				// Handle network errors
				throw new Exception (string.Format ("Failed to get document from location \"{0}\".", url), exception);
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Picks the first free name by appending a counter before the extension. If a.txt exists,
		/// the loop tries a.txt, then a1.txt, a2.txt and so on, and creates the first one that does
		/// not exist yet.
		/// </summary>
		private FileStream GetTemporaryFile (string directory, string fileName)
		{
			if (!Directory.Exists (directory))
			{
				Directory.CreateDirectory (directory);
			}

			string baseFileName = Path.GetFileNameWithoutExtension (fileName);
			string extension = Path.GetExtension (fileName);
			string availableFileName = baseFileName;
			string fullpathAvailableFileName = null;
			int counter = -1;

			do
			{
				if (counter++ >= 0)
				{
					availableFileName = baseFileName + counter.ToString ();
				}
				fullpathAvailableFileName = Path.Combine (directory, availableFileName + extension);
			} while (File.Exists (fullpathAvailableFileName));

			return File.Create (fullpathAvailableFileName);
		}
		#endregion

		#region Actions

		public string Save ()
		{
			if (this._response == null)
				return null;
			
			try
			{
				string contentDisposition = _response.Headers.Get ("Content-Disposition");
				if (string.IsNullOrEmpty (contentDisposition))
				{
					throw new Exception ("The Content-Disposition header is missing.");
				}
				// For a header such as attachment; filename="report.pdf", group 1 captures
				// report.pdf without the quotes.
				Regex regex = new Regex (@"filename\s*=\s*""*([^""]*)""*", RegexOptions.IgnoreCase);
				Match m = regex.Match (contentDisposition);
				if (!m.Success)
				{
					throw new Exception ("The Content-Disposition header has invalid contents.");
				}
				string fileName = m.Groups[1].Value;

				int size;
				// A response without a numeric Content-Length, such as a chunked one, is rejected
				// before any file is created.
				if (!int.TryParse (_response.Headers.Get ("Content-Length"), out size))
				{
					throw new Exception ("Content-Length is missing or has invalid contents.");
				}
				using (FileStream file_stream = this.GetTemporaryFile (Path.GetTempPath (), fileName))
				{
					using (Stream stream = _response.GetResponseStream ())
					{
						// Each read is capped at the remaining count, so no more than
						// Content-Length bytes are consumed. With a size of 0 the first read asks
						// for 0 bytes and the loop ends, leaving an empty file.
						byte[] buffer = new byte[16 * 1024];
						int remains = size;
						int read;
						do
						{
							read = stream.Read (buffer, 0, Math.Min (remains, buffer.Length));
							if (read == 0 && remains != 0)
								throw new EndOfStreamException ("The response ended before Content-Length bytes.");

							file_stream.Write (buffer, 0, read);

							remains -= read;
						} while (remains != 0);
					}

					// Returns the full path of the file, which is left on disk for the caller.
					return file_stream.Name;
				}
			}
			finally
			{
				// Runs on both success and failure, so the response is always released and the
				// instance cannot be read again.
				this.Close ();
			}
		}

		public string GetUnicodeText ()
		{
			// UnicodeEncoding.Unicode is UTF-16 little-endian.
			return this.GetText (UnicodeEncoding.Unicode);
		}

		public string GetText (Encoding encoding)
		{
			if (this._response == null)
				return null;
			
			try
			{
				if (encoding == null)
				{
					throw new ArgumentNullException ("encoding");
				}

				int size = 0;
				if (!int.TryParse (_response.Headers.Get ("Content-Length"), out size))
				{
					throw new Exception ("Content-Length is missing or has invalid content.");
				}

				// The whole body is held in memory in a buffer sized from Content-Length.
				byte[] buffer = new byte[size];

				using (Stream stream = _response.GetResponseStream ())
				{
					int remains = size;
					do
					{
						// The offset size - remains makes each read append after the bytes already
						// received.
						int read = stream.Read (buffer, size - remains, remains);
						if (read == 0 && remains != 0)
							throw new EndOfStreamException ("The response ended before Content-Length bytes.");
						remains -= read;
					} while (remains != 0);
				}

				return encoding.GetString (buffer);
			}
			finally
			{
				this.Close ();
			}
		}

		/// <summary>
		/// Can be called repeatedly; clearing the field makes later Save or GetText calls return
		/// null.
		/// </summary>
		public void Close ()
		{
			if (this._response != null)
			{
				this._response.Close ();
				this._response = null;
			}
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Implemented explicitly, so Dispose is reached through a using block or a cast to
		/// IDisposable, not through a WebStream variable.
		/// </summary>
		void IDisposable.Dispose ()
		{
			Close ();
			GC.SuppressFinalize (this);
		}
		#endregion
	}
}

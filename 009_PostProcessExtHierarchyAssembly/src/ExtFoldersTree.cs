using System;
using System.Collections;
using System.Data;
using System.Diagnostics;

using BraroRo.Data;

namespace PostProcessExtHierarchyAssembly
{
	/// <summary>
	/// This class abstract an external folder
	/// </summary>
	public class ExtFolder
	{
		private int _id = -1;
		private string _name = string.Empty;
		private ExtFolder _parent;
		private Hashtable _subFolders = new Hashtable();
		
		#region constructors
		public ExtFolder(int id, string name, ExtFolder parentFolder)
		{
			_id = id;
			_name = name;
			_parent = parentFolder;
		}

		#endregion

		#region properties

		public int Id
		{
			get {return _id;}
			set{_id = value;}
		}

		public int MbxId
		{
			get{return GetMailboxId();}
		}

		public string Path
		{
			get{return GetFolderPath();}
		}
		#endregion

		#region virtual methods

		/// <summary>
		/// Get the id of the mailbox
		/// </summary>
		protected virtual int GetMailboxId()
		{
			if (_parent != null)
				return _parent.MbxId;
			else
				return -1;

		}

		/// <summary>
		/// Get the folder path from the root folder - including the root folder name
		/// </summary>
		protected virtual string GetFolderPath()
		{
			if (_parent != null)
			{
				string name = _parent.Path;

				if (name != string.Empty)
				{
					return String.Format("{0}/{1}", name, _name);
				}
				else
				{
					return _name;
				}
			}
			return String.Empty;
		}

		#endregion
		
		/// <summary>
		/// Insert a sub folder
		/// </summary>
		/// <param name="dbId">dbId of the folder; pass -1 to obtain the dbId thru insertion in the db - use SaveToDB</param>
		/// <param name="folderPath">the path  - can be relative to 'this' folder (e.g., 'folder1/folder2') </param>
		/// <param name="insFldCmd">the insert folder pamDbCommnnd. pass null if ExtFolder.dbId != -1</param>
		/// <returns>The newly created folder </returns>
		public ExtFolder InsertSubFolder(int dbId, string folderPath, PamDBCommand insFldCmd)
		{
			// Splits off only the first segment; e.g. "/a/b/c/" becomes ["a", "b/c"], and the
			// remainder is handed to the child.
			string []pathParts = folderPath.Trim('/').Split (new char [] { '/' }, 2);			
			ExtFolder subFolder = null;
			// Folder names are matched case-sensitively as Hashtable string keys.
			if (_subFolders.ContainsKey(pathParts[0]))
			{
				subFolder = (ExtFolder) _subFolders[pathParts[0]];
			}

			if (subFolder == null)
			{
				// Missing intermediate folders are created with id -1 until a row or save supplies
				// their real id.
				subFolder = new ExtFolder(-1, pathParts[0], this);
				_subFolders.Add(pathParts[0], subFolder);
			}

			if (pathParts.Length == 2)
				return subFolder.InsertSubFolder(dbId, pathParts[1], insFldCmd);
			else
			{
				// Only the last segment of the path receives the id; intermediate folders keep
				// whatever id they already had.
				if (dbId > -1)
				{
					subFolder.Id = dbId;
				}
				else
					if (insFldCmd != null)
				{
					// Saving walks up and saves any unsaved ancestors first, so the whole chain
					// gets ids.
					subFolder.SaveToDB(insFldCmd);
				}
			}

			return subFolder;
		}

		/// <summary>
		/// Insert a sub folder with no attempt to save the folder into the database - this version is meant as a reader only
		/// (the folder from db are already inserted in the db
		/// </summary>
		public ExtFolder InsertSubFolder(int dbId, string folderPath)
		{
			return InsertSubFolder(dbId, folderPath, null);
		}

		/// <summary>
		/// Find a sub folder by it's path ...
		/// </summary>
		public ExtFolder FindSubFolderByPath(string folderPath)
		{
			// Read-only lookup; returns null as soon as any segment is missing and never creates
			// folders.
			string []pathParts = folderPath.Trim('/').Split (new char [] { '/' }, 2);			
			ExtFolder subFolder = null;
			if (_subFolders.ContainsKey(pathParts[0]))
			{
				subFolder = (ExtFolder) _subFolders[pathParts[0]];
			}

			if ( subFolder != null)
			{
				if (pathParts.Length == 2)
				{
					return subFolder.FindSubFolderByPath(pathParts[1]);
				}
				else
				{
					return subFolder;
				}
			}

			return null;
						
		}

		/// <summary>
		/// Save the folder and hierarchy if not already inserted
		/// </summary>
		public int SaveToDB(PamDBCommand insCmd)
		{
			// if we are in ExtFoldersTree class, we should not get here since the root folder is the ExtFoldersTree
			// itself ...
			if (_parent == null)
				return 0; 

			// A folder that has its id is in the database already.
			if (_id > -1)
				return _id;

			// A parent still at -1 is saved first so its new id can be used as this folder's
			// parent id.
			int parentId = _parent.Id;

			// Reads the parent's id directly, so a parent that failed to save keeps -1 and this
			// folder is skipped.
			if (_parent.Id == -1)
			{
				parentId = _parent.SaveToDB(insCmd);
			}

			if (parentId > -1)
			{
				bool wasOpen = true;
				try
				{
					// If connection was open assume it should remain open
					if (insCmd.Connection.State != System.Data.ConnectionState.Open)
					{
						wasOpen = false;
						insCmd.Connection.Open();
					}

					insCmd.SetParameter("FOLDERNAME", _name);
					// The root returns 0, so first-level folders are written with a null parent
					// id.
					if (parentId > 0)
					{
						insCmd.SetParameter("PARENTFOLDERID", parentId);
					}
					else
					{
						insCmd.SetParameter("PARENTFOLDERID", DBNull.Value);
					}

					insCmd.SetParameter("MBXID", MbxId); 
					insCmd.SetParameter("FOLDERPATH", this.Path);
					insCmd.ExecuteNonQuery();

					if (Convert.ToInt32(insCmd.GetParameterValueEx("RESULT")) == 0)
					{
						_id = Convert.ToInt32(insCmd.GetParameterValueEx("FOLDERID"));
						Trace.Write("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> ExtFolder >> SaveToDB >> Folder (" + this.Path +") inserted successfully >> FolderId=" + _id.ToString());
					}

					else
					{
						Trace.Write("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> ExtFolder >> SaveToDB >> Folder insertion failed (" + this.Path +")" );
					}
				}
				catch (Exception exc)
				{
					Trace.WriteLine("PostProcessExtHierarchyAssembly >> PostProcessPlugin >> ExtFolder >> SaveToDB >> Exception: " + exc.Message + "\n" + exc.StackTrace);
				}
				finally
				{
					// Closes the connection only if this call opened it, so a caller holding it
					// open across recursive saves keeps it open.
					if (!wasOpen)
						insCmd.Connection.Close();
				}
			}

			// Stays -1 when the insert fails, which stops saves of the folders below this one.
			return _id;
		}

	}

	/// <summary>
	/// This class abstract an external folders tree
	/// </summary>
	public class ExtFoldersTree: ExtFolder
	{
		private int _mbxId = -1;
		/// <summary>
		/// The root has an empty name, so GetFolderPath leaves it out and child paths start at the
		/// first real folder.
		/// </summary>
		public ExtFoldersTree(int mbxId) : base(-1, "", null)
		{
			_mbxId = mbxId;
		}

		/// <summary>
		/// Ends the upward MbxId walk: every folder below gets its mailbox id from this override.
		/// </summary>
		protected override int GetMailboxId()
		{
			return _mbxId;
		}

	}
}

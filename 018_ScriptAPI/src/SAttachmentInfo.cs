/*
 * A read-only record of one attachment's number, method, size, extension and two names. The
 * constructor sets these once, and SMessageInfo keeps these records in its attachment lists.
 */
using System;

namespace ScriptAPI
{
	public class SAttachmentInfo
	{
		private int _method;
		private int _number;
		private int _size;
		private String _extension = String.Empty;
		private String _fileName = String.Empty;
		private String _longFileName = String.Empty;

		/// <summary>
		/// Values are stored exactly as passed. ReadFromExternOWA passes a long file name as name
		/// and a saved path as longName.
		/// </summary>
		public SAttachmentInfo(int number, int method, int size, String ext, String name, String longName)
		{
			_number = number;
			_method = method;
			_size = size;
			_extension = ext;
			_fileName = name;
			_longFileName = longName;
		}

		public String Extension
		{
			get
			{
				return _extension;
			}
		}

		public String FileName
		{
			get
			{
				return _fileName;
			}
		}

		public String LongFileName
		{
			get
			{
				return _longFileName;
			}
		}

		public int Number
		{
			get
			{
				return _number;
			}
		}

		public int Method
		{
			get
			{
				return _method;
			}
		}

		public int Size
		{
			get
			{
				return _size;
			}
		}
	}
}

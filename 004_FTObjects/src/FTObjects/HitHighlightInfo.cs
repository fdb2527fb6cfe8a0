/*
 * Holds the search hits of one document, namely version, file name, content hits, name hit and
 * subject hit, and turns them to and from bytes with one shared BinaryFormatter. Serialize writes
 * the object graph to a MemoryStream and returns its bytes. Deserialize reads them back through a
 * binder that resolves only this class's full type name.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace FTObjects
{
	[Serializable]
	public class HitHighlightInfo
	{
		int _version = default(int);

		string _fileName;

		string[] _hits;

        string _nameHit;

        string _subjectHit;

		public int Version
		{
			get
			{
				return this._version;
			}
			set
			{
				this._version = value;
			}
		}

		public string FileName
		{
			get
			{
				return this._fileName;
			}
			set
			{
				this._fileName = value;
			}
		}

		public string[] ContentHits
		{
			get
			{
				return this._hits;
			}
			set
			{
				this._hits = value;
			}
		}

        public string NameHit
        {
            get
            {
                return this._nameHit;
            }
            set
            {
                this._nameHit = value;
            }
        }

        public string SubjectHit
        {
            get
            {
                return this._subjectHit;
            }
            set
            {
                this._subjectHit = value;
            }
        }
		public static byte[] Serialize(HitHighlightInfo hl)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				bf.Serialize(ms, hl);
				return ms.ToArray();
			}
		}

		public static HitHighlightInfo Deserialize(byte[] b)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				// Write leaves the position at the end of the stream, so it is reset to 0 before
				// reading; a null array throws at b.Length.
				ms.Write(b, 0, b.Length);
				ms.Position = 0;
				return (HitHighlightInfo)bf.Deserialize(ms);
			}
		}
		static BinaryFormatter bf= new BinaryFormatter { Binder = new HitHighlightBinder() };

		sealed class HitHighlightBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Matches on the type's full name only and ignores the assembly name; any other
				// name throws SerializationException and stops deserialization.
				if (typeName == typeof(HitHighlightInfo).FullName)
				{
					return typeof(HitHighlightInfo);
				}
				throw new SerializationException("Unexpected type: " + typeName);
			}
		}
	}
}

/*
 * Value type holding a file's text with an ID and a type label. The Create helpers read the whole
 * file from disk as text.
 */
using System;
using System.IO;

namespace FPVWebsite
{
	public struct FileUpload 
	{
		public Guid ID { get; set; }
		public string Type { get; set; }
		public string Data { get; set; }

		public FileUpload(Guid id, string type, string data)
		{
			ID = id;
			Type = type;
			Data = data;
		}

		/// <summary>
		/// The label is T's short name, so Create&lt;Pilot&gt; gives "Pilot". File.ReadAllText
		/// throws if the file can't be read.
		/// </summary>
		public static FileUpload Create<T>(Guid id, string filename)
		{
			string data = File.ReadAllText(filename);
			return new FileUpload(id, typeof(T).Name, data );
		}

		public static FileUpload Create(Guid id, string type, string filename)
		{
			string data = File.ReadAllText(filename);
			return new FileUpload(id, type,  data);
		}

		/// <summary>
		/// Formats as the type, a space, then the Guid.
		/// </summary>
		public override string ToString()
		{
			return Type + " " + ID.ToString();
		}
	}
}

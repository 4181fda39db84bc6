/*
 * Describes one file type: its filter, extension and description, whether it can be read or
 * written, and two indices. The internal index comes from the constructor, while the external
 * index starts at 0 and is set later by the owning FileTypes. A non-zero external index is used,
 * minus one, to ask the file interface for the number of compression types.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// FileType objects contain a description of a file type managed by FileTypes
	/// </summary>
	public class FileType
	{
		int m_fileTypeInternal;
		int m_fileTypeExternal;
		string m_filter;
		string m_extension;
		string m_description;
		bool m_canContainMultipleObjects;
		bool m_canWrite;
		bool m_canRead;

		public unsafe int CompressionTypeCount
		{
			get 
			{
				// An external index of 0 means no external reader. In that case, or when no file
				// interface is available, the count falls back to 1.
				if(0 != m_fileTypeExternal)
				{
					Syn_ImageFileInterface* fileInterface = FileTypes.GetFileInterface();
					if(null != fileInterface)
					{
						// The external index is 1-based, so index 3 asks the interface about slot
						// 2.
						return (int)Module1.dxw(fileInterface, (uint)(m_fileTypeExternal - 1));
					}
				}
				return 1;
            }
		}

        [return:MarshalAs(UnmanagedType.U1)]
		public bool get_MatchesExtension(string extension)
		{
			// Case-insensitive comparison, so "TIF" matches "tif".
			return(true == (0 == string.Compare(m_extension, extension, true)) ? true : false);
		}

        [return:MarshalAs(UnmanagedType.U1)]
		public bool get_CanWrite(Object @object)
		{
			// Requires the exact runtime type Image, so a subclass of Image is not counted as
			// writable.
			return(typeof(Image) == @object.GetType() && m_canWrite == true ? true : false);
		}
        
        [IndexerName("CanRead")]
		public bool this[Object @object]
		{
			[return:MarshalAs(UnmanagedType.U1)]
			get {return(typeof(Image) == @object.GetType() && m_canRead == true ? true : false);}
		}
		
		#region Accessors
		public bool CanContainMultipleObjects { [return:MarshalAs(UnmanagedType.U1)] get{return(m_canContainMultipleObjects);} }
		public string Extension { get{return(m_extension);} }
		public string Description { get{return(m_description);} }
		public string Filter { get{return(m_filter);} }

		#endregion

		#region Hidden Headers from Client
		internal short FileTypeIndexExternal 
		{ 
			// Narrowed to short on read, though it is stored as an int.
			get{ return((short)m_fileTypeExternal);} 
			set{m_fileTypeExternal = value;} 
		}
		internal short FileTypeIndexInternal { get{ return((short)m_fileTypeInternal);} }

		internal FileType(DIOFileType.eFileTypes type, 
				 string filter, 
				 string extension, 
				 string description,
				 [MarshalAs(UnmanagedType.U1)] bool canRead, 
				 [MarshalAs(UnmanagedType.U1)] bool canWrite)
		{
			m_fileTypeInternal = (int)type;
			m_fileTypeExternal = 0;
			m_filter = filter;
			m_extension = extension;
			m_description = description;
			m_canContainMultipleObjects = false; 
			m_canWrite = canWrite;
			m_canRead = canRead;
		}

		/// <summary>
		/// Get number of compression types supported by the associated file reader.
		/// </summary>
		/// <returns>int - compression type count</returns>
		unsafe internal int GetCompressionTypeCount(Syn_ImageFileInterface *pReader)
		{
			// Unlike CompressionTypeCount, this does not check for an external index of 0 and
			// always subtracts one.
			return((int)Module1.dxw(pReader, (uint)(m_fileTypeExternal - 1)));
		}

		#endregion Hidden Headers
	}
}

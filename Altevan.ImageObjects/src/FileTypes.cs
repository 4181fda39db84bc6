using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// The image file types that System.Drawing encodes and decodes, looked up by extension.
	/// </summary>
	public class FileTypes : List<FileType>
	{
		private static unsafe Syn_ImageFileInterface* s_fileInterface;

		public FileTypes() : base()
		{
			Add(DIOFileType.eFileTypes.Bmp, "Bitmap (*.bmp)|*.bmp", "bmp", "Windows bitmap");
			Add(DIOFileType.eFileTypes.Png, "PNG (*.png)|*.png", "png", "Portable network graphics");
			Add(DIOFileType.eFileTypes.Jpeg, "JPEG (*.jpg)|*.jpg", "jpg", "JPEG image");
			Add(DIOFileType.eFileTypes.Tiff, "TIFF (*.tif)|*.tif", "tif", "Tagged image file");
			Add(DIOFileType.eFileTypes.Gif, "GIF (*.gif)|*.gif", "gif", "Graphics interchange format");
		}

		private void Add(DIOFileType.eFileTypes type, string filter, string extension, string description)
		{
			FileType fileType = new FileType(type, filter, extension, description, true, true);
			// The file interface lists the types in eFileTypes order, 1-based.
			fileType.FileTypeIndexExternal = (short)type;
			Add(fileType);
		}

		/// <summary>
		/// The type whose extension matches, ignoring case; null when none does.
		/// </summary>
		public FileType this[string extension]
		{
			get { return Find(delegate(FileType type) { return type.get_MatchesExtension(extension); }); }
		}

		/// <summary>
		/// The shared file interface, made on first use: one compression type (the encoder's own) for each file type.
		/// </summary>
		internal static unsafe Syn_ImageFileInterface* GetFileInterface()
		{
			if (s_fileInterface == null)
			{
				Syn_ImageFileInterface* p = (Syn_ImageFileInterface*)Marshal.AllocHGlobal(sizeof(Syn_ImageFileInterface));
				p->m_count = 5;
				for (int i = 0; i < 5; ++i)
					p->m_compressionTypeCounts[i] = 1;
				s_fileInterface = p;
			}
			return s_fileInterface;
		}

		/// <summary>
		/// The System.Drawing format that encodes files of the given type.
		/// </summary>
		internal static ImageFormat FormatOf(FileType type)
		{
			switch ((DIOFileType.eFileTypes)type.FileTypeIndexInternal)
			{
				case DIOFileType.eFileTypes.Png: return ImageFormat.Png;
				case DIOFileType.eFileTypes.Jpeg: return ImageFormat.Jpeg;
				case DIOFileType.eFileTypes.Tiff: return ImageFormat.Tiff;
				case DIOFileType.eFileTypes.Gif: return ImageFormat.Gif;
				default: return ImageFormat.Bmp;
			}
		}
	}
}

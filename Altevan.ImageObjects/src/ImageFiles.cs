using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Reading and writing image files through System.Drawing: 8-bit planes, one band for grey files and three (R, G, B) for colour.
	/// </summary>
	public partial class Image
	{
		/// <summary>
		/// Replaces this image with the file's pixels as Pixel1Byte, sized X by Y by 1 by 1 by bands; false when the
		/// type is unknown or unreadable or the file cannot be decoded.
		/// </summary>
		public bool ReadFromFile(File file)
		{
			FileType type = file.FileType;
			if (type == null || !new FileTypeHelper(this).canRead(type))
				return false;
			double[][,] planes = Decode(file.FileName);
			if (planes == null)
				return false;
			Create(planes[0].GetLength(1), planes[0].GetLength(0), 1, 1, planes.Length, PixelTypes.Pixel1Byte);
			for (int b = 0; b < planes.Length; ++b)
				SetPixels(0, 0, 0, 0, b, planes[b]);
			return true;
		}

		/// <summary>
		/// Writes the first plane (z = t = 0) in the file's type: bands 0 to 2 as red, green and blue when there are
		/// three or more, otherwise band 0 as grey; values are rounded and clamped to 0..255. False when the type is
		/// unknown or unwritable or the encoder fails.
		/// </summary>
		public unsafe bool SaveToFile(File file)
		{
			FileType type = file.FileType;
			if (type == null || !new FileTypeHelper(this).canWrite(type))
				return false;
			int w = SizeX, h = SizeY;
			double[][,] planes = new double[SizeB >= 3 ? 3 : 1][,];
			for (int b = 0; b < planes.Length; ++b)
				planes[b] = Plane(0, 0, b);
			double[,] red = planes[0], green = planes[planes.Length / 2], blue = planes[planes.Length - 1];
			using (Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb))
			{
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
				for (int y = 0; y < h; ++y)
				{
					byte* row = (byte*)data.Scan0 + y * data.Stride;
					for (int x = 0; x < w; ++x)
					{
						row[3 * x] = ToByte(blue[y, x]);
						row[3 * x + 1] = ToByte(green[y, x]);
						row[3 * x + 2] = ToByte(red[y, x]);
					}
				}
				bitmap.UnlockBits(data);
				try
				{
					bitmap.Save(file.FileName, FileTypes.FormatOf(type));
				}
				catch (ExternalException)
				{
					return false;
				}
			}
			return true;
		}

		private static byte ToByte(double v)
		{
			return (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
		}

		/// <summary>
		/// The file's pixels as [Y,X] planes: one when every pixel is grey, else red, green and blue; null when the
		/// file is missing or cannot be decoded.
		/// </summary>
		internal static unsafe double[][,] Decode(string fileName)
		{
			if (fileName == null || !System.IO.File.Exists(fileName))
				return null;
			Bitmap bitmap;
			try
			{
				bitmap = new Bitmap(fileName);
			}
			catch (ArgumentException)
			{
				return null;
			}
			using (bitmap)
			{
				int w = bitmap.Width, h = bitmap.Height;
				double[][,] rgb = { new double[h, w], new double[h, w], new double[h, w] };
				bool grey = true;
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				for (int y = 0; y < h; ++y)
				{
					byte* row = (byte*)data.Scan0 + y * data.Stride;
					for (int x = 0; x < w; ++x)
					{
						byte b = row[4 * x], g = row[4 * x + 1], r = row[4 * x + 2];
						rgb[0][y, x] = r;
						rgb[1][y, x] = g;
						rgb[2][y, x] = b;
						grey &= r == g && g == b;
					}
				}
				bitmap.UnlockBits(data);
				return grey ? new double[][,] { rgb[0] } : rgb;
			}
		}
	}

	public partial class File
	{
		/// <summary>
		/// Reads the file's pixel type and sizes into the file values; false when the file cannot be read.
		/// </summary>
		private unsafe bool EnsureFileValuesCurrent()
		{
			double[][,] planes = Image.Decode(m_fileName);
			if (planes == null)
				return false;
			m_pFileValues->m_PixelType = (int)PixelTypes.Pixel1Byte;
			m_pFileValues->m_SizeValue[0] = planes[0].GetLength(1);
			m_pFileValues->m_SizeValue[1] = planes[0].GetLength(0);
			m_pFileValues->m_SizeValue[2] = 1;
			m_pFileValues->m_SizeValue[3] = 1;
			m_pFileValues->m_SizeValue[4] = planes.Length;
			return true;
		}
	}
}

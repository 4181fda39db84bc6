// Stands in for nom.tam.fits / nom.tam.util (a FITS library): reads the primary header from a file, writes 16-bit images in 2880-byte blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using nom.tam.util;

namespace nom.tam.fits
{
	/// <summary>
	/// A FITS file: opened read-only from a path, or built from HDUs and written to a stream.
	/// </summary>
	public class Fits
	{
		internal const int BlockSize = 2880;
		readonly Stream input;
		readonly List<BasicHDU> hdus = new List<BasicHDU>();

		public Fits()
		{
		}

		public Fits(string fileName)
		{
			input = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>The n-th HDU; from a file only the primary one (n = 0) is read, its header only.</summary>
		public BasicHDU GetHDU(int n)
		{
			if (hdus.Count == 0 && input != null)
				hdus.Add(new ImageHDU(Header.Read(input), null));
			return n < hdus.Count ? hdus[n] : null;
		}

		public void AddHDU(BasicHDU hdu)
		{
			hdus.Add(hdu);
		}

		/// <summary>Writes each HDU: its header cards and END padded with blanks, then its data padded with zeros.</summary>
		public void Write(BufferedDataStream output)
		{
			foreach (BasicHDU hdu in hdus)
			{
				output.Write(hdu.Header.ToBytes());
				byte[] data = hdu.DataBytes();
				output.Write(data);
				output.Write(new byte[Padded(data.Length) - data.Length]);
			}
		}

		public void Close()
		{
			if (input != null)
				input.Close();
		}

		internal static long Padded(long length)
		{
			return (length + BlockSize - 1) / BlockSize * BlockSize;
		}
	}

	/// <summary>A header and data unit.</summary>
	public abstract class BasicHDU
	{
		public Header Header { get; }

		internal BasicHDU(Header header)
		{
			Header = header;
		}

		internal abstract byte[] DataBytes();
	}

	/// <summary>An image HDU; Axes lists NAXISn last axis first (rows, then columns for a 2-D image).</summary>
	public class ImageHDU : BasicHDU
	{
		readonly short[][] rows;

		internal ImageHDU(Header header, short[][] rows) : base(header)
		{
			this.rows = rows;
		}

		public int[] Axes
		{
			get
			{
				int naxis = Header.GetIntValue("NAXIS");
				int[] axes = new int[naxis];
				for (int i = 0; i < naxis; i++)
					axes[naxis - 1 - i] = Header.GetIntValue("NAXIS" + (i + 1));
				return axes;
			}
		}

		/// <summary>The rows in order, each value big-endian (written HDUs only).</summary>
		internal override byte[] DataBytes()
		{
			byte[] bytes = new byte[rows.Length * (rows.Length > 0 ? rows[0].Length : 0) * 2];
			int index = 0;
			foreach (short[] row in rows)
				foreach (short value in row)
				{
					bytes[index++] = (byte)(value >> 8);
					bytes[index++] = (byte)value;
				}
			return bytes;
		}
	}

	public static class FitsFactory
	{
		/// <summary>A primary image HDU (BITPIX 16) holding the rows; NAXIS1 is the row length, NAXIS2 the row count.</summary>
		public static BasicHDU HDUFactory(short[][] data)
		{
			Header header = new Header();
			header.AddCard("SIMPLE", "T", null);
			header.AddCard("BITPIX", "16", null);
			header.AddCard("NAXIS", "2", null);
			header.AddCard("NAXIS1", (data.Length > 0 ? data[0].Length : 0).ToString(CultureInfo.InvariantCulture), null);
			header.AddCard("NAXIS2", data.Length.ToString(CultureInfo.InvariantCulture), null);
			return new ImageHDU(header, data);
		}
	}

	/// <summary>
	/// The 80-character cards of a header, END not included.
	/// </summary>
	public class Header
	{
		readonly List<HeaderCard> cards = new List<HeaderCard>();

		/// <summary>Bytes up to the data: the cards and END, padded to whole 2880-byte blocks.</summary>
		public long Size
		{
			get { return Fits.Padded((cards.Count + 1) * 80L); }
		}

		public bool ContainsKey(string key)
		{
			return FindCard(key) != null;
		}

		public HeaderCard FindCard(string key)
		{
			return cards.Find(card => card.Key == key);
		}

		/// <summary>0 when the key is missing.</summary>
		public int GetIntValue(string key)
		{
			HeaderCard card = FindCard(key);
			return card == null ? 0 : int.Parse(card.Value, CultureInfo.InvariantCulture);
		}

		/// <summary>The text inside the quotes, trailing blanks dropped; null when the key is missing.</summary>
		public string GetStringValue(string key)
		{
			HeaderCard card = FindCard(key);
			return card == null ? null : card.Value;
		}

		public void AddValue(string key, double value, string comment)
		{
			string text = value.ToString("R", CultureInfo.InvariantCulture);
			if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0)
				text += ".0";
			AddCard(key, text, comment);
		}

		/// <summary>Replaces the card with this key, or appends one: value right-justified to column 30, then the comment.</summary>
		internal void AddCard(string key, string value, string comment)
		{
			string image = key.PadRight(8) + "= " + value.PadLeft(20) + (comment == null ? "" : " / " + comment);
			HeaderCard card = new HeaderCard(image.Length > 80 ? image.Substring(0, 80) : image.PadRight(80));
			int index = cards.FindIndex(c => c.Key == key);
			if (index < 0)
				cards.Add(card);
			else
				cards[index] = card;
		}

		/// <summary>Reads whole blocks up to the one holding END, so the stream is left at the data.</summary>
		internal static Header Read(Stream input)
		{
			Header header = new Header();
			byte[] block = new byte[Fits.BlockSize];
			while (true)
			{
				int read = 0;
				for (int n; read < block.Length && (n = input.Read(block, read, block.Length - read)) > 0; )
					read += n;
				if (read < block.Length)
					throw new EndOfStreamException("FITS header without END");
				for (int offset = 0; offset < block.Length; offset += 80)
				{
					HeaderCard card = new HeaderCard(Encoding.ASCII.GetString(block, offset, 80));
					if (header.cards.Count == 0 && card.Key != "SIMPLE")
						throw new IOException("Not a FITS file");
					if (card.Key == "END")
						return header;
					header.cards.Add(card);
				}
			}
		}

		internal byte[] ToBytes()
		{
			StringBuilder text = new StringBuilder();
			foreach (HeaderCard card in cards)
				text.Append(card.image);
			text.Append("END".PadRight(80));
			return Encoding.ASCII.GetBytes(text.ToString().PadRight((int)Size));
		}
	}

	/// <summary>
	/// One header card; Value is the bare value text (a string without its quotes), null for cards without a value.
	/// </summary>
	public class HeaderCard
	{
		internal readonly string image;

		public string Key { get; }
		public string Value { get; }

		internal HeaderCard(string image)
		{
			this.image = image;
			Key = image.Substring(0, 8).TrimEnd();
			if (image.Substring(8, 2) != "= ")
				return;
			string field = image.Substring(10).TrimStart();
			if (!field.StartsWith("'"))
			{
				int slash = field.IndexOf('/');
				Value = (slash < 0 ? field : field.Substring(0, slash)).Trim();
				return;
			}
			// A quote inside a string is written twice.
			StringBuilder text = new StringBuilder();
			for (int i = 1; i < field.Length && (field[i] != '\'' || (i + 1 < field.Length && field[++i] == '\'')); i++)
				text.Append(field[i]);
			Value = text.ToString().TrimEnd();
		}
	}
}

namespace nom.tam.util
{
	/// <summary>
	/// Buffered output over a stream; Dispose flushes the buffer and closes the stream.
	/// </summary>
	public class BufferedDataStream : IDisposable
	{
		readonly BufferedStream stream;

		public BufferedDataStream(Stream stream)
		{
			this.stream = new BufferedStream(stream, 32768);
		}

		internal void Write(byte[] bytes)
		{
			stream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			stream.Dispose();
		}
	}
}

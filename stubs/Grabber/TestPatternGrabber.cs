// Stands in for a camera device: a source grabber whose 16-bit frames are a ramp computed from its settings.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Frame pixel (x, y) = Offset + StepX * x + StepY * y, rounded and clamped to 0..65535.
	/// </summary>
	public class TestPatternGrabber : GrabberBase
	{
		private static readonly GrabberInfo s_info =
			new GrabberInfo(typeof(TestPatternGrabber), "Test pattern camera", "Test", GrabberType.Source, null);

		public int Width { get; set; } = 64;
		public int Height { get; set; } = 48;
		public double Offset { get; set; } = 100;
		public double StepX { get; set; } = 1;
		public double StepY { get; set; } = 64;

		/// <summary>
		/// Computes the frame [Y,X] and makes im a Width x Height image holding it.
		/// </summary>
		private ushort[,] ReadFrame(Image im)
		{
			ushort[,] pixels = new ushort[Height, Width];
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
					pixels[y, x] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(Offset + StepX * x + StepY * y)));
			im.Create(Width, Height, 1, 1, 1, PixelType);
			im.SetPixels(pixels);
			return pixels;
		}

		public override void Read(Image im)
		{
			ReadFrame(im);
		}

		public override void Preview(Image im, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap)
		{
			GrabberPreview.Draw(ReadFrame(im), graphics, rangeMinimum, rangeMaximum, colourMap);
		}

		[System.Runtime.CompilerServices.IndexerName("Size")]
		public override uint this[Axes axis]
		{
			get { return axis == Axes.X ? (uint)Width : axis == Axes.Y ? (uint)Height : 1u; }
		}
		public override PixelTypes PixelType { get { return PixelTypes.Pixel2Byte; } }
		public override void Open() { }
		public override void Close() { }
		public override double RangeMinimum { get { return 0; } }
		public override double RangeMaximum { get { return 65535; } }
		public override GrabberInfoBase Info { get { return s_info; } }

		/// <summary>
		/// A tab with a property grid over the settings.
		/// </summary>
		public override TabPage PropertyTab
		{
			get
			{
				TabPage tab = new TabPage(s_info.Name);
				tab.Controls.Add(new PropertyGrid { SelectedObject = this, Dock = DockStyle.Fill });
				return tab;
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteElementString("Width", XmlConvert.ToString(Width));
			writer.WriteElementString("Height", XmlConvert.ToString(Height));
			writer.WriteElementString("Offset", XmlConvert.ToString(Offset));
			writer.WriteElementString("StepX", XmlConvert.ToString(StepX));
			writer.WriteElementString("StepY", XmlConvert.ToString(StepY));
		}

		public override void ReadXml(XmlReader reader)
		{
			Width = XmlConvert.ToInt32(reader.ReadElementString("Width"));
			Height = XmlConvert.ToInt32(reader.ReadElementString("Height"));
			Offset = XmlConvert.ToDouble(reader.ReadElementString("Offset"));
			StepX = XmlConvert.ToDouble(reader.ReadElementString("StepX"));
			StepY = XmlConvert.ToDouble(reader.ReadElementString("StepY"));
		}
	}
}

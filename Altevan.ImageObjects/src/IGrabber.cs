using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// One link of a grabber chain: a source device or an improver that works on its Input.
	/// </summary>
	public interface IGrabber : IXmlSerializable
	{
		IGrabber Input { get; set; }
		void Read(Image im);
		void Preview(Image im, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap);
		[System.Runtime.CompilerServices.IndexerName("Size")]
		uint this[Axes axis] { get; }
		PixelTypes PixelType { get; }
		void Open();
		void Close();
		double RangeMinimum { get; }
		double RangeMaximum { get; }
		GrabberInfoBase Info { get; }
		TabPage PropertyTab { get; }
		object FindType(Type typeRequested);
	}
}

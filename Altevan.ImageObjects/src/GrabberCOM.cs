using System;
using System.Drawing;
using System.Windows.Forms;
using IOGrabberInterfaces;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// An IGrabber over a COM grabber component (IIOGrabber) created from its class id.
	/// </summary>
	public class GrabberCOM : GrabberBase
	{
		private ValueType m_clsID;
		private IIOGrabber m_grabber;

		public GrabberCOM(ValueType clsID)
		{
			m_clsID = clsID;
			m_grabber = (IIOGrabber)Activator.CreateInstance(Type.GetTypeFromCLSID((Guid)clsID, true));
		}

		public override void Read(Image im)
		{
			ReadFrame(im);
		}

		public override void Preview(Image im, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap)
		{
			GrabberPreview.Draw(ReadFrame(im), graphics, rangeMinimum, rangeMaximum, colourMap);
		}

		/// <summary>
		/// Fetches the component's next [Y,X] frame and makes im an image of that size holding it.
		/// </summary>
		private Array ReadFrame(Image im)
		{
			Array pixels = (Array)m_grabber.Read();
			im.Create(pixels.GetLength(1), pixels.GetLength(0), 1, 1, 1, m_grabber.PixelType);
			im.SetPixels(pixels);
			return pixels;
		}

		[System.Runtime.CompilerServices.IndexerName("Size")]
		public override uint this[Axes axis] { get { return m_grabber.get_Size(axis); } }
		public override PixelTypes PixelType { get { return m_grabber.PixelType; } }
		public override void Open() { m_grabber.Open(); }
		public override void Close() { m_grabber.Close(); }
		public override double RangeMinimum { get { return m_grabber.RangeMinimum; } }
		public override double RangeMaximum { get { return m_grabber.RangeMaximum; } }

		public override GrabberInfoBase Info
		{
			get { return new GrabberInfoCOM(m_clsID, m_grabber.Name, m_grabber.Category, m_grabber.Type); }
		}

		/// <summary>
		/// A tab showing the component's own property page.
		/// </summary>
		public override TabPage PropertyTab
		{
			get { return new GrabberCOMTabPage(m_grabber.Name, m_grabber); }
		}
	}
}

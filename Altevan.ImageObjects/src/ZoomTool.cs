using System.Drawing;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Zooms a display about the cursor: each wheel notch or +/I, -/O key scales the zoom by 1.05.
	/// </summary>
	public class ZoomTool
	{
		private const float ZoomStep = 1.05f;
		private Display m_display;

		public ZoomTool(Display display)
		{
			m_display = display;
			m_display.MouseWheel += new MouseEventHandler(HandleMouseWheel);
			m_display.KeyDown += new KeyEventHandler(HandleKeyDown);
		}

		private void HandleMouseWheel(object sender, MouseEventArgs e)
		{
			if (e.Delta != 0) ZoomAbout(e.Location, e.Delta > 0);
		}

		private void HandleKeyDown(object sender, KeyEventArgs e)
		{
			bool zoomIn = e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.I;
			if (zoomIn || e.KeyCode == Keys.Subtract || e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.O)
				ZoomAbout(m_display.PointToClient(Control.MousePosition), zoomIn);
		}

		/// <summary>
		/// The image point under the client point stays there: origin' = image point - client point/zoom'.
		/// </summary>
		private void ZoomAbout(System.Drawing.Point client, bool zoomIn)
		{
			bool inside;
			PointF image = m_display.ClientToImage(client, out inside);
			m_display.Zoom = zoomIn ? m_display.Zoom * ZoomStep : m_display.Zoom / ZoomStep;
			m_display.DisplayOrigin = new Point(image.X - client.X / m_display.Zoom, image.Y - client.Y / m_display.Zoom);
		}
	}
}

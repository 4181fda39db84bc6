using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Shows an Image, mapped to grey (or colour for three bands) over a range of values, at a zoom
	/// and origin, with annotations drawn over it; reports the mouse in image coordinates.
	/// </summary>
	public class Display : Control
	{
		private Image m_image;
		private Annotations m_annotations;
		private AnnotationTool m_annotationTool;
		private RangeModes m_rangeMode = RangeModes.Manual;
		private double m_rangeMinimum = 0.0;
		private double m_rangeMaximum = 255.0;
		private BufferModes m_bufferMode = BufferModes.Automatic;
		private SnapModes m_snapMode = SnapModes.Off;
		private float m_zoom = 1.0f;
		private Point m_displayOrigin = new Point(0f, 0f);
		/// <summary>
		/// The image mapped to ARGB, row by row, and its size; null until setting Image or the next paint builds it.
		/// </summary>
		private int[] m_mapped;
		private int m_mappedWidth, m_mappedHeight;

		public event MouseDownImageEventHandler MouseDownImage;
		public event MouseMoveImageEventHandler MouseMoveImage;
		public event MouseUpImageEventHandler MouseUpImage;
		public event MouseWheelImageEventHandler MouseWheelImage;

		public Display()
		{
			SetStyle(ControlStyles.ResizeRedraw, true);
			DoubleBuffered = true;
			Annotations = new Annotations();
			m_annotationTool = new AnnotationTool(this);
		}

		/// <summary>
		/// The image shown; setting it (again) maps it from its pixels at once, so the display goes on
		/// showing it after its caller disposes it.
		/// </summary>
		public Image Image
		{
			get { return m_image; }
			set
			{
				if (m_image != null) m_image.OnImageChange -= HandleImageChange;
				m_image = value;
				if (m_image != null) m_image.OnImageChange += HandleImageChange;
				Remap();
				MappedImage();
			}
		}

		/// <summary>
		/// Annotations drawn over the image; their invalidations repaint the display.
		/// </summary>
		public Annotations Annotations
		{
			get { return m_annotations; }
			set
			{
				if (m_annotations != null) m_annotations.ItemInvalidated -= HandleItemInvalidated;
				m_annotations = value;
				if (m_annotations != null) m_annotations.ItemInvalidated += HandleItemInvalidated;
				Invalidate();
			}
		}

		public AnnotationTool AnnotationTool
		{
			get { return m_annotationTool; }
		}

		/// <summary>
		/// Every caller sets Manual: RangeMinimum..RangeMaximum map to 0..255.
		/// </summary>
		public RangeModes RangeMode
		{
			get { return m_rangeMode; }
			set { m_rangeMode = value; Remap(); }
		}

		public double RangeMinimum
		{
			get { return m_rangeMinimum; }
			set { m_rangeMinimum = value; Remap(); }
		}

		public double RangeMaximum
		{
			get { return m_rangeMaximum; }
			set { m_rangeMaximum = value; Remap(); }
		}

		/// <summary>
		/// Never paints straight to the screen; every other mode paints through a buffer.
		/// </summary>
		public BufferModes BufferMode
		{
			get { return m_bufferMode; }
			set { m_bufferMode = value; DoubleBuffered = value != BufferModes.Never; }
		}

		/// <summary>
		/// Center reads DisplayOrigin in pixel-centre coordinates (pixel i centred on i, as ExtractRectangle samples),
		/// half a pixel less than the top-left based origin it is set to and the Transform uses; Off reads it as set.
		/// </summary>
		public SnapModes SnapMode
		{
			get { return m_snapMode; }
			set { m_snapMode = value; Invalidate(); }
		}

		/// <summary>
		/// Client pixels per image pixel.
		/// </summary>
		public float Zoom
		{
			get { return m_zoom; }
			set { m_zoom = value; Invalidate(); }
		}

		/// <summary>
		/// Image coordinates of the client's top-left corner, read as SnapMode says.
		/// </summary>
		public Point DisplayOrigin
		{
			get { return m_snapMode == SnapModes.Center ? new Point(m_displayOrigin.x - 0.5f, m_displayOrigin.y - 0.5f) : m_displayOrigin; }
			set
			{
				m_displayOrigin = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Maps image coordinates to client coordinates.
		/// </summary>
		public Matrix Transform
		{
			get { return new Matrix(m_zoom, 0f, 0f, m_zoom, -m_displayOrigin.x * m_zoom, -m_displayOrigin.y * m_zoom); }
		}

		public PointF ClientToImage(PointF clientPoint, out bool insideImage)
		{
			PointF p = new PointF(clientPoint.X / m_zoom + m_displayOrigin.x, clientPoint.Y / m_zoom + m_displayOrigin.y);
			insideImage = InsideImage(p);
			return p;
		}

		/// <summary>
		/// The image rectangle on the client, cut to the client area; clipped tells whether anything was cut.
		/// </summary>
		public RectangleF ImageToClient(RectangleF imageRectangle, out bool clipped)
		{
			RectangleF r = new RectangleF((imageRectangle.X - m_displayOrigin.x) * m_zoom, (imageRectangle.Y - m_displayOrigin.y) * m_zoom,
				imageRectangle.Width * m_zoom, imageRectangle.Height * m_zoom);
			RectangleF visible = RectangleF.Intersect(r, ClientRectangle);
			clipped = visible != r;
			return visible;
		}

		private bool InsideImage(PointF p)
		{
			return m_image != null && m_image.IsCreated && p.X >= 0 && p.Y >= 0 && p.X < m_image[Axes.X] && p.Y < m_image[Axes.Y];
		}

		private MouseImageEventArgs ImageArgs(MouseEventArgs e)
		{
			bool inside;
			PointF p = ClientToImage(new PointF(e.X, e.Y), out inside);
			return new MouseImageEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta, inside, p.X, p.Y);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
			if (MouseDownImage != null) MouseDownImage(this, ImageArgs(e));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (MouseMoveImage != null) MouseMoveImage(this, ImageArgs(e));
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (MouseUpImage != null) MouseUpImage(this, ImageArgs(e));
		}

		/// <summary>
		/// MouseWheel handlers (such as ZoomTool) run first, so MouseWheelImage sees their zoom.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			if (MouseWheelImage != null) MouseWheelImage(this, ImageArgs(e));
		}

		private void HandleImageChange(Image image, ImageChangeEvents e)
		{
			Remap();
		}

		private void HandleItemInvalidated(IAnnotation annotation, EventArgs e)
		{
			if (annotation == null) Invalidate();
			else annotation.Invalidate(this, Transform);
		}

		private void Remap()
		{
			m_mapped = null;
			Invalidate();
		}

		/// <summary>
		/// Maps plane 0 of the image to ARGB: band 0 as grey, or bands 0, 1, 2 as red, green, blue.
		/// </summary>
		private int[] MappedImage()
		{
			if (m_mapped != null || m_image == null || !m_image.IsCreated) return m_mapped;
			int width = m_mappedWidth = m_image[Axes.X], height = m_mappedHeight = m_image[Axes.Y];
			int bands = m_image[Axes.B] >= 3 ? 3 : 1;
			double[][,] planes = new double[bands][,];
			double min = m_rangeMinimum, max = m_rangeMaximum;
			for (int b = 0; b < bands; b++)
				planes[b] = m_image.Plane(0, 0, b);
			double scale = max > min ? 255.0 / (max - min) : 0.0;
			int[] mapped = new int[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int argb = 0;
					for (int c = 0; c < 3; c++)
					{
						double level = (planes[bands == 3 ? c : 0][y, x] - min) * scale;
						argb = (argb << 8) | (int)Math.Max(0.0, Math.Min(255.0, level));
					}
					mapped[y * width + x] = unchecked((int)0xFF000000) | argb;
				}
			return m_mapped = mapped;
		}

		/// <summary>
		/// Draws width x height ARGB pixels, row by row, unscaled at the origin.
		/// </summary>
		internal static void DrawArgb(Graphics graphics, int[] argb, int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
			{
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
				for (int y = 0; y < height; y++)
					Marshal.Copy(argb, y * width, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), width);
				bitmap.UnlockBits(data);
				graphics.DrawImage(bitmap, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
			}
		}

		/// <summary>
		/// Each client pixel shows the image pixel under its centre; then the annotations are drawn with the Transform.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			int[] mapped = MappedImage();
			int cw = ClientSize.Width, ch = ClientSize.Height;
			if (mapped != null && cw > 0 && ch > 0)
			{
				int width = m_mappedWidth, height = m_mappedHeight;
				int[] column = new int[cw];
				for (int cx = 0; cx < cw; cx++)
					column[cx] = (int)Math.Floor((cx + 0.5f) / m_zoom + m_displayOrigin.x);
				int[] client = new int[cw * ch];
				int back = BackColor.ToArgb();
				for (int cy = 0; cy < ch; cy++)
				{
					int iy = (int)Math.Floor((cy + 0.5f) / m_zoom + m_displayOrigin.y);
					for (int cx = 0; cx < cw; cx++)
					{
						int ix = column[cx];
						client[cy * cw + cx] = (iy >= 0 && iy < height && ix >= 0 && ix < width) ? mapped[iy * width + ix] : back;
					}
				}
				DrawArgb(graphics, client, cw, ch);
			}
			if (m_annotations != null)
			{
				GraphicsState state = graphics.Save();
				using (Matrix transform = Transform) graphics.MultiplyTransform(transform);
				m_annotations.Draw(graphics);
				graphics.Restore(state);
			}
			base.OnPaint(e);
		}
	}
}

/*
 * Checks Display, the image view: how it maps image values to grey or colour, where Transform puts
 * image points and annotations on the client, how mouse input becomes image-located events, and
 * how annotations are hit, selected and edited by dragging. Each test builds its own MouseDisplay
 * filling a 160 by 120 form and sets image, zoom and origin. It then either paints the display
 * into a bitmap and samples pixels, or raises mouse events through MouseDisplay's helpers. With
 * zoom z and origin o, a client point c lies over image point c / z + o, so zoom 2 and origin (3,
 * 2) put client (10, 20) over image (8, 12).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Altevan.ImageObjects;
using Xunit;
using Image = Altevan.ImageObjects.Image;
using Point = System.Drawing.Point;

// WinForms under Mono runs one message loop at a time: test classes that open windows run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dawn.Tests
{
	/// <summary>
	/// A Display that a test can send mouse input to.
	/// </summary>
	class MouseDisplay : Display
	{
		/// <summary>
		/// Each helper calls the protected handler directly, so tests drive the display without a
		/// message loop or a real pointer; down and up count one click, moves and wheel none.
		/// </summary>
		public void Down(MouseButtons button, int x, int y) { OnMouseDown(new MouseEventArgs(button, 1, x, y, 0)); }
		public void Move(MouseButtons button, int x, int y) { OnMouseMove(new MouseEventArgs(button, 0, x, y, 0)); }
		public void Up(MouseButtons button, int x, int y) { OnMouseUp(new MouseEventArgs(button, 1, x, y, 0)); }
		public void Wheel(int x, int y, int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta)); }
		public void DoubleClickHere() { OnDoubleClick(EventArgs.Empty); }

		/// <summary>
		/// How many handlers the DoubleClick event holds (Mono keys it by Control.DoubleClickEvent).
		/// </summary>
		public int DoubleClickHandlers
		{
			get
			{
				// Reads the key object from Control's private static DoubleClickEvent field and
				// looks up this control's handler list by it; no entry counts as 0 handlers.
				Delegate handlers = Events[typeof(Control).GetField("DoubleClickEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)];
				return handlers == null ? 0 : handlers.GetInvocationList().Length;
			}
		}
	}

	/// <summary>
	/// xUnit makes a new instance for each test and disposes it afterwards, so every test gets a
	/// fresh form and the display added to it.
	/// </summary>
	public class DisplayTests : IDisposable
	{
		/// <summary>
		/// Not a grey, so client area outside the image can't be mistaken for an image pixel drawn
		/// in grey.
		/// </summary>
		static readonly Color Back = Color.FromArgb(10, 20, 30);
		readonly Form form = new Form { ClientSize = new Size(160, 120) };

		public void Dispose() { form.Dispose(); }

		/// <summary>
		/// An image whose band b holds value(x, y, b).
		/// </summary>
		static Image Filled(int width, int height, int bands, Func<int, int, int, float> value)
		{
			// Sizes are width, height, 1 and 1 for the two middle axes, then bands; each band is
			// filled from a plane indexed [row, column] and written whole from the origin.
			Image image = new Image(width, height, 1, 1, bands, PixelTypes.PixelFloat);
			for (int b = 0; b < bands; b++)
			{
				float[,] plane = new float[height, width];
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						plane[y, x] = value(x, y, b);
				image.SetPixels(0, 0, 0, 0, b, plane);
			}
			return image;
		}

		MouseDisplay OnForm(Image image, float zoom, float originX, float originY)
		{
			// Docked to fill, the display covers the form's 160 by 120 client area, the size
			// Render paints.
			MouseDisplay display = new MouseDisplay { Dock = DockStyle.Fill, BackColor = Back };
			form.Controls.Add(display);
			form.Show();
			display.Image = image;
			display.Zoom = zoom;
			display.DisplayOrigin = new Altevan.ImageObjects.Point(originX, originY);
			return display;
		}

		static Bitmap Render(Display display)
		{
			// DrawToBitmap paints the control into memory, so pixel checks don't depend on what is
			// on screen.
			Bitmap bitmap = new Bitmap(display.Width, display.Height);
			display.DrawToBitmap(bitmap, new Rectangle(0, 0, display.Width, display.Height));
			return bitmap;
		}

		/// <summary>
		/// Where display.Transform puts an image point on the client.
		/// </summary>
		static Point Client(Display display, float x, float y)
		{
			// Runs the point through the same matrix the display uses, then rounds to the nearest
			// client pixel.
			PointF[] p = { new PointF(x, y) };
			display.Transform.TransformPoints(p);
			return Point.Round(p[0]);
		}

		static bool Near(Bitmap bitmap, Point p, Color c)
		{
			// Accepts the colour anywhere in the 3 by 3 block around p, so an outline may land one
			// pixel off the rounded point.
			for (int dy = -1; dy <= 1; dy++)
				for (int dx = -1; dx <= 1; dx++)
					if (bitmap.GetPixel(p.X + dx, p.Y + dy).ToArgb() == c.ToArgb())
						return true;
			return false;
		}

		static Color Grey(int level) { return Color.FromArgb(level, level, level); }

		[Fact]
		public void DrawsImageInGreyAndAnnotationsWhereTransformPutsThem()
		{
			// FlowControl's range -300..400: a zero pixel shows grey 109, 400 shows white.
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => x < 20 ? 0f : 400f), 2f, 3f, 2f);
			// The manual range spreads 700 units over 0..255: value 0 gives (0 + 300) / 700 × 255
			// ≈ 109.3, and 400 gives 255.
			display.RangeMode = RangeModes.Manual;
			display.RangeMinimum = -300;
			display.RangeMaximum = 400;
			// A nested Annotations group, whose cyan rectangle must be drawn like a top-level one.
			Annotations group = new Annotations();
			group.Add(new AnnotationRectangle(new Rectangle(8, 20, 6, 4), Color.Cyan));
			display.Annotations.Add(new AnnotationRectangle(new Rectangle(5, 5, 8, 6), Color.Red));
			display.Annotations.Add(new AnnotationEllipse(new Point(30, 8), 4, Color.Lime));
			display.Annotations.Add(new AnnotationPolygon(new List<Point> { new Point(22, 16), new Point(34, 16), new Point(28, 26) }, Color.Yellow));
			AnnotationText text = new AnnotationText();
			text.Rectangle = new Rectangle(14, 22, 6, 6);
			text.Text = "W";
			text.Color = Color.Blue;
			display.Annotations.Add(text);
			display.Annotations.Add(group);

			using (Bitmap bitmap = Render(display))
			{
				// Client (3, 3) lies over image (4.5, 3.5) in the left half, value 0; the next
				// line checks that mapping.
				Assert.Equal(Grey(109).ToArgb(), bitmap.GetPixel(3, 3).ToArgb());
				Assert.Equal(new Point(3, 3), Client(display, 4.5f, 3.5f));
				// Image x 36.5 maps to client x 67, in the right half of value 400; client (100,
				// 100) lies over image (53, 52), past the 40 by 30 image, so only the back colour
				// shows there.
				Assert.Equal(Grey(255).ToArgb(), bitmap.GetPixel(Client(display, 36.5f, 3.5f).X, 3).ToArgb());
				Assert.Equal(Back.ToArgb(), bitmap.GetPixel(100, 100).ToArgb());

				// The red rectangle spans image x 5 to 13 at row 8; both edges are red but x 9
				// between them isn't, so rectangles are drawn as outlines.
				Assert.True(Near(bitmap, Client(display, 5, 8), Color.Red));
				Assert.True(Near(bitmap, Client(display, 13, 8), Color.Red));
				Assert.False(Near(bitmap, Client(display, 9, 8), Color.Red));
				// Points on the radius-4 circle around (30, 8), midway along the polygon's top
				// edge from (22, 16) to (34, 16), and on the nested rectangle's top edge.
				Assert.True(Near(bitmap, Client(display, 34, 8), Color.Lime));
				Assert.True(Near(bitmap, Client(display, 30, 4), Color.Lime));
				Assert.True(Near(bitmap, Client(display, 28, 16), Color.Yellow));
				Assert.True(Near(bitmap, Client(display, 11, 20), Color.Cyan));
				Point from = Client(display, 14, 22), to = Client(display, 20, 28);
				// The glyph's antialiased pixels aren't pure blue, so any strongly blue pixel
				// inside the text rectangle counts.
				bool blue = false;
				for (int y = from.Y; y < to.Y; y++)
					for (int x = from.X; x < to.X; x++)
					{
						Color c = bitmap.GetPixel(x, y);
						blue |= c.B > 150 && c.R < 80 && c.G < 80;
					}
				Assert.True(blue);
			}
		}

		[Fact]
		public void ColourForThreeBandsClampsToRange()
		{
			// Ten client pixels per image pixel put client (5, 5) over image (0, 0). With no range
			// set, bands show 0..255 one for one, clamped: 1000 gives 255, 100 gives 100 and -50
			// gives 0.
			MouseDisplay display = OnForm(Filled(4, 4, 3, (x, y, b) => b == 0 ? 1000f : b == 1 ? 100f : -50f), 10f, 0f, 0f);
			using (Bitmap bitmap = Render(display))
				Assert.Equal(Color.FromArgb(255, 100, 0).ToArgb(), bitmap.GetPixel(5, 5).ToArgb());
		}

		[Fact]
		public void MouseEventsCarryImageLocationInsideAndOutsideTheImage()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 2f, 3f, 2f);
			List<MouseImageEventArgs> events = new List<MouseImageEventArgs>();
			display.MouseDownImage += (d, e) => events.Add(e);
			display.MouseMoveImage += (d, e) => events.Add(e);

			// Client (10, 20) at zoom 2, origin (3, 2) is image (8, 12); client (150, 110) is
			// image (78, 57), outside the 40 by 30 image yet still reported, flagged as outside.
			display.Down(MouseButtons.Left, 10, 20);
			display.Move(MouseButtons.None, 150, 110);

			Assert.Equal(2, events.Count);
			Assert.Equal(new PointF(8f, 12f), events[0].ImageLocation);
			Assert.True(events[0].InsideImage);
			Assert.Equal(MouseButtons.Left, events[0].Button);
			Assert.Equal(new PointF(78f, 57f), events[1].ImageLocation);
			Assert.False(events[1].InsideImage);
			bool inside;
			Assert.Equal(new PointF(8f, 12f), display.ClientToImage(new PointF(10, 20), out inside));
		}

		[Fact]
		public void HitByPointFindsTheAnnotationAndTheToolSelectsIt()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 2f, 0f, 0f);
			display.AnnotationTool.ToolMode = AnnotationToolModes.MouseSelect;
			AnnotationRectangle rectangle = new AnnotationRectangle(new Rectangle(2, 2, 6, 6), Color.Red);
			AnnotationEllipse ellipse = new AnnotationEllipse(new Point(20, 10), 5, Color.Red);
			AnnotationPolygon polygon = new AnnotationPolygon(new List<Point> { new Point(0, 20), new Point(10, 20), new Point(0, 29) }, Color.Red);
			Annotations group = new Annotations();
			group.Add(polygon);
			display.Annotations.Add(rectangle);
			display.Annotations.Add(ellipse);
			display.Annotations.Add(group);

			// Hits follow the shape, not its bounds: (15.5, 5.5) is inside the ellipse's box but
			// about 6.4 from its centre, beyond radius 5, and (9, 28) is inside the triangle's box
			// but past its slanted edge.
			Assert.True(rectangle.HitByPoint(new PointF(4, 4), display.Transform));
			Assert.False(rectangle.HitByPoint(new PointF(12, 4), display.Transform));
			Assert.True(ellipse.HitByPoint(new PointF(20, 10), display.Transform));
			Assert.False(ellipse.HitByPoint(new PointF(15.5f, 5.5f), display.Transform));
			Assert.True(group.HitByPoint(new PointF(2, 22), display.Transform));
			Assert.False(group.HitByPoint(new PointF(9, 28), display.Transform));

			// At zoom 2, origin 0, client (40, 20) is image (20, 10), the ellipse's centre, and
			// (8, 8) is image (4, 4) inside the rectangle; each press leaves only the shape under
			// it selected.
			display.Down(MouseButtons.Left, 40, 20);
			Assert.True(ellipse.Selected);
			Assert.False(rectangle.Selected);
			display.Down(MouseButtons.Left, 8, 8);
			Assert.True(rectangle.Selected);
			Assert.False(ellipse.Selected);
		}

		[Fact]
		public void ZoomToolZoomsAboutTheCursorBeforeMouseWheelImage()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 1f, 10f, 10f);
			// Constructing the tool is enough to make wheel input zoom this display; the handler
			// below already sees the new zoom, so the tool acts first.
			new ZoomTool(display);
			float seenZoom = 0;
			display.MouseWheelImage += (d, e) => seenZoom = d.Zoom;

			// One notch of 120 multiplies zoom 1 by 1.05. Before it, client (40, 30) lay over
			// image (50, 40); keeping that point under the cursor moves the origin to about (50 −
			// 40 / 1.05, 40 − 30 / 1.05) = (11.905, 11.429).
			display.Wheel(40, 30, 120);

			Assert.Equal(1.05f, display.Zoom, 4);
			Assert.Equal(1.05f, seenZoom, 4);
			bool inside;
			PointF underCursor = display.ClientToImage(new PointF(40, 30), out inside);
			Assert.Equal(50f, underCursor.X, 3);
			Assert.Equal(40f, underCursor.Y, 3);
		}

		[Fact]
		public void DraggingACornerHandleResizesAboutTheCentre()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 2f, 0f, 0f);
			AnnotationRectangle rectangle = new AnnotationRectangle(new Rectangle(10, 10, 20, 10), Color.Red);
			rectangle.ResizePreservesCentre = true;
			display.Annotations.Add(rectangle);
			// Client (60, 40) and image (30, 20) agree at zoom 2: the press is on the rectangle's
			// bottom-right corner.
			MouseImageEventArgs press = new MouseImageEventArgs(MouseButtons.Left, 1, 60, 40, 0, true, 30f, 20f);

			Assert.True(rectangle.BeginEdit(display, press, null, false));
			// The drag to image (36, 25) moves that corner by (6, 5); keeping the centre (20, 15)
			// moves the opposite corner by (−6, −5) from (10, 10) to (4, 5), giving 32 by 20.
			display.Move(MouseButtons.Left, 72, 50);
			display.Up(MouseButtons.Left, 72, 50);

			Assert.Equal(new Rectangle(4, 5, 32, 20), rectangle.Rectangle);
		}

		[Fact]
		public void NewLineStartsAsAPointAndStretchesAboutThePress()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 2f, 0f, 0f);
			AnnotationLine line = new AnnotationLine(new Point(0, 0), new Point(0, 0), Color.Red);
			line.ResizePreservesCentre = true;
			display.Annotations.Add(line);

			// The last argument marks a new annotation, whose To starts at the press point, image
			// (10, 5).
			Assert.True(line.BeginEdit(display, new MouseImageEventArgs(MouseButtons.Left, 1, 20, 10, 0, true, 10f, 5f), null, true));
			Assert.Equal(new Point(10, 5), line.To);
			// Dragging to image (14, 7) puts To there and mirrors From about the press to (10 − 4,
			// 5 − 2) = (6, 3).
			display.Move(MouseButtons.Left, 28, 14);
			display.Up(MouseButtons.Left, 28, 14);

			Assert.Equal(new Point(14, 7), line.To);
			Assert.Equal(new Point(6, 3), line.From);
		}

		[Fact]
		public void GroupFollowsADragInStepsSmallerThanAPixel()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 4f, 0f, 0f);
			AnnotationRectangle rectangle = new AnnotationRectangle(new Rectangle(2, 2, 6, 6), Color.Red);
			Annotations group = new Annotations();
			group.Add(rectangle);
			display.Annotations.Add(group);

			// At zoom 4 a client pixel is a quarter of an image unit. Eight one-pixel moves from
			// client 20 to 28 add up to 2 units, so x goes from 2 to 4; rounding each 0.25 step
			// alone would leave it at 2.
			Assert.True(group.BeginEdit(display, new MouseImageEventArgs(MouseButtons.Left, 1, 20, 20, 0, true, 5f, 5f), null, false));
			for (int x = 21; x <= 28; x++)
				display.Move(MouseButtons.Left, x, 20);
			display.Up(MouseButtons.Left, 28, 20);

			Assert.Equal(new Rectangle(4, 2, 6, 6), rectangle.Rectangle);
		}

		[Fact]
		public void PolygonEditsLeaveNoDoubleClickHandlerBehind()
		{
			MouseDisplay display = OnForm(Filled(40, 30, 1, (x, y, b) => 0f), 2f, 0f, 0f);
			AnnotationPolygon polygon = new AnnotationPolygon(new List<Point> { new Point(2, 2), new Point(12, 2), new Point(2, 12) }, Color.Red);
			display.Annotations.Add(polygon);
			// Count before any edit, compared after each way an edit can end.
			int handlers = display.DoubleClickHandlers;
			MouseImageEventArgs press = new MouseImageEventArgs(MouseButtons.Left, 1, 8, 8, 0, true, 4f, 4f);

			// A drag ended by mouse up.
			Assert.True(polygon.BeginEdit(display, press, null, false));
			// Client 8 to 10 at zoom 2 is one image unit right; the first point moving from (2, 2)
			// to (3, 2) shows the polygon moved.
			display.Move(MouseButtons.Left, 10, 8);
			display.Up(MouseButtons.Left, 10, 8);
			Assert.Equal(new Point(3, 2), polygon.Points[0]);
			Assert.Equal(handlers, display.DoubleClickHandlers);

			// An edit ended by a double-click, with its mouse up coming after.
			Assert.True(polygon.BeginEdit(display, press, null, false));
			display.DoubleClickHere();
			// The mouse up arrives after the double-click ended the edit and goes straight to the
			// annotation's handler.
			polygon.HandleMouseUpImage(display, press);
			Assert.Equal(handlers, display.DoubleClickHandlers);
		}

		[Fact]
		public void ClonedGroupKeepsTheEndsOfItsLines()
		{
			Annotations group = new Annotations();
			group.Add(new AnnotationLine(new Point(1, 2), new Point(5, 6), Color.Red));
			// The clone casts back to Annotations and its first member to AnnotationLine, so
			// member types carry over.
			AnnotationLine copy = (AnnotationLine)((Annotations)group.Clone())[0];
			Assert.Equal(new[] { new Point(1, 2), new Point(5, 6) }, new[] { copy.From, copy.To });
		}
	}
}

/*
 * Tests a grabber connection from three sides. Built from the registry of available grabbers, it
 * opens, reads a test-pattern frame, previews it through a colour map and survives an XML round
 * trip; with no input, it refuses access. The configuration dialog, reached through its private
 * fields by reflection, builds and edits a chain of improvers that ends in the camera source.
 * Chains are read by walking Input links out from the connection, so the first name is the grabber
 * nearest the connection and the source comes last. Each dialog test shows the form and pumps
 * messages once before it reads the dialog's list views.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Altevan.ImageObjects;
using Xunit;
using Image = Altevan.ImageObjects.Image;

namespace Dawn.Tests
{
	/// <summary>
	/// Two improvers for the dialog's chain rules; GrabbersAvailable finds them in this assembly.
	/// </summary>
	public class PassImproverA : GrabberInputBase
	{
		/// <summary>
		/// Hands reading straight to the grabber below it in the chain, so the pixels a chain
		/// yields are the source's pixels.
		/// </summary>
		public override void Read(Image im) { m_input.Read(im); }
		/// <summary>
		/// Draws nothing; the chain tests never preview through an improver.
		/// </summary>
		public override void Preview(Image im, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap) { }
		/// <summary>
		/// The name comes from the runtime type, so PassImproverB, which overrides nothing, still
		/// shows as "PassImproverB" in lists and in Chain; GrabberType.Improver is what lets the
		/// dialog offer it next to a source.
		/// </summary>
		public override GrabberInfoBase Info { get { return new GrabberInfo(GetType(), GetType().Name, "Test", GrabberType.Improver, null); } }
	}

	/// <summary>
	/// Gives the chain tests a second, separately named improver for checking order, at no extra
	/// cost.
	/// </summary>
	public class PassImproverB : PassImproverA { }

	/// <summary>
	/// An improver that offers no info; it takes an argument so that GrabbersAvailable skips it.
	/// </summary>
	public class NoInfoImprover : PassImproverA
	{
		/// <summary>
		/// Stores the wrapped grabber in the inherited m_input, which Read then passes on to.
		/// </summary>
		public NoInfoImprover(IGrabber input) { m_input = input; }
		/// <summary>
		/// With a null Info the dialog lists no row for this grabber, only the source under it and
		/// "(End)".
		/// </summary>
		public override GrabberInfoBase Info { get { return null; } }
	}

	public class GrabberTests
	{
		/// <summary>
		/// The name the test-pattern grabber registers; it is the Create key, the list text and the
		/// Chain entry for the source.
		/// </summary>
		const string Camera = "Test pattern camera";

		static T Field<T>(GrabberDialog dialog, string name)
		{
			// GetField returns null for an unknown name, so a misspelt field name ends in a
			// NullReferenceException here, not a clear message.
			return (T)typeof(GrabberDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
		}

		static string[] Texts(ListView list)
		{
			return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
		}

		static void Select(ListView list, string text)
		{
			// First throws InvalidOperationException if no item has this text; the selected item
			// is what the dialog's buttons act on.
			list.Items.Cast<ListViewItem>().First(i => i.Text == text).Selected = true;
		}

		static string[] Chain(GrabberConnection connection)
		{
			// For each n from 0 to 9 the walk restarts at connection.Input and follows n more
			// Input links; TakeWhile stops at the first null, so a chain longer than ten is cut at
			// ten. Example: a lone camera gives the camera for n = 0 and null for n = 1, so the
			// result is just its name.
			return Enumerable.Range(0, 10).Select(n => { IGrabber g = connection.Input; for (int i = 0; i < n && g != null; i++) g = g.Input; return g; })
				.TakeWhile(g => g != null).Select(g => g.Info.Name).ToArray();
		}

		static ushort[,] Pixels(Image im)
		{
			// The array is laid out [rows, columns], that is [Y size, X size], the shape GetPixels
			// fills.
			ushort[,] pixels = new ushort[(int)im[Axes.Y], (int)im[Axes.X]];
			im.GetPixels(pixels);
			return pixels;
		}

		[Fact]
		public void ConnectionFromGrabbersAvailableReadsPreviewsAndRoundTripsAsXml()
		{
			GrabbersAvailable available = new GrabbersAvailable();
			// The registry reports the test-pattern camera as a source, which is why an empty
			// chain may start with it.
			Assert.Equal(GrabberType.Source, available.get_Type(Camera));
			GrabberConnection connection = new GrabberConnection();
			connection.Input = available.Create(Camera);
			TestPatternGrabber camera = (TestPatternGrabber)connection.Input;
			// A pixel is Offset + StepX·x + StepY·y, so row 2, column 4 is 10 + 8 + 200 = 218, the
			// last value in the expected array.
			camera.Width = 5; camera.Height = 3; camera.Offset = 10; camera.StepX = 2; camera.StepY = 100;
			// Read is only valid between Open and Close.
			connection.Open();
			using (Image im = new Image())
			{
				connection.Read(im);
				Assert.Equal(PixelTypes.Pixel2Byte, im.PixelType);
				Assert.Equal(new ushort[,] { { 10, 12, 14, 16, 18 }, { 110, 112, 114, 116, 118 }, { 210, 212, 214, 216, 218 } }, Pixels(im));
				using (Bitmap bitmap = new Bitmap(5, 3))
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					// Over the range 0 to 200, column 4 holds 18, 118 and 218, which show as
					// black, grey and white; 218 lies above the maximum and still takes the last
					// colour.
					connection.Preview(im, graphics, 0, 200, new[] { Color.Black, Color.Gray, Color.White });
					Assert.Equal(new[] { Color.Black, Color.Gray, Color.White }.Select(c => c.ToArgb()), new[] { 0, 1, 2 }.Select(y => bitmap.GetPixel(4, y).ToArgb()));
				}
			}
			connection.Close();

			XmlSerializer serializer = new XmlSerializer(typeof(GrabberConnection));
			StringWriter xml = new StringWriter();
			// The connection is written with its chain; the 218 read back after Open proves the
			// camera's size, offset and steps survived the trip.
			serializer.Serialize(xml, connection);
			GrabberConnection restored = (GrabberConnection)serializer.Deserialize(new StringReader(xml.ToString()));
			Assert.Equal(new[] { Camera }, Chain(restored));
			// A restored connection starts closed and must be opened again before it reads.
			restored.Open();
			using (Image im = new Image())
			{
				restored.Read(im);
				Assert.Equal(218, Pixels(im)[2, 4]);
			}
		}

		[Fact]
		public void ConnectionWithoutDeviceRoundTripsAsXml()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(GrabberConnection[]));
			StringWriter xml = new StringWriter();
			serializer.Serialize(xml, new[] { new GrabberConnection(), new GrabberConnection() });
			GrabberConnection[] restored = (GrabberConnection[])serializer.Deserialize(new StringReader(xml.ToString()));
			Assert.Equal(2, restored.Length);
			// A connection with no input comes back with a null Input rather than failing the
			// array round trip.
			Assert.Null(restored[1].Input);
		}

		[Fact]
		public void DialogListsAChainWithAGrabberThatOffersNoInfo()
		{
			GrabberConnection connection = new GrabberConnection();
			connection.Input = new NoInfoImprover(new TestPatternGrabber());
			using (GrabberDialog dialog = new GrabberDialog(connection))
			{
				dialog.Show();
				Application.DoEvents();
				// The improver without info gets no row, so the dialog still lists the camera
				// under it followed by the "(End)" marker.
				Assert.Equal(new[] { Camera, "(End)" }, Texts(Field<ListView>(dialog, "m_listConfig")));
				dialog.Close();
			}
		}

		[Fact]
		public void ConnectionWithoutInputRefusesAccessButOffersNoTab()
		{
			GrabberConnection connection = new GrabberConnection();
			Assert.Null(connection.PropertyTab);
			// Open, Read and the axis indexer each throw a plain Exception while there is no
			// input; only Open's message is checked.
			Assert.Equal("Access to grabber currently disallowed", Assert.Throws<Exception>(() => connection.Open()).Message);
			Assert.Throws<Exception>(() => connection.Read(new Image()));
			Assert.Throws<Exception>(() => connection[Axes.X]);
		}

		[Fact]
		public void DialogListsTheCameraAndAddsItToTheChain()
		{
			GrabberConnection connection = new GrabberConnection();
			using (GrabberDialog dialog = new GrabberDialog(connection))
			{
				dialog.Show();
				Application.DoEvents();
				ListView available = Field<ListView>(dialog, "m_listAvailable");
				// An empty chain offers only sources.
				Assert.Equal(new[] { Camera }, Texts(available));
				Select(available, Camera);
				// With an empty chain the added source becomes the connection's direct Input.
				Field<Button>(dialog, "m_btnConfigAdd").PerformClick();
				Assert.IsType<TestPatternGrabber>(connection.Input);
				Assert.Equal(new[] { Camera, "(End)" }, Texts(Field<ListView>(dialog, "m_listConfig")));
				Assert.Equal(2, Field<TabControl>(dialog, "m_grabberTabControl").TabPages.Count);
				dialog.Close();
			}
		}

		[Fact]
		public void DialogKeepsTheSourceLastWhileReorderingAndRemovingImprovers()
		{
			GrabberConnection connection = new GrabberConnection();
			connection.Input = new TestPatternGrabber();
			using (GrabberDialog dialog = new GrabberDialog(connection))
			{
				dialog.Show();
				Application.DoEvents();
				ListView available = Field<ListView>(dialog, "m_listAvailable"), config = Field<ListView>(dialog, "m_listConfig");
				// Each pass selects "(End)" before adding; once the camera is in the chain, it is
				// no longer offered.
				foreach (string name in new[] { "PassImproverA", "PassImproverB" })
				{
					Select(config, "(End)");
					Assert.DoesNotContain(Camera, Texts(available));
					Select(available, name);
					Field<Button>(dialog, "m_btnConfigAdd").PerformClick();
				}
				// Each improver added with "(End)" selected lands nearest the connection, so the
				// later one, B, comes first and the camera stays last.
				Assert.Equal(new[] { "PassImproverB", "PassImproverA", Camera }, Chain(connection));
				Select(config, Camera);
				// With the source selected, Remove and Up are disabled, so the camera can neither
				// leave the chain nor move off its last place.
				Assert.False(Field<Button>(dialog, "m_btnConfigRemove").Enabled);
				Assert.False(Field<Button>(dialog, "m_btnConfigUp").Enabled);
				Select(config, "PassImproverB");
				// Up swaps B with A, putting B next to the camera in Chain's order.
				Field<Button>(dialog, "m_btnConfigUp").PerformClick();
				Assert.Equal(new[] { "PassImproverA", "PassImproverB", Camera }, Chain(connection));
				Select(config, "PassImproverB");
				// B is now directly against the source, so Up stays disabled for it.
				Assert.False(Field<Button>(dialog, "m_btnConfigUp").Enabled);
				Field<Button>(dialog, "m_btnConfigDown").PerformClick();
				Assert.Equal(new[] { "PassImproverB", "PassImproverA", Camera }, Chain(connection));
				Select(config, "PassImproverA");
				// Removing A relinks B straight to the camera.
				Field<Button>(dialog, "m_btnConfigRemove").PerformClick();
				Assert.Equal(new[] { "PassImproverB", Camera }, Chain(connection));
				dialog.Close();
			}
		}
	}
}

/*
 * Drives Dawn's image viewer as a user would, by invoking the private mouse, key and menu handlers
 * of its controls through Kit's reflection helpers. Each test builds a Chart: a shown main window
 * whose action node has an input node holding frames made from in-code pictures, and an output
 * node filled by processing. The input's frames are opened in an ImageDisplay, one tab per frame.
 * Show brings a tab forward, pumps messages and returns the panel the tab borrowed; assertions
 * then read positions back through ClientToImage or read the panel's scaled image. Modal dialogs
 * that handlers open are answered by an Answerer, whose timer fires while the dialog's own message
 * loop runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Altevan.ImageObjects;
using Dawn;
using TD.SandDock;
using Xunit;
using ZedGraph;
using Image = Altevan.ImageObjects.Image;
using Point = Altevan.ImageObjects.Point;
using static Dawn.Tests.Kit;

namespace Dawn.Tests
{
    /// <summary>
    /// A node's frames in its ImageDisplay: tabs, pan and zoom, readout, markers, menu actions, histogram, colour balance and unsharp preview.
    /// </summary>
    public class ViewingTests
    {
        /// <summary>
        /// Call picks the handler by name and by its single MouseEventArgs parameter; clicks and
        /// the wheel delta travel in the arguments as a real event would carry them.
        /// </summary>
        static void Mouse(Control c, string what, MouseButtons button, int x, int y, int clicks = 1, int delta = 0)
        {
            Call(c, what, new MouseEventArgs(button, clicks, x, y, delta));
        }

        /// <summary>
        /// Dawn's window with input -> NullAction -> output, the input's frames shown in an ImageDisplay as a click on the node opens it.
        /// </summary>
        sealed class Chart : IDisposable
        {
            public readonly Form1 Form = new Form1();
            public readonly DataNode Input, Output;
            public readonly ActionNode Action;
            public readonly List<Frame> Frames;
            public ImageDisplay Display;

            public Chart(ActionNode action, params Image[] images)
            {
                Directory.CreateDirectory(GlobalProperties.imageDataFolder);
                // Display panels are pooled and a reused one keeps its last pan offset: each chart starts with a fresh pool.
                GlobalProperties.imageDisplayPanelList = new ImageDisplayPanelList();
                // The workflow backup is deleted here and again in Dispose, so each chart starts
                // and ends without one.
                Form.flowDisplay.DeleteWorkflowBackup();
                Form.Show();
                Action = action;
                // The input node hangs off the action, and the output is linked to the action as
                // its input.
                Input = action.AddInputNode();
                Output = new DataNode("Out");
                Output.SetInputNode(action);
                Frame template = Template();
                // Frames are named f1, f2 and so on in picture order; the tab texts and output
                // names follow these.
                Frames = images.Select((image, i) => new Frame(template, Input.frameList, image, "f" + (i + 1))).ToList();
                Input.frameList.SetData(Frames);
                // Processing runs once before the display opens, so the output frame list is
                // already filled when the tests compare against it.
                action.Process(true);
                // The docking manager is a private field of the form, reached by reflection.
                Display = new ImageDisplay(Form, (SandDockManager)Get(Form, "sandDockManager1"), Input);
                Input.SetImageDisplay(Display);
                Application.DoEvents();
            }

            /// <summary>
            /// The display's private list, in the same order as Frames.
            /// </summary>
            public List<ImageDisplayTab> Tabs { get { return (List<ImageDisplayTab>)Get(Display, "tabList"); } }

            /// <summary>Brings the tab to the top and returns the panel it borrowed.</summary>
            public ImageDisplayPanel Show(int i)
            {
                Tabs[i].Activate();
                // Messages are pumped so the activated tab has borrowed its panel before the field
                // is read.
                Application.DoEvents();
                return (ImageDisplayPanel)Get(Tabs[i], "imageDisplayPanel");
            }

            public void Dispose()
            {
                Form.flowDisplay.DeleteWorkflowBackup();
                // The display is closed before the form that hosts it.
                Display.Close();
                Form.Close();
                Form.Dispose();
            }
        }

        /// <summary>The image point under a point of the panel's display.</summary>
        static float[] Under(ImageDisplayPanel panel, int x, int y)
        {
            bool inside;
            // Whether the point falls on the image is ignored, so points off the image still map.
            System.Drawing.PointF p = panel.display.ClientToImage(new System.Drawing.PointF(x, y), out inside);
            return new[] { p.X, p.Y };
        }

        /// <summary>
        /// Float comparer with a tolerance; GetHashCode is constant, so any hash lookup falls back
        /// to Equals.
        /// </summary>
        sealed class Close : IEqualityComparer<float>
        {
            readonly float within;
            public Close(float within) { this.within = within; }
            public bool Equals(float a, float b) { return Math.Abs(a - b) <= within; }
            public int GetHashCode(float a) { return 0; }
        }

        [Fact]
        public void ZoomingInAndOutAtOnePointAndASlowDragAtHighZoomKeepTheImageUnderThePointer()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(40, 30, (x, y) => 100 * x)))
            {
                ImageDisplayPanel panel = chart.Show(0);
                float[] start = Under(panel, 0, 0);
                // Fifteen notches in and fifteen out at the same pointer bring zoom back to 1 and
                // the top-left corner back over the same image point.
                for (int i = 0; i < 30; i++)
                    Mouse(panel.display, "OnMouseWheel", MouseButtons.None, 57, 43, 0, i < 15 ? 120 : -120);
                Assert.Equal(1f, panel.display.Zoom, 4);
                Assert.Equal(start, Under(panel, 0, 0), new Close(0.01f));

                // At zoom 8.2 an 80-pixel drag in 2-pixel steps moves the image 80 pixels: the point under the press ends under the release.
                for (int i = 0; i < 43; i++)
                    Mouse(panel.display, "OnMouseWheel", MouseButtons.None, 57, 43, 0, 120);
                // The drag below runs 40 moves of 2 pixels from x = 10 to x = 90.
                float[] pressed = Under(panel, 10, 10);
                Mouse(panel.display, "OnMouseDown", MouseButtons.Left, 10, 10);
                for (int x = 12; x <= 90; x += 2)
                    Mouse(panel.display, "OnMouseMove", MouseButtons.Left, x, 10);
                Mouse(panel.display, "OnMouseUp", MouseButtons.Left, 90, 10);
                // The tolerance 1/zoom is one screen pixel expressed in image pixels, about 0.12
                // here.
                Assert.Equal(pressed, Under(panel, 90, 10), new Close(1 / panel.display.Zoom));
            }
        }

        static IEnumerable<Control> All(Control c)
        {
            // Every descendant control, depth first, each followed by its own children.
            return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));
        }

        [Fact]
        public void EachFrameGetsATabWithItsIconAndKeepsItsOwnZoomAndPanAcrossAPanOffset()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(40, 30, (x, y) => 100 * x), Picture(40, 30, (x, y) => 50 * y), Picture(40, 30, (x, y) => x + y)))
            {
                Assert.Equal(new[] { "f1", "f2", "f3" }, chart.Tabs.Select(t => t.Text).ToArray());
                // The first frame is the reference: its tab shows the reference icon as soon as the display opens.
                Assert.NotNull(chart.Tabs[0].TabImage);
                // Only the reference frame's tab carries an icon at first.
                Assert.Null(chart.Tabs[1].TabImage);

                // Markers 3 and 2 pixels apart give f2 the pan offset (13, 12), added once to its pan; the
                // panel's Center mode reads the origin half a pixel less.
                chart.Frames[0].SetImageMarker(new ImageMarker(new Point(10, 10)));
                // f2's marker sits 3 right and 2 down of f1's; the expected origin (12.5, 11.5) is
                // that offset plus the base (10, 10), less half a pixel.
                chart.Frames[1].SetImageMarker(new ImageMarker(new Point(13, 12)));
                ImageDisplayPanel panel = chart.Show(1);
                Assert.Same(chart.Frames[1], panel.frame);
                // The same panel shows f2's frame, with the offset already applied to its view.
                Assert.Equal(new[] { 12.5f, 11.5f }, new[] { panel.display.DisplayOrigin.x, panel.display.DisplayOrigin.y });

                // A drag 20 left and 10 up moves the origin by as much; a wheel notch zooms by 1.05 about the pointer.
                Mouse(panel.display, "OnMouseDown", MouseButtons.Left, 50, 40);
                Mouse(panel.display, "OnMouseMove", MouseButtons.Left, 30, 30);
                Mouse(panel.display, "OnMouseUp", MouseButtons.Left, 30, 30);
                // The origin moves by the drag, 20 and 10, from (12.5, 11.5) to (32.5, 21.5).
                Assert.Equal(new[] { 32.5f, 21.5f }, new[] { panel.display.DisplayOrigin.x, panel.display.DisplayOrigin.y });
                Mouse(panel.display, "OnMouseWheel", MouseButtons.None, 40, 40, 0, 120);
                Assert.Equal(1.05f, panel.display.Zoom);
                // Zooming about the pointer keeps image point (73, 62) under client point (40,
                // 40).
                Assert.Equal(new[] { 73f, 62f }, Under(panel, 40, 40), new Close(0.001f));

                // The other tab has its own view; coming back restores this one.
                Assert.Equal(1f, chart.Show(0).display.Zoom);
                // Returning to f2's tab brings back its own zoom and pan, not f1's.
                panel = chart.Show(1);
                Assert.Equal(1.05f, panel.display.Zoom);
                Assert.Equal(new[] { 73f, 62f }, Under(panel, 40, 40), new Close(0.001f));

                // I zooms in and O out by the same step.
                Call(panel.display, "OnKeyDown", new KeyEventArgs(Keys.I));
                // Two steps of 1.05, compared to four decimals.
                Assert.Equal(1.05f * 1.05f, panel.display.Zoom, 4);
                Call(panel.display, "OnKeyDown", new KeyEventArgs(Keys.O));
                Assert.Equal(1.05f, panel.display.Zoom, 4);
            }
        }

        [Fact]
        public void PointerShowsPixelValueStatisticsAndSizeUnderTheImageStatisticsCaption()
        {
            // Pixel value 100·y + x: (3, 2) reads 203, the maximum at (7, 5) is 507, and the mean
            // is 100·2.5 + 3.5 = 253.5.
            using (Chart chart = new Chart(new NullAction(), Picture(8, 6, (x, y) => 100 * y + x)))
            {
                Form1 form = chart.Form;
                ImageDisplayPanel panel = chart.Show(0);
                // Entering the display renames the dock window to "Image statistics", and leaving
                // restores "Actions".
                Call(panel.display, "OnMouseEnter", EventArgs.Empty);
                Assert.Equal("Image statistics", form.dockableWindow3.Text);
                // A move with no button pressed only updates the readout.
                Mouse(panel.display, "OnMouseMove", MouseButtons.None, 3, 2, 0);
                Assert.Equal("(x, y): [value] = (3, 2):   [203]", form.currentPixelText.Text);
                Assert.Equal(string.Format("Min, Max = {0,10:F0}, {1,10:F0}", 0, 507), form.imagePixelsText1.Text);
                Assert.Equal(string.Format("Mean = {0,10:F2}", 253.5), form.imagePixelsText2.Text);
                Assert.Equal("width, height =      8,      6", form.imageSizeText.Text);
                Call(panel.display, "OnMouseLeave", EventArgs.Empty);
                Assert.Equal("Actions", form.dockableWindow3.Text);
            }
        }

        [Fact]
        public void DoubleClickSetsAMarkerThatDragsAndDeletesAndEachChangeReprocessesDownstream()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(16, 12, (x, y) => x * y), Picture(16, 12, (x, y) => x)))
            {
                Frame frame = chart.Frames[0];
                ImageDisplayPanel panel = chart.Show(0);
                Frame output = chart.Output.frameList[0];
                // Two clicks at (5, 4) place a marker at image (5, 4), since the view starts at
                // zoom 1 with the origin at image (0, 0).
                Mouse(panel.display, "OnMouseDoubleClick", MouseButtons.Left, 5, 4, 2);
                ImageMarker marker = (ImageMarker)frame.imageAnnotations.Single();
                Assert.Equal(new System.Drawing.Point(5, 4), marker.ImageLocation);
                // The assignment inside the call runs after the old reference is taken, so this
                // asserts that a fresh output frame appeared and keeps it for the next check.
                Assert.NotSame(output, output = chart.Output.frameList[0]);

                // Pressing on the marker drags it instead of panning.
                Mouse(panel.display, "OnMouseDown", MouseButtons.Left, 5, 4);
                Mouse(panel.display, "OnMouseMove", MouseButtons.Left, 9, 6, 0);
                Mouse(panel.display, "OnMouseUp", MouseButtons.Left, 9, 6);
                // The marker follows the drag while the view stays put: client (0, 0) still shows
                // image (0, 0).
                Assert.Equal(new[] { 9f, 6f }, new[] { marker.imageLocation.x, marker.imageLocation.y });
                Assert.Equal(new[] { 0f, 0f }, Under(panel, 0, 0));
                Assert.NotSame(output, output = chart.Output.frameList[0]);

                // The menu handler is called with a null sender, which Call's argument match
                // accepts.
                Call(panel, "OnDeleteMarker", null, EventArgs.Empty);
                Assert.Empty(frame.imageAnnotations);
                Assert.NotSame(output, chart.Output.frameList[0]);
            }
        }

        [Fact]
        public void MenuSetsReferenceAndExclusionWithTheirIconsCopiesZoomAndSavesTheShownImage()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(12, 9, (x, y) => 300 * x), Picture(12, 9, (x, y) => 200 * y), Picture(12, 9, (x, y) => x)))
            {
                ImageDisplayPanel panel = chart.Show(2);
                // Excluding f3 gives its tab an icon and leaves two output frames.
                Call(panel, "OnExcludeFrame", null, EventArgs.Empty);
                Assert.True(chart.Frames[2].excluded);
                Assert.NotNull(chart.Tabs[2].TabImage);
                Assert.Equal(new[] { "Out1", "Out2" }, chart.Output.frameList.Select(f => f.name).ToArray());

                panel = chart.Show(1);
                // Making f2 the reference moves the reference icon from f1's tab to f2's.
                Call(panel, "OnUseAsReferenceFrame", null, EventArgs.Empty);
                Assert.Same(chart.Frames[1], chart.Input.frameList.referenceFrame);
                Assert.Null(chart.Tabs[0].TabImage);
                Assert.NotNull(chart.Tabs[1].TabImage);

                // One notch at (0, 0) sets zoom 1.05, which is copied and pasted onto f1's tab.
                Mouse(panel.display, "OnMouseWheel", MouseButtons.None, 0, 0, 0, 120);
                Call(panel, "OnCopyZoomPan", null, EventArgs.Empty);
                panel = chart.Show(0);
                Call(panel, "OnPasteZoomPan", null, EventArgs.Empty);
                Assert.Equal(1.05f, panel.display.Zoom);
                // There is no assertion; the help handler only has to return without throwing.
                Call(panel, "OnHelp", null, EventArgs.Empty);

                // The shown 12 x 9 image, saved through the dialog, reads back at that size in each format.
                string folder = Path.Combine(Path.GetTempPath(), "DawnViewing" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    // The Answerer lives through all three saves, but each pass sets a new Reply
                    // before the handler opens the dialog.
                    using (Answerer answerer = new Answerer())
                    foreach (string name in new[] { "shown.bmp", "shown.jpg", "shown.tif" })
                    {
                        answerer.Reply = dialog =>
                        {
                            // The file name box is found as the first plain ComboBox, not a
                            // subclass, whose text is empty; Save is then clicked in the same
                            // reply.
                            All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = Path.Combine(folder, name);
                            All(dialog).OfType<Button>().First(b => b.Text == "Save").PerformClick();
                        };
                        // OnSaveImage blocks in the modal dialog until the Answerer's timer fills
                        // it in and clicks Save.
                        Call(panel, "OnSaveImage", null, EventArgs.Empty);
                        using (System.Drawing.Bitmap saved = new System.Drawing.Bitmap(Path.Combine(folder, name)))
                            Assert.Equal(new System.Drawing.Size(12, 9), saved.Size);
                    }
                    // The saved bitmap holds the panel's display values: its red channel at (5, 0)
                    // equals scaledImage[5, 0], not the raw pixel.
                    using (System.Drawing.Bitmap saved = new System.Drawing.Bitmap(Path.Combine(folder, "shown.bmp")))
                        Assert.Equal((int)panel.scaledImage[5, 0], saved.GetPixel(5, 0).R);
                }
                finally
                {
                    // The folder is removed with its files even when an assertion fails.
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void HistogramCountsEveryPixelAndItsMaximumLineRemapsTheImageLive()
        {
            // Ranged, the three column bands are 0, 8191 and 16383: bins 0, 255 and 511 of 32 counts.
            using (Chart chart = new Chart(new NullAction(), Picture(16, 8, (x, y) => x < 8 ? 0 : x < 12 ? 500 : 1000)))
            {
                ImageDisplayPanel panel = chart.Show(0);
                // The scale control is shown from the panel's menu handler before its private
                // graph is read.
                Call(panel, "OnShowScaleControl", null, EventArgs.Empty);
                ScaleControl scale = panel.scaleControl;
                Assert.True(scale.Visible);
                GraphPane pane = ((ZedGraphControl)Get(scale, "zedGraphControl")).GraphPane;
                Assert.Equal(AxisType.Log, pane.YAxis.Type);
                // The histogram sticks live in the private histGraph curves, not in the pane's
                // first curve.
                IPointList sticks = ((CurveItem[])Get(scale, "histGraph"))[0].Points;
                // Bin 0 holds 8 columns × 8 rows = 64 pixels; bins 255 and 511 hold 4 × 8 = 32
                // each.
                Assert.Equal(new[] { 64.0, 32.0, 32.0 }, new[] { sticks[0].Y, sticks[255].Y, sticks[511].Y });
                Assert.Equal(256, pane.CurveList[0].Points.Count);

                // Dragging the maximum line from 16383 to 8192 counts turns the middle band white.
                ZedGraphControl graph = (ZedGraphControl)Get(scale, "zedGraphControl");
                // Column 10 lies in the middle band before the maximum line moves.
                double before = panel.scaledImage[10, 0];
                // Histogram x is in bins of 32 counts, so 16383/32 is the maximum line and 256
                // bins is 8192 counts; y = 128 is only mid-height on the chart.
                System.Drawing.PointF from = pane.GeneralTransform(16383.0 / 32, 128, CoordType.AxisXY2Scale);
                System.Drawing.PointF to = pane.GeneralTransform(256, 128, CoordType.AxisXY2Scale);
                // This move goes through the graph control's own handler, which reaches the scale
                // control; hovering over the line sets the horizontal drag cursor.
                Mouse(graph, "OnMouseMove", MouseButtons.None, (int)from.X, (int)from.Y, 0);
                Assert.Equal(Cursors.NoMoveHoriz, scale.Cursor);
                // The scale's handlers take the graph as sender, as they do when wired to its
                // events.
                Call(scale, "OnMouseDown", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)from.X, (int)from.Y, 0));
                Call(scale, "OnMouseMove", graph, new MouseEventArgs(MouseButtons.Left, 0, (int)to.X, (int)to.Y, 0));
                Call(scale, "OnMouseUp", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)to.X, (int)to.Y, 0));
                // The drop lands within two bins, 64 counts, of 8192, since the transform's result
                // was cut to whole client pixels.
                Assert.InRange(scale.rangeMax, 8192 - 64, 8192 + 64);
                // The new range is stored on the frame itself, not only in the control.
                Assert.Equal(scale.rangeMax, chart.Frames[0].scaleInfo.rangeMax);
                Assert.True(panel.scaledImage[10, 0] > before + 40);
                // Column 15, raw 1000, lies above the new maximum and shows full white.
                Assert.Equal(255, panel.scaledImage[15, 0]);

                Call(scale, "RestoreDefaultMapping", null, EventArgs.Empty);
                // Restoring the default mapping brings column 10 back to its earlier value.
                Assert.Equal(before, panel.scaledImage[10, 0]);

                // The minimum line dragged past the chart's left edge stops at 0.
                from = pane.GeneralTransform(0, 128, CoordType.AxisXY2Scale);
                // −40 bins lies left of the chart's zero.
                to = pane.GeneralTransform(-40, 128, CoordType.AxisXY2Scale);
                Call(scale, "OnMouseDown", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)from.X, (int)from.Y, 0));
                Call(scale, "OnMouseMove", graph, new MouseEventArgs(MouseButtons.Left, 0, (int)to.X, (int)to.Y, 0));
                Call(scale, "OnMouseUp", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)to.X, (int)to.Y, 0));
                Assert.Equal(0, scale.rangeMin);
                // With the minimum at 0, the black band still shows 0.
                Assert.Equal(0, panel.scaledImage[0, 0]);
            }
        }

        [Fact]
        public void TheCurveDraggedToTheGraphsEdgesKeepsAFactorThatMapsTheImage()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(16, 8, (x, y) => 100 * x)))
            {
                ImageDisplayPanel panel = chart.Show(0);
                Call(panel, "OnShowScaleControl", null, EventArgs.Empty);
                ScaleControl scale = panel.scaleControl;
                ZedGraphControl graph = (ZedGraphControl)Get(scale, "zedGraphControl");
                GraphPane pane = graph.GraphPane;
                // The default curve shows pixel 3150 (bin 98) as 128; it is pressed there and dragged to the top, then far left.
                System.Drawing.PointF on = pane.GeneralTransform(98.4, 128, CoordType.AxisXY2Scale);
                Call(scale, "OnMouseDown", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)on.X, (int)on.Y, 0));
                // One target lies above the top of the display range, the other far left of the
                // chart; the factor stays 0.27, the default curve's exponent, for both.
                foreach (System.Drawing.PointF to in new[] { pane.GeneralTransform(98.4, 400, CoordType.AxisXY2Scale), pane.GeneralTransform(-200, 128, CoordType.AxisXY2Scale) })
                {
                    Call(scale, "OnMouseMove", graph, new MouseEventArgs(MouseButtons.Left, 0, (int)to.X, (int)to.Y, 0));
                    Assert.Equal(0.27, scale.logFactor, 2);
                }
                Call(scale, "OnMouseUp", graph, new MouseEventArgs(MouseButtons.Left, 1, (int)on.X, (int)on.Y, 0));
                // The released factor is stored on the frame's scale info.
                Assert.Equal(0.27, chart.Frames[0].scaleInfo.logFactor, 2);
                // Column 5, raw 500, shows a mid value between 100 and 254 under that factor.
                Assert.InRange(panel.scaledImage[5, 0], 100, 254);
            }
        }

        [Fact]
        public void AVisibleTabWithoutAPanelKeepsZoomPanAndScaleForItsNextPanel()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(40, 30, (x, y) => 100 * x)))
            {
                chart.Show(0);
                ImageDisplayTab tab = chart.Tabs[0];
                // As while its display opens or clears: shown, but no panel borrowed.
                tab.Depopulate();
                // The tab stays visible while it holds no panel.
                Assert.True(tab.Visible);
                // Zoom, pan and scale set now are kept on the tab until a panel is borrowed.
                tab.SetZoomAndPan(2f, new Point(5, 4));
                tab.SetScale(new ScaleInfo(0, 8191, 0.27));
                tab.SortOutVisibility();
                // SortOutVisibility has borrowed a panel and applied the kept settings: zoom 2,
                // and pixel (30, 0) at 255 under the narrowed range.
                ImageDisplayPanel panel = (ImageDisplayPanel)Get(tab, "imageDisplayPanel");
                Assert.Equal(2f, panel.display.Zoom);
                Assert.Equal(255, panel.scaledImage[30, 0]);
            }
        }

        [Fact]
        public void AColourDragEndsWithItsReleaseSoALaterDragPans()
        {
            using (Chart chart = new Chart(new NullAction(), Picture(40, 30, (x, y) => 100 * x)))
            {
                ImageDisplayPanel panel = chart.Show(0);
                // The colour dragger sits where the menu last opened, at (0, 0) here.
                panel.SavedOnChromaticEqualizer(null, EventArgs.Empty);
                // This press and release end the colour drag that SavedOnChromaticEqualizer
                // started.
                Mouse(panel.display, "OnMouseDown", MouseButtons.Left, 1, 1);
                Mouse(panel.display, "OnMouseUp", MouseButtons.Left, 1, 1);
                float[] pressed = Under(panel, 30, 20);
                Mouse(panel.display, "OnMouseDown", MouseButtons.Left, 30, 20);
                Mouse(panel.display, "OnMouseMove", MouseButtons.Left, 20, 10);
                Mouse(panel.display, "OnMouseUp", MouseButtons.Left, 20, 10);
                // The later drag pans again: the image point under the press ends under the
                // release.
                Assert.Equal(pressed, Under(panel, 20, 10), new Close(0.01f));
            }
        }

        [Fact]
        public void ScaleMappingFollowsTheQuasiGammalogCurveAndItsSolvedLogFactor()
        {
            // exp((d/255)^0.27 ln 16383) is 8.8 for d = 1 and 13.8 for d = 2, so pixels 0..7 show 0 and 8..12 show 1.
            using (Image ranged = new Image(6, 1, 1, 1, 1, PixelTypes.Pixel2Byte))
            {
                ranged.SetPixels(0, 0, 0, 0, 0, new ushort[,] { { 0, 7, 8, 12, 13, 16383 } });
                ushort[,] shown = new ushort[1, 6];
                // A default ScaleInfo maps ranged pixels to 0 to 255 along the curve described
                // above.
                ScaleControl.RemapNondisplayedImage(ranged, new ScaleInfo()).GetPixels(0, 0, 0, 0, 0, shown);
                Assert.Equal(new ushort[] { 0, 0, 1, 1, 2, 255 }, shown.Cast<ushort>().ToArray());
            }
            // Dragging the curve through display 128 at pixel 1000 solves for the factor whose curve passes there.
            ScaleControl scale = new ScaleControl();
            // The private solver takes the display level and the pixel value and returns the
            // exponent whose curve joins them.
            double factor = (double)Call(scale, "SolveForLogFactor", 128.0, 1000.0);
            Assert.Equal(0.49, factor, 2);
            // Mapping display 128 back over 0 to 16383 with that exponent gives 999 or 1000,
            // depending on rounding.
            Assert.InRange((ushort)Call(typeof(ScaleControl), "ReverseTransform", 128, 0.0, 16383.0, factor), 999, 1000);
        }

        [Fact]
        public void MarkerIsHitWithinFivePixelsAndPlacedAtTheImagePointUnderTheClick()
        {
            ImageMarker marker = new ImageMarker(new Point(10, 10));
            // (3, 3.9) away lies √(9 + 15.21) ≈ 4.92 from the marker and hits; (3, 4) lies exactly
            // 5 away and misses, so the hit test is strictly under five.
            Assert.True(marker.HitByPoint(new Point(13, 13.9f)));
            Assert.False(marker.HitByPoint(new Point(13, 14)));
            // Zoom 2 with the origin at image (5, 5): client (110, 30) is image (60, 20).
            ImageMarker placed = new ImageMarker(new System.Drawing.Point(110, 30), new System.Drawing.Drawing2D.Matrix(2, 0, 0, 2, -10, -10));
            Assert.Equal(new System.Drawing.Point(60, 20), placed.ImageLocation);
        }

        [Fact]
        public void ColourBalanceSlidersSpinsAndAutomaticRecolourTheShownFrameAndPersistWithTheRgbNode()
        {
            // All three bands carry the same values, 1000 + 500·x.
            using (Image colour = Picture(10, 8, (x, y) => 1000 + 500 * x, 3))
            using (Chart chart = new Chart(new NullAction(), colour))
            {
                Frame frame = chart.Frames[0];
                for (int i = 0; i < 3; i++)
                    frame.pixelStats.monoPixelStats[i] = new MonoPixelStats(1000, 5500, 3250, 1400);
                // Each band's statistics are set by hand to min 1000, max 5500, mean 3250 and
                // deviation 1400 before the tab opens, so the balancer starts from known numbers.
                ImageDisplayPanel panel = chart.Show(0);
                Call(panel, "OnShowScaleControl", null, EventArgs.Empty);
                // A three-band frame shows three buttons on the scale control.
                Assert.Equal(3, All(panel.scaleControl).OfType<Button>().Count(b => b.Visible));

                RGB rgb = new RGB();
                // The RGB node's balancer is private and is driven here as the node would.
                ColourBalancer balancer = (ColourBalancer)Get(rgb, "colourBalancer");
                balancer.SetImageData(colour, frame);
                ((CheckBox)Get(balancer, "automaticButton")).Checked = false;
                // Unchecking the box turns automatic balancing off in the balancer itself.
                Assert.False(balancer.automatic);
                ((NumericUpDown)Get(balancer, "scaleSpinRed")).Value = 0.5m;
                // The slider holds 1000 times the stretch, so 0.5 shows as 500, and green's 250
                // means a stretch of 0.25.
                Assert.Equal(500, ((TrackBar)Get(balancer, "scaleSliderRed")).Value);
                ((TrackBar)Get(balancer, "scaleSliderGreen")).Value = 250;
                Image shown = panel.display.Image;
                // With red stretched by 0.5 and green by 0.25, red shows brighter than green at
                // column 9 of the shown image.
                Assert.True(shown[9, 0, 0, 0, 0] > shown[9, 0, 0, 0, 1] + 5);

                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    // WriteXml writes only the node's content, so the test wraps it in an element;
                    // ReadXml is then called with the reader moved onto that element.
                    writer.WriteStartElement("node");
                    rgb.WriteXml(writer);
                    writer.WriteEndElement();
                }
                RGB restored = new RGB();
                using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
                {
                    reader.MoveToContent();
                    restored.ReadXml(reader);
                }
                BalanceInfo info = ((ColourBalancer)Get(restored, "colourBalancer")).balanceInfo;
                // Blue was never touched and keeps a stretch of 1.
                Assert.Equal(new[] { 0.5, 0.25, 1.0 }, info.monoBalanceInfo.Select(m => m.stretch).ToArray());

                // Automatic balancing evens the three equal bands out again.
                ((CheckBox)Get(balancer, "automaticButton")).Checked = true;
                shown = panel.display.Image;
                // Automatic balancing over three equal bands makes red and green equal again.
                Assert.Equal(shown[9, 0, 0, 0, 0], shown[9, 0, 0, 0, 1]);
            }
        }

        [Fact]
        public void ColourBalancerKeepsItsAutomaticBalanceOnABackgroundClickAndATypedScaleChangesOnlyItsBand()
        {
            using (Image colour = Picture(10, 8, (x, y) => 3000 + 1000 * x, 3))
            using (Chart chart = new Chart(new NullAction(), colour))
            using (ColourBalancer balancer = (ColourBalancer)Get(new RGB(), "colourBalancer"))
            {
                // Red, green and blue span 20000, 40000 and 10000 from 1000, 2000 and 3000.
                for (int i = 0; i < 3; i++)
                    chart.Frames[0].pixelStats.monoPixelStats[i] = new MonoPixelStats(1000 * (i + 1), 1000 * (i + 1) + new[] { 20000, 40000, 10000 }[i], 0, 0);
                // The balancer is shown against the frame whose statistics were just set.
                balancer.Show(colour, chart.Frames[0]);
                CheckBox automatic = (CheckBox)Get(balancer, "automaticButton");
                automatic.Checked = false;
                // Turning automatic off and on again recomputes the balance from the statistics.
                automatic.Checked = true;
                // A click on the balancer's background must not undo the automatic balance.
                Call(balancer, "ColourBalancer_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                MonoBalanceInfo[] info = balancer.balanceInfo.monoBalanceInfo;
                // Each shift is minus the band's minimum; each stretch is the shortest span over
                // the band's own span: 10000/20000 = 0.5, 10000/40000 = 0.25 and 10000/10000 = 1.
                Assert.Equal(new[] { -1000.0, -2000, -3000, 0.5, 0.25, 1 }, info.Select(m => m.shift).Concat(info.Select(m => m.stretch)).ToArray());

                automatic.Checked = false;
                ((NumericUpDown)Get(balancer, "scaleSpinRed")).Value = 0.75m;
                // Typing 0.75 for red changes only red's stretch; green and blue keep their
                // automatic values.
                Assert.Equal(new[] { 0.75, 0.25, 1 }, balancer.balanceInfo.monoBalanceInfo.Select(m => m.stretch).ToArray());
            }
        }

        [Fact]
        public void FilterPreviewShowsTheSharpenedInputFollowsItsSlidersAndOkWritesTheValuesBack()
        {
            Filter filter = new Filter();
            // A 9000 block covers x 7 to 12 and y 6 to 9, and single 20000 pixels sit at (15, 4),
            // (19, 12) and (5, 13) on a background of 1000 + 10·x.
            using (Chart chart = new Chart(filter, Picture(20, 16, (x, y) => x > 6 && x < 13 && y > 5 && y < 10 ? 9000 : x * 100 + y == 1504 || x * 100 + y == 1912 || x * 100 + y == 513 ? 20000 : 1000 + 10 * x)))
            {
                float width = 0;
                int[] unfiltered = null, sharpened = null;
                // The reply runs inside the modal preview that OnPreviewUnsharpMask opens, and
                // copies what it sees into locals checked after the dialog closes.
                using (new Answerer { Reply = dialog =>
                {
                    UnsharpPreview preview = (UnsharpPreview)dialog;
                    ImageDisplay display = (ImageDisplay)Get(preview, "imageDisplay");
                    // The preview's image is in the first visible tab of its own display.
                    ImageDisplayPanel panel = (ImageDisplayPanel)Get(display.GetVisibleTabs()[0], "imageDisplayPanel");
                    Display shown = panel.display;
                    // Held at zoom 14.6 from the origin (3.47, 2.65), the scale slider filters the part from (3, 3) on and shows each
                    // star and the block on the pixels where the release shows them; no row or column of that part turns black.
                    panel.SetZoomAndPan(14.6f, new Point(3.47f, 2.65f));
                    // The part shown while the scale slider is held at a position, then after its release.
                    Func<int, int[][]> hold = position =>
                    {
                        // Each hold presses the slider, sets it, raises the scroll event and reads
                        // the map while the slider is held, then releases it and reads again.
                        Call(preview, "OnMouseDownTrackbar", null, null);
                        ((TrackBar)Get(preview, "scaleFactorTrackbar")).Value = position;
                        Call(preview, "OnScrollTrackbar", null, EventArgs.Empty);
                        // The mapped image is one ARGB int per pixel, 20 per row.
                        int[] whileHeld = (int[])Call(shown, "MappedImage");
                        Call(preview, "OnMouseUpTrackbar", null, null);
                        return new[] { whileHeld, (int[])Call(shown, "MappedImage") };
                    };
                    int[][] first = hold(50);
                    // Indices whose low byte, blue, is 255.
                    Func<int[], int[]> saturated = mapped => Enumerable.Range(0, mapped.Length).Where(i => (mapped[i] & 255) == 255).ToArray();
                    // Indices 60 to 319 are rows 3 to 15; keeping i % 20 ≥ 3 leaves columns 3 to
                    // 19 of each row.
                    Func<int[], int[]> part = mapped => Enumerable.Range(60, 260).Where(i => i % 20 >= 3).Select(i => mapped[i]).ToArray();
                    // The held and released maps saturate the same pixels.
                    Assert.Equal(saturated(first[1]), saturated(first[0]));
                    Assert.DoesNotContain(0, part(first[0]).Select(argb => argb & 255));
                    // Held again after that release, the part shows the new scale on the pixels its release shows it, and a repaint
                    // after the release, whose image the preview has disposed, still draws it.
                    int[][] again = hold(100);
                    // The second hold's part differs from the first release's, so the new scale
                    // shows while the slider is held.
                    Assert.NotEqual(part(first[1]), part(again[0]));
                    Assert.Equal(saturated(again[1]), saturated(again[0]));
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(shown.Width, shown.Height))
                    {
                        shown.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, shown.Width, shown.Height));
                        // Client point (100.5, 100.5) is the centre of screen pixel (100, 100);
                        // its image point indexes the released map at y·20 + x.
                        System.Drawing.PointF under = shown.ClientToImage(new System.Drawing.PointF(100.5f, 100.5f), out bool inside);
                        Assert.Equal(again[1][(int)under.Y * 20 + (int)under.X], bitmap.GetPixel(100, 100).ToArgb());
                    }
                    // Pressing the show-unfiltered button puts the unfiltered map into m_mapped.
                    Call(preview, "OnMouseDownShowUnfilteredImageButton", null, null);
                    unfiltered = (int[])Get(shown, "m_mapped");
                    ((TrackBar)Get(preview, "filterWidthTrackbar")).Value = 40;
                    Call(preview, "OnMouseDownTrackbar", null, null);
                    Call(preview, "OnScrollTrackbar", null, EventArgs.Empty);
                    Call(preview, "OnMouseUpTrackbar", null, null);
                    // The width slider at 40 gives a filter width of 20, half the slider value.
                    width = preview.filterWidth;
                    sharpened = (int[])Get(shown, "m_mapped");
                    ((Button)Get(preview, "okayButton")).PerformClick();
                } })
                    Call(filter, "OnPreviewUnsharpMask", null, EventArgs.Empty);
                // These locals were filled inside the reply, which only finished when OK closed
                // the dialog.
                Assert.Equal(20f, width);
                Assert.NotEqual(unfiltered, sharpened);
                // OK wrote the previewed width back to the filter.
                Assert.Equal(20f, (float)Get(filter, "unsharpFilterRadius"));
                // The filter still gives one output frame for its one input frame.
                Assert.Single(chart.Output.frameList);
            }
        }
    }
}

/*
 * Drives the program's image-processing actions end to end through a real Form1. Each test drops a
 * palette action or wires one by hand, then fills its source nodes with frames built from
 * synthetic pictures or from a FITS file in a temporary folder. Processing is started directly or
 * by clicking a menu item, and the test checks pixels, annotations and messages on the node after
 * the action. The Answerer collects message boxes and replies to value dialogs, so most tests end
 * by asserting that no message appeared. Pixel arrays are indexed band first and row before
 * column, as [band, 0, 0, y, x].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Altevan.ImageObjects;
using Dawn;
using Xunit;
using static Dawn.Tests.Kit;
using Image = Altevan.ImageObjects.Image;

namespace Dawn.Tests
{
    /// <summary>
    /// Each action as the chart runs it: dropped from the palette (or wired as a workflow file wires it), its source nodes
    /// filled with frames built from images, then processed; results are read from the frames on its output node.
    /// </summary>
    public class ActionTests : IDisposable
    {
        readonly Form1 form = new Form1();
        /// <summary>
        /// The Guid suffix gives each test instance its own folder; Dispose deletes it with
        /// everything written into it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "DawnActionTests" + Guid.NewGuid().ToString("N"));
        readonly Answerer answerer = new Answerer();
        /// <summary>
        /// Passed as the first argument to every Frame this class builds, in Load and in the RGB
        /// naming test.
        /// </summary>
        readonly Frame template = Template();

        public ActionTests()
        {
            Directory.CreateDirectory(folder);
            // Cleared here and again in Dispose, so a workflow backup written during one test is
            // not left for the next.
            form.flowDisplay.DeleteWorkflowBackup();
        }

        public void Dispose()
        {
            answerer.Dispose();
            form.flowDisplay.DeleteWorkflowBackup();
            form.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Drops palette action number <paramref name="id"/> onto empty canvas, as Form1 does, and returns its source nodes.
        /// </summary>
        List<DataNode> Drop(string id)
        {
            // The palette id travels as drag text, and the form's own drop handler builds the
            // action and its source nodes, which become the flow display's root nodes in the order
            // the tests index them.
            Call(form, "OnDragDropDisplay", null, new DragEventArgs(new DataObject(DataFormats.Text, id), 0, -1000, -1000, DragDropEffects.Copy, DragDropEffects.Copy));
            return form.flowDisplay.rootNodes.Cast<DataNode>().ToList();
        }

        /// <summary>
        /// Wires an action that only workflow files hold: a source node, the action and its output node.
        /// </summary>
        DataNode Wire(ActionNode action)
        {
            // The action makes its own input slot. Root, action and output are then added in data
            // order; the returned input is what Load fills and Output starts from.
            DataNode input = action.AddInputNode();
            form.flowDisplay.AddRootNode(input);
            form.flowDisplay.AddChildNode(action);
            DataNode output = new DataNode(action.Name);
            output.SetInputNode(action);
            form.flowDisplay.AddChildNode(output);
            return input;
        }

        static DataNode Output(DataNode source)
        {
            // Goes from the source to its action, then to the action's result node.
            return (DataNode)source.OutputNode.OutputNode;
        }

        /// <summary>
        /// An item of a node's menu as it shows with advanced options on.
        /// </summary>
        static MenuItem Advanced(Node node, string text)
        {
            // The item is fetched while the flag is on, and the caller's click comes after finally
            // has turned it off again. Finally also keeps the flag from leaking into later tests
            // when Item throws.
            GlobalProperties.ShowAdvancedOptions = true;
            try
            {
                return Item(node, text);
            }
            finally
            {
                GlobalProperties.ShowAdvancedOptions = false;
            }
        }

        /// <summary>
        /// Replies to the next value dialog with this text and OK.
        /// </summary>
        void Type(string text)
        {
            // The reply stays set until it is replaced. One call answers several dialogs in a row,
            // as the four settings in DarkMagicRefusesASettingThatIsNoNumber show.
            answerer.Reply = dialog =>
            {
                // Single throws unless the dialog holds exactly one text box.
                dialog.Controls.OfType<TextBox>().Single().Text = text;
                ((Button)dialog.AcceptButton).PerformClick();
            };
        }

        /// <summary>
        /// Fills a source node with frames made from the pictures; the caller then processes its action, as a file load does.
        /// </summary>
        Frame[] Load(DataNode source, params Image[] pictures)
        {
            // Each frame is named after the source plus its index: a source "Lights" gets
            // "Lights0", "Lights1".
            Frame[] frames = pictures.Select((p, i) => new Frame(template, source.frameList, p, source.Name + i)).ToArray();
            // SetData replaces the list's frames; nothing is processed here.
            source.frameList.SetData(frames.ToList());
            return frames;
        }

        /// <summary>
        /// Star centres as (x, y) pairs inside the 64 × 64 frame.
        /// </summary>
        static readonly int[,] stars = { { 15, 20 }, { 40, 12 }, { 30, 35 }, { 50, 45 }, { 20, 50 }, { 45, 28 }, { 10, 36 } };

        /// <summary>
        /// A 64 x 64 sky of level 1000 with seven Gaussian stars, all moved by (dx, dy).
        /// </summary>
        static double Sky(int x, int y, double dx, double dy)
        {
            double v = 1000;
            // Star s peaks 20000 + 3000·s above the level, from 20000 for star 0 to 38000 for star
            // 6. Dividing r² by 4.5 makes a Gaussian with a standard deviation of 1.5 pixels.
            for (int s = 0; s < stars.GetLength(0); s++)
                v += (20000 + 3000 * s) * Math.Exp(-(Math.Pow(x - stars[s, 0] - dx, 2) + Math.Pow(y - stars[s, 1] - dy, 2)) / 4.5);
            return v;
        }

        [Fact]
        public void SubtractGivesLightMinusDark()
        {
            // Source 0 gets one frame and source 1 gets two. The result has one frame for each
            // frame of source 1, minus source 0's frame.
            List<DataNode> sources = Drop("3");
            Load(sources[0], Picture(20, 10, (x, y) => 100 + x));
            Load(sources[1], Picture(20, 10, (x, y) => 1000 + 10 * y), Picture(20, 10, (x, y) => 50));
            sources[1].OutputNode.Process(true);
            FrameList result = Output(sources[0]).frameList;
            Assert.Equal(2, result.Count);
            // At x 3, y 7: (1000 + 70) − (100 + 3) = 967.
            Assert.Equal(1000 + 10 * 7 - 100 - 3, Pixels(result[0])[0, 0, 0, 7, 3]);
            // Clipped at zero where the dark is brighter.
            Assert.Equal(0, Pixels(result[1])[0, 0, 0, 7, 3]);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void DivideGivesTheFlatFieldedLight()
        {
            List<DataNode> sources = Drop("4");
            // The vignette is 1 at (10, 8) and falls to 1 − 0.002·(100 + 64) = 0.672 at the
            // corner.
            Func<int, int, double> vignette = (x, y) => 1 - 0.002 * (Math.Pow(x - 10, 2) + Math.Pow(y - 8, 2));
            Load(sources[0], Picture(20, 16, (x, y) => 40000 * vignette(x, y)));
            // The second source carries a spot 3000/2000 = 1.5 times brighter at (5, 5).
            Load(sources[1], Picture(20, 16, (x, y) => (x == 5 && y == 5 ? 3000 : 2000) * vignette(x, y)));
            sources[1].OutputNode.Process(true);
            ushort[,,,,] result = Pixels(Output(sources[0]).frameList[0]);
            // The corner (y 0, x 0) and the vignette's centre (y 8, x 10) agree within 2, so the
            // fall-off shared by both sources cancels.
            Assert.InRange(result[0, 0, 0, 0, 0], result[0, 0, 0, 8, 10] - 2, result[0, 0, 0, 8, 10] + 2);
            // The 1.5 ratio of the spot to a plain pixel survives the division.
            Assert.InRange(result[0, 0, 0, 5, 5] / (double)result[0, 0, 0, 15, 19], 1.49, 1.51);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void AlignFindsTheShiftAndMarksIt()
        {
            List<DataNode> sources = Drop("0");
            // The second frame is the first one with every star moved by (3, 2).
            Load(sources[0], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)), Picture(64, 64, (x, y) => Sky(x, y, 3, 2)));
            sources[0].OutputNode.Process(true);
            FrameList result = Output(sources[0]).frameList;
            Assert.Equal(2, result.Count);
            // The marker sits at the frame centre (32, 32) plus the shift, checked to one decimal
            // place.
            Point marker = ((ImageMarker)result[1].imageAnnotations[0]).imageLocation;
            Assert.Equal(32 + 3, marker.x, 1);
            Assert.Equal(32 + 2, marker.y, 1);
            Assert.True(result[0].IsReferenceFrame());
            Assert.Equal(3 + 10, result[1].GetPanOffset().x, 1);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void AlignRunsWithTheSettingsOfItsMenu()
        {
            List<DataNode> sources = Drop("0");
            Load(sources[0], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)), Picture(64, 64, (x, y) => Sky(x, y, 3, 2)));
            // The click runs the action again with the new setting, so no Process call is needed
            // here.
            Advanced(sources[0].OutputNode, "Show brief success details").PerformClick();
            Assert.StartsWith("Star ", answerer.Messages.Single());
        }

        [Fact]
        public void AlignReportsAFailureAgainstAFrameWithoutStars()
        {
            List<DataNode> sources = Drop("0");
            // The second frame is a flat 1000 with nothing to match.
            Load(sources[0], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)), Picture(64, 64, (x, y) => 1000));
            Advanced(sources[0].OutputNode, "Show brief failure details").PerformClick();
            Assert.StartsWith("*** FAILED ***", answerer.Messages.Single());
            // The failure is also left as text on the output node.
            Assert.Equal("  Not all frames aligned successfully", Output(sources[0]).errorMessage);
        }

        [Fact]
        public void CombineStacksAlignedFramesToTheirMean()
        {
            List<DataNode> sources = Drop("1");
            // The second frame is shifted by (3, 2) and raised by 100.
            Frame[] frames = Load(sources[0], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)), Picture(64, 64, (x, y) => Sky(x, y, 3, 2) + 100));
            // The two markers differ by (3, 2), the same as the shift, so the stars can be stacked
            // on each other.
            frames[0].imageAnnotations.Add(new ImageMarker(new Point(32, 32)));
            frames[1].imageAnnotations.Add(new ImageMarker(new Point(35, 34)));
            sources[0].OutputNode.Process(true);
            ushort[,,,,] result = Pixels(Output(sources[0]).frameList[0]);
            // The mean of Sky and Sky + 100 at each of the first three stars is Sky + 50, with 1
            // allowed either way.
            for (int s = 0; s < 3; s++)
                Assert.InRange(result[0, 0, 0, stars[s, 1], stars[s, 0]], Sky(stars[s, 0], stars[s, 1], 0, 0) + 49, Sky(stars[s, 0], stars[s, 1], 0, 0) + 51);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void SigmaCombineDropsOneOutlierInThreeFrames()
        {
            List<DataNode> sources = Drop("1");
            // At x 2 the three frames read 100, 130 and 400; every other column reads 100 in all
            // three.
            Load(sources[0], Picture(8, 8, (x, y) => 100), Picture(8, 8, (x, y) => x == 2 ? 130 : 100), Picture(8, 8, (x, y) => x == 2 ? 400 : 100));
            sources[0].OutputNode.Process(true);
            // The plain mean at y 3, x 2 is (100 + 130 + 400) / 3 = 210.
            Assert.Equal(210, Pixels(Output(sources[0]).frameList[0])[0, 0, 0, 3, 2]);
            // Clicking the item switches the combine mode and processes again.
            Item((ActionNode)sources[0].OutputNode, "Stack images using sigma combine").PerformClick();
            ushort[,,,,] result = Pixels(Output(sources[0]).frameList[0]);
            // Below 4 frames any value off the mean counts, but only round(3 x 0.2) = 1 value may go: 400 is dropped, 130 kept.
            Assert.Equal(115, result[0, 0, 0, 3, 2]);
            Assert.Equal(100, result[0, 0, 0, 3, 3]);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void SigmaCombineReportsTheChosenPixelOnlyWhenItLiesInTheFrame()
        {
            List<DataNode> sources = Drop("1");
            // At (0, 0) the frames read 100, 100 and 400; at row y they read 100, 100 + y and 400.
            Load(sources[0], Picture(8, 8, (x, y) => 100), Picture(8, 8, (x, y) => 100 + y), Picture(8, 8, (x, y) => 400));
            ActionNode combine = (ActionNode)sources[0].OutputNode;
            Item(combine, "Stack images using sigma combine").PerformClick();
            Advanced(combine, "Report pixel statistics").PerformClick();
            // Row 20 lies outside the 8-row frame, so no report appears. The item's label carries
            // the current value, (0) before and (20) after.
            Type("20");
            Advanced(combine, "Y coordinate of report pixel (0)...").PerformClick();
            Assert.Empty(answerer.Messages);
            // Of 100, 100 and 400 the 400 is dropped, leaving 100.
            Assert.Equal(100, Pixels(Output(sources[0]).frameList[0])[0, 0, 0, 0, 0]);
            Type("3");
            Advanced(combine, "Y coordinate of report pixel (20)...").PerformClick();
            // Row 3 lies inside the frame, so exactly one report names pixel (0, 3).
            Assert.StartsWith("Sigma Combine at pixel (0, 3):", answerer.Messages.Single());
        }

        [Fact]
        public void CombineWithRgbPutsEachFrameInTheBandItsNameGives()
        {
            List<DataNode> sources = Drop("1");
            // Digits are ignored; "m_c1" names no colour and "m5" is too short to name one: both are left out.
            string[] names = { "m_r1", "m_g1", "m_b1", "m_c1", "m5" };
            // Frame i is filled with 100·(i + 1): m_r1 100, m_g1 200, m_b1 300, m_c1 400 and m5
            // 500.
            sources[0].frameList.SetData(names.Select((name, i) => new Frame(template, sources[0].frameList, Picture(8, 8, (x, y) => 100 * (i + 1)), name)).ToList());
            Item((ActionNode)sources[0].OutputNode, "Enable RGB").PerformClick();
            ushort[,,,,] result = Pixels(Output(sources[0]).frameList[0]);
            // Bands 0, 1 and 2 get the r, g and b frames.
            Assert.Equal(new ushort[] { 100, 200, 300 }, new[] { result[0, 0, 0, 3, 3], result[1, 0, 0, 3, 3], result[2, 0, 0, 3, 3] });
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void DarkMagicRepairsAHotPixel()
        {
            List<DataNode> sources = Drop("2");
            // The noise runs from 0 to 10; at (5, 5) it is (35 + 65) % 11 = 1.
            Func<int, int, double> noise = (x, y) => (x * 7 + y * 13) % 11;
            // Both sources carry the same +5000 hot pixel at x 12, y 20.
            Load(sources[0], Picture(32, 32, (x, y) => 200 + noise(x, y) + (x == 12 && y == 20 ? 5000 : 0)));
            Load(sources[1], Picture(32, 32, (x, y) => 1200 + 2 * noise(x, y) + (x == 12 && y == 20 ? 5000 : 0)));
            sources[1].OutputNode.Process(true);
            ushort[,,,,] result = Pixels(Output(sources[0]).frameList[0]);
            // The range covers the 1000 between the two levels plus noise; at (5, 5) the
            // difference is 1202 − 201 = 1001.
            Assert.InRange(result[0, 0, 0, 20, 12], 990, 1030);
            Assert.InRange(result[0, 0, 0, 5, 5], 990, 1030);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void DarkMagicRefusesASettingThatIsNoNumber()
        {
            List<DataNode> sources = Drop("2");
            Type("five");
            // Each item opens a value dialog that the single Type answers with "five".
            foreach (string text in new[] { "Defect mask threshold...", "Defect mask erode mask size...", "Background map filter width...", "Pixel repair filter width..." })
                Advanced(sources[0].OutputNode, text).PerformClick();
            // There is one "Illegal value" message for each of the four settings.
            Assert.Equal(Enumerable.Repeat("Illegal value", 4), answerer.Messages);
        }

        [Fact]
        public void RgbMakesOneThreeBandFrame()
        {
            List<DataNode> sources = Drop("5");
            // Channel c has a faint patch of its own at (4 + 8c, 60); the blue channel's sky is moved by (3, 2).
            for (int c = 0; c < 3; c++)
                Load(sources[c], Picture(64, 64, (x, y) => Sky(x, y, c == 2 ? 3 : 0, c == 2 ? 2 : 0) + (Math.Abs(x - 4 - 8 * c) < 2 && Math.Abs(y - 60) < 2 ? 300 : 0)));
            // Processing starts once all three channel sources are filled.
            sources[2].OutputNode.Process(true);
            FrameList result = Output(sources[0]).frameList;
            // The three channels come out as a single frame of three bands.
            Assert.Single(result);
            Assert.Equal(3, result[0].bSize);
            ushort[,,,,] pixels = Pixels(result[0]);
            // Red shows its patch at x 4 and green shows its patch at x 12. Neither patch lands in
            // blue, so blue reads the same at both places.
            Assert.True(pixels[0, 0, 0, 60, 4] > pixels[0, 0, 0, 60, 12] + 200 && pixels[1, 0, 0, 60, 12] > pixels[1, 0, 0, 60, 4] + 200);
            Assert.Equal(pixels[2, 0, 0, 60, 4], pixels[2, 0, 0, 60, 12]);
            // Blue's stars are put back on the red ones.
            for (int s = 0; s < 3; s++)
                Assert.True(pixels[2, 0, 0, stars[s, 1], stars[s, 0]] > pixels[2, 0, 0, stars[s, 1] + 2, stars[s, 0] + 3] + 10000);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void RgbBalancesAFrameWhoseBlueIsOneLevel()
        {
            List<DataNode> sources = Drop("5");
            Load(sources[0], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)));
            Load(sources[1], Picture(64, 64, (x, y) => Sky(x, y, 0, 0)));
            // Blue is a flat 500 with no stars, so it cannot be aligned.
            Load(sources[2], Picture(64, 64, (x, y) => 500));
            sources[2].OutputNode.Process(true);
            ushort[,,,,] pixels = Pixels(Output(sources[0]).frameList[0]);
            // The dark band is shifted to 0; red and green, of one range, keep a stretch of 1 after their shift.
            Assert.Equal(0, pixels[2, 0, 0, 20, 15]);
            Assert.InRange(pixels[0, 0, 0, 20, 15], Sky(15, 20, 0, 0) - 1001, Sky(15, 20, 0, 0) - 999);
            Assert.Equal(new[] { "RGB: cannot align all colour channels" }, answerer.Messages);
        }

        /// <summary>
        /// A Bayer mosaic for offset (ox, oy): red 1000, green 2000, blue 3000.
        /// </summary>
        static int Mosaic(int x, int y, int ox, int oy)
        {
            // (y + oy) % 2 · 2 + (x + ox) % 2 picks the cell of the 2 × 2 pattern: 0 is red, 3 is
            // blue, and 1 or 2 is green. With offset (1, 0), pixel (0, 0) gives 1, green.
            return ((y + oy) % 2 * 2 + (x + ox) % 2) switch { 0 => 1000, 3 => 3000, _ => 2000 };
        }

        [Fact]
        public void DebayerMakesAColourFrameWithTheChosenOffset()
        {
            List<DataNode> sources = Drop("6");
            ActionNode debayer = (ActionNode)sources[0].OutputNode;
            foreach (string offset in new[] { "0,0", "0,1", "1,0", "1,1" })
            {
                // The offset text "0,1" yields ox 0 and oy 1 from its first and third characters.
                Load(sources[0], Picture(8, 6, (x, y) => Mosaic(x, y, offset[0] - '0', offset[2] - '0')));
                // The menu item named by the offset selects it and processes.
                Item(debayer, offset).PerformClick();
                Frame result = Output(sources[0]).frameList[0];
                Assert.Equal(3, result.bSize);
                ushort[,,,,] pixels = Pixels(result);
                // Every band must be flat at its colour's level, 1000·(c + 1), at three sample
                // pixels.
                for (int c = 0; c < 3; c++)
                    Assert.All(new[] { pixels[c, 0, 0, 0, 0], pixels[c, 0, 0, 3, 4], pixels[c, 0, 0, 5, 7] }, v => Assert.Equal(1000 * (c + 1), v));
            }
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void DebayerOnAutoTakesTheOffsetFromTheLoadedFile()
        {
            List<DataNode> sources = Drop("6");
            // Rows are stored bottom-up: the file's first row is image row 5.
            string file = Path.Combine(folder, "bayer.fit");
            // The headers set both offsets to 1, matching the mosaic's (1, 1).
            FitsTests.WriteFits(file, 8, 6, (x, row) => Mosaic(x, 5 - row, 1, 1), "BAYOFFX =                    1", "BAYOFFY =                    1");
            // No menu click and no Process call: loading alone must run the action and take the
            // offset from the file.
            sources[0].LoadFiles(new[] { file });
            ushort[,,,,] pixels = Pixels(Output(sources[0]).frameList[0]);
            // At y 2, x 3 the three bands read the mosaic's red, green and blue levels.
            Assert.Equal(new ushort[] { 1000, 2000, 3000 }, new[] { pixels[0, 0, 0, 2, 3], pixels[1, 0, 0, 2, 3], pixels[2, 0, 0, 2, 3] });
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void FilterBlursWithAGaussian()
        {
            Filter filter = new Filter();
            DataNode source = Wire(filter);
            // The picture is a single 10000 point at the centre of a 21 × 21 frame.
            Load(source, Picture(21, 21, (x, y) => x == 10 && y == 10 ? 10000 : 0));
            Item(filter, "Gaussian").PerformClick();
            ushort[,,,,] result = Pixels(Output(source).frameList[0]);
            // The peak must fall but stay above zero, and the pixel two to its right must gain
            // some light.
            Assert.InRange(result[0, 0, 0, 10, 10], 1, 2000);
            Assert.True(result[0, 0, 0, 10, 12] > 0);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void FilterMenuIsBuiltBeforeAnInputIsJoined()
        {
            // A workflow file's filter whose input slot is joined to nothing.
            Filter unjoined = new Filter();
            // The input slot is joined to nothing, as in a workflow file.
            unjoined.AddInputNode(null);
            // The menu must still build, with Preview disabled until there are frames to preview.
            Assert.False(Item(unjoined, "Preview...").Enabled);
            Filter filter = new Filter();
            Load(Wire(filter), Picture(8, 8, (x, y) => 100));
            Assert.True(Item(filter, "Preview...").Enabled);
        }

        [Fact]
        public void FilterPreviewFollowsASliderMovedByAKey()
        {
            Filter filter = new Filter();
            Load(Wire(filter), Picture(20, 16, (x, y) => x == 10 && y == 8 ? 20000 : 1000 + 10 * x));
            Exception failure = null;
            float width = 0;
            // The reply runs inside the preview dialog. Errors are kept in failure instead of
            // being thrown, so OK is clicked in every case and the dialog closes.
            answerer.Reply = dialog =>
            {
                UnsharpPreview preview = (UnsharpPreview)dialog;
                try
                {
                    Application.DoEvents();
                    // A key moves the slider and raises Scroll, with no mouse down or up.
                    ((TrackBar)Get(preview, "filterWidthTrackbar")).Value = 40;
                    // The handler is called directly, as a key press would raise Scroll without
                    // any mouse event.
                    Call(preview, "OnScrollTrackbar", null, EventArgs.Empty);
                    width = preview.filterWidth;
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ((Button)Get(preview, "okayButton")).PerformClick();
            };
            Item(filter, "Preview...").PerformClick();
            Assert.Null(failure);
            // The slider's 40 becomes a width of 20, and OK carries that width to the filter's
            // radius.
            Assert.Equal(20f, width);
            Assert.Equal(20f, (float)Get(filter, "unsharpFilterRadius"));
        }

        [Fact]
        public void FilesLoadIntoASourceNodeNotYetJoinedToAnAction()
        {
            // The source node has no action after it.
            DataNode lone = new DataNode("Lights");
            form.flowDisplay.AddRootNode(lone);
            string file = Path.Combine(folder, "light.fit");
            FitsTests.WriteFits(file, 6, 4, (x, row) => 700);
            lone.LoadFiles(new[] { file });
            Assert.Single(lone.frameList);
            Assert.Null(lone.errorMessage);
            // The form's cursor must be back at Default once the load ends.
            Assert.Equal(Cursors.Default, form.Cursor);
        }

        [Fact]
        public void NullActionCopiesTheFramesNotExcluded()
        {
            NullAction nullAction = new NullAction();
            DataNode source = Wire(nullAction);
            Frame[] frames = Load(source, Picture(5, 4, (x, y) => 10 * x + y), Picture(5, 4, (x, y) => 7));
            // The second frame is excluded, so only the first should be copied.
            frames[1].Exclude(true);
            nullAction.Process(true);
            FrameList result = Output(source).frameList;
            Assert.Single(result);
            // The first frame's pixels come through unchanged.
            Assert.Equal(Pixels(frames[0]), Pixels(result[0]));
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void TestListsItsBlobsAndMarksThem()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The flag records whether the Desktop folder was absent, so finally removes the
            // folder only in that case.
            bool made = !Directory.Exists(desktop);
            try
            {
                // The action type is looked up by name in the assembly that holds Frame.
                Type testType = typeof(Frame).Assembly.GetType("Dawn.Test");
                ActionNode test = (ActionNode)Activator.CreateInstance(testType);
                DataNode source = Wire(test);
                Load(source, Picture(64, 64, (x, y) => Sky(x, y, 0, 0) * 2.5));
                test.Process(true);
                Frame result = Output(source).frameList[0];
                string[] lines = System.IO.File.ReadAllLines(Path.Combine(desktop, "blobs.txt"));
                // The file holds one line for each annotation plus a header line, which Skip(1)
                // drops further down.
                Assert.Equal(result.imageAnnotations.Count + 1, lines.Length);
                Assert.True(result.imageAnnotations.Count >= 3);
                // Each sort from the menu orders the listed blobs by their centre of mass, x (column 5) or y (column 6).
                foreach (var (sort, column) in new[] { ("SortByX", 5), ("SortByY", 6) })
                {
                    Item(test, sort).PerformClick();
                    // Lines are split on runs of spaces, and the chosen column is parsed as the
                    // sort key.
                    double[] keys = System.IO.File.ReadAllLines(Path.Combine(desktop, "blobs.txt")).Skip(1).Select(l => double.Parse(l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[column])).ToArray();
                    Assert.Equal(keys.OrderBy(k => k), keys);
                }
                Assert.Empty(answerer.Messages);
            }
            finally
            {
                System.IO.File.Delete(Path.Combine(desktop, "blobs.txt"));
                if (made)
                    Directory.Delete(desktop);
            }
        }
    }
}

/*
 * Combines three single-channel inputs into one three-plane colour image, shown through a node in
 * a processing flow. Process checks the inputs, aligns each channel's reference frame, turns each
 * channel's marker position into an offset from the red channel, and then calls CreateColourImage.
 * CreateColourImage reads the offsets and sizes that Process stores in fields, so it must run
 * after them. The resulting frame goes to the colour balancer and then to the output node before
 * downstream nodes are reprocessed.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;

using static Dawn.Align;

using Altevan;
using Altevan.ImageObjects;


namespace Dawn
{
    public class RGB : ActionNode, IXmlSerializable
    {
        private double[] colourOffsets = new double[3];
        private double[] colourScales = new double[] { 1.0, 1.0, 1.0 };
        private bool saveIntermediateImages = false;
        // color images are aligned, but occupy a single pixel
        private float[] deltaX = new float[3];
        private float[] deltaY = new float[3];
        /// <summary>
        /// Filled by the aligner in Process in input order, so index 0 is the red channel, which
        /// acts as the reference for the offsets and output size.
        /// </summary>
        private FrameList alignedFrames = new FrameList(null);
        private bool allowSubpixelRegistration = false;
        private ResamplingTypes resamplingOption;
        private ColourBalancer colourBalancer = new ColourBalancer();
        /// <summary>
        /// Output dimensions and plane count, set in Process and read by CreateColourImage.
        /// </summary>
        private int xSize, ySize, bSize;

        #region Initialization

        /// <summary>
        /// The three inputs are named in channel order, and that order fixes which plane each
        /// channel fills.
        /// </summary>
        public RGB(string label)
            : base(label, Dawn.Properties.Resources.RBlue, 3)
        {
            inputNodeNames = new string[] { "Red", "Green", "Blue" };
        }

        /// <summary>
        /// Only the name is carried over, so a clone starts with a fresh colour balancer and no
        /// offsets.
        /// </summary>
        public RGB(Node node)
            : this(node.Name)
        {
        }

        public RGB()
            : this("RGB")
        {
        }

        public override Node Clone()
        {
            return new RGB(this);
        }
        #endregion

        #region	Xml_serialization

        /// <summary>
        /// Only the colour balancer settings are written, inside an "rgb" element.
        /// </summary>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("rgb");
            colourBalancer.WriteXml(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Unlike WriteXml, this also consumes the enclosing "node" element, so the reader must be
        /// positioned on it.
        /// </summary>
        public override void ReadXml(XmlReader xmlReader)
        {
            xmlReader.ReadStartElement("node");
            xmlReader.ReadStartElement("rgb");
            colourBalancer.ReadXml(xmlReader);
            xmlReader.ReadEndElement();
            xmlReader.ReadEndElement();
        }

        #endregion

        #region Process
        /// <summary>
        /// True if any input is not a DataNode or has an empty or invalid frame list.
        /// </summary>
        private bool InvalidFrameListFound(List<Node> nodeList)
        {
            foreach (Node d in nodeList)
            {
                DataNode n = d as DataNode;
                if (n == null || n.frameList.Empty() || !n.frameList.valid)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares every input, including the first, against the first input's reference frame.
        /// This relies on InvalidFrameListFound having already ruled out non-DataNode inputs.
        /// </summary>
        private bool IncompatibleFrameFound(List<Node> nodeList)
        {
            Frame reference = (nodeList[0] as DataNode).frameList.referenceFrame;
            foreach (Node d in nodeList)
            {
                if (!ExcludeIncompatibleFrames(d as DataNode, reference))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if any input holds more than one frame. Only reference frames are used, so the
        /// extra frames are ignored.
        /// </summary>
        private bool NonSingularFrameListFound(List<Node> nodeList)
        {
            foreach (Node d in InputNodes)
            {
                if ((d as DataNode).frameList.Count > 1)
                    return true;
            }
            return false;
        }


        public override void Process(bool replaceFrameList)
        {
            // Runs before the input checks, so a rejected input still leaves the output
            // invalidated.
            Invalidate();

            #region InputChecks

            // Returns without a message; the user is told only about incompatible frames.
            if (InvalidFrameListFound(InputNodes))
                return;
            if (IncompatibleFrameFound(InputNodes))
            {
                MessageBox.Show("The input frames are not all compatible with one another");
                return;
            }
            if (NonSingularFrameListFound(InputNodes))
            {
                MessageBox.Show("Some colour channels have more than one frame - in such case(s), the reference frame will be used");
                // The result is technically valid, but the user should be notified 
                // of the fact that not all the input frames are being used
            }

            #endregion

            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            foreach (Node d in InputNodes)
            {
                (d as DataNode).ClearErrorMessages();
            }

            // 1st pass: aligning and computing output frame attributes
            FrameList referenceFrames = new FrameList(null);
            // Exactly three reference frames are gathered, in red, green, blue order, to match the
            // plane indices.
            for (int i = 0; i < 3; ++i)
                referenceFrames.Add((InputNodes[i] as DataNode).frameList.referenceFrame);

            FrameList frameList = new FrameList(OutputNode as DataNode);
            frameList.Clear();
            DataNode outputNode = OutputNode as DataNode;

            // each colour channel is placed into its own plane
            bSize = 3;

            Align.Aligner aligner = new Aligner();
            alignedFrames.Clear();

            // A failed alignment is reported but processing goes on with whatever frames were
            // aligned.
            if (!aligner.DoAlign(referenceFrames, alignedFrames, false))
                MessageBox.Show("RGB: cannot align all colour channels");

            #region Image_offsets
            // offsets - overall size of output image may differ
            // first, work out the differences in location of each
            // reference frame
            Frame referenceFrame = alignedFrames[0];
            xSize = referenceFrame.xSize;
            ySize = referenceFrame.ySize;

            // The first annotation is taken as the alignment marker. A frame with no annotations
            // counts as marker (0, 0).
            float referenceX = ((referenceFrame.imageAnnotations.Count > 0) ? (referenceFrame.imageAnnotations[0] as ImageMarker).imageLocation.x : 0.0f);
            float referenceY = ((referenceFrame.imageAnnotations.Count > 0) ? (referenceFrame.imageAnnotations[0] as ImageMarker).imageLocation.y : 0.0f);

            bool error = false;

            for (int i = 0; i < 3; ++i)
            {
                Frame frame = alignedFrames[i];

                // A non-reference channel with no marker cannot be offset, so it is skipped and
                // flagged; the error is reported after the loop.
                if (frame.imageAnnotations.Count <= 0 && frame != referenceFrame)
                {
                    error = true;
                    continue;
                }

                // The offset is the reference marker minus this channel's marker. For example, a
                // red marker at (100.4, 50) and a green marker at (97.9, 52.6) give (2.5, -2.6).
                deltaX[i] = frame.imageAnnotations.Count > 0 ? referenceX - (frame.imageAnnotations[0] as ImageMarker).imageLocation.x : 0.0f;
                deltaY[i] = frame.imageAnnotations.Count > 0 ? referenceY - (frame.imageAnnotations[0] as ImageMarker).imageLocation.y : 0.0f;

                // offset should always be integer
                if (!allowSubpixelRegistration)
                {
                    // Math.Round rounds half to even, so the example above becomes (2, -3).
                    deltaX[i] = (float)Math.Round(deltaX[i]);
                    deltaY[i] = (float)Math.Round(deltaY[i]);
                }
            }
            if (error)
            {
                outputNode.ShowErrorMessage("Error: not all frames aligned!");
            }
            #endregion

            // The output image is disposed when this block ends, so the balancer has to finish
            // with it inside the block.
            using (Image output = CreateColourImage(out PixelStats colorStats))
            {
                frameList.Add(new Frame(referenceFrame, outputNode.frameList, output, colorStats, outputNode.Name));
                colourBalancer.SetImageData(output, frameList[0]);
                colourBalancer.live = true;
                colourBalancer.BalanceImage();
            }
            // The new frame list only replaces the output's frames once balancing is done.
            outputNode.frameList.SetData(frameList);

            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();
            // Downstream nodes are reprocessed only after the cursor is restored and the output
            // data is set.
            PropagateProcess(replaceFrameList);
        }
        #endregion

        #region CreateRGB_Colour
        // separate the process of creating an image, to recompute levels etc.
        private Image CreateColourImage(out PixelStats pixelStats)
        {
            // Overwritten per channel, so monoPixelStats[i] holds the statistics of channel i
            // after its shift.
            pixelStats = new PixelStats();
            Image output = new Image(xSize, ySize, 1, 1, bSize, PixelTypes.Pixel2Byte);
            for (int i = 0; i < 3; ++i)
            {
                Frame frame = alignedFrames[i];
                using (Image image = frame.RetrieveRawImage())
                {
                    // Shifts the channel by the negated offset and crops it to the reference size,
                    // so all channels share the reference's pixel grid.
                    image.ExtractRectangle(image, resamplingOption,
                        new Point(-deltaX[i], -deltaY[i]),
                        xSize, ySize, 1.0f, false);
                    image.PixelStatistics(out pixelStats.monoPixelStats[i].pixelMin,
                                          out pixelStats.monoPixelStats[i].pixelMax,
                                          out pixelStats.monoPixelStats[i].pixelMean,
                                          out pixelStats.monoPixelStats[i].pixelSD);

                    // Arrays are indexed row first, [y, x], as GetPixels fills them.
                    ushort[,] pixels = new ushort[ySize, xSize];
                    image.GetPixels(pixels);
                    using (Image colorPlane = new Image(xSize, ySize, 1, 1, 3, PixelTypes.Pixel2Byte))
                    {
                        // Each channel is written only into plane i of its own three-plane image,
                        // which is then added to the output so that the channel lands in its
                        // matching plane.
                        colorPlane.SetPixels(0, 0, 0, 0, i, pixels);
                        output.Add(colorPlane);
                    }
                }
            }
            return output;
        }
        #endregion

        #region RightClick

        public override System.Windows.Forms.ContextMenu RightClickMenu()
        {
            // Appends a separator and a "Colour balance..." item, which opens the balancer window,
            // to the base node's menu.
            ContextMenu menu = base.RightClickMenu();
            menu.MenuItems.Add(new MenuItem("-"));
            MenuItem colorBalanceItem = new MenuItem("Colour balance...");
            colorBalanceItem.Click += new EventHandler(OnColourBalance);
            menu.MenuItems.Add(colorBalanceItem);

            return menu;
        }

        private void OnColourBalance(object sender, EventArgs e)
        {
            colourBalancer.Show();
        }

        #endregion
    }
}

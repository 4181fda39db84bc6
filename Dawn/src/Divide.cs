/*
 * Flat-field corrects light frames. The reference frame of the first input is scaled so that its
 * brightest pixel becomes 1. Each non-excluded light frame from the second input is divided by
 * that flat and rescaled to keep its original mean. The results replace the output node's frame
 * list before downstream nodes are processed. Process calls CreateNormalizedFlatImage once and
 * ApplyFlatfieldCorrection once per frame, and the advanced context-menu toggle flips
 * saveIntermediateImages and reruns Process.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using Altevan.ImageObjects;

namespace Dawn
{
    public class Divide : ActionNode, IXmlSerializable
    {
        /// <summary>
        /// Changed only from the advanced context menu; when true the output list starts with the
        /// normalized flat stretched to 0..65535.
        /// </summary>
        bool saveIntermediateImages = false;

        public Divide(string label)
            : base(label, Properties.Resources.DGreen, 2)
        {
            // The order matches the GetInputNode calls in Process: input 0 is the flat and input 1
            // the light frames.
            inputNodeNames = new String[] {"Master flat", "Light frames"};
        }

        public Divide(Node node)
            : this(node.Name)
        {
        }

        public Divide()
            : this("Divide")
        {
        }

        public override Node Clone()
        {
            return new Divide(this);
        }

        public override void Process(bool replaceFrameList)
        {
            Invalidate();

            DataNode flatInputNode = GetInputNode(0) as DataNode;
            if (flatInputNode == null || flatInputNode.frameList.Empty()) return;  /* Avoid attempts to
                                          * process when there are no input images -
                                          * e.g. if we haven't loaded any images yet */

            DataNode lightInputNode = GetInputNode(1) as DataNode;
            if (lightInputNode == null || lightInputNode.frameList.Empty()) return;
            // Only the flat's reference frame is used, and light frames incompatible with it are
            // excluded first; a false return stops processing with the output untouched.
            Frame firstInputFrame = flatInputNode.frameList.referenceFrame;

            if (!ExcludeIncompatibleFrames(lightInputNode, firstInputFrame))
                return;

            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            // Initialize image error messages
            lightInputNode.ClearErrorMessages();
            flatInputNode.ClearErrorMessages();

            // This is a warning only and processing carries on with the reference frame.
            if (flatInputNode.frameList.NonexcludedCount() > 1)
            {
                flatInputNode.ShowErrorMessage(
                    "Divide only takes one flat frame - the reference frame has been used");
            }

            // First create the normalized flat image
            FrameList lightFrameList = lightInputNode.frameList;
            DataNode outputDataNode = OutputNode as DataNode;
            // Filled separately and given to the output node through SetData only after every
            // frame has been added.
            FrameList outputFrameList = new FrameList(outputDataNode);
            outputFrameList.Clear();

            // Counts only non-excluded light frames, so output names have no gaps: excluding the
            // second of three frames gives Name1 and Name2.
            int i = 0;
            // Both working images are disposed once the loop ends, and each light image is
            // disposed right after its output Frame is built.
            using (Image flatImage = firstInputFrame.GetRawDataAsDoublePrecisionImage())
            using (Image normalizedFlatImage = CreateNormalizedFlatImage(flatImage))
            {
                if (saveIntermediateImages)
                {
                    using (Image normalizedFlatImage16Bit = CreateImage(normalizedFlatImage, PixelTypes.PixelFloat))
                    {
                        // Normalized values are at most 1, so they are stretched into the 16-bit
                        // range for viewing while the normalized image itself stays unchanged for
                        // the correction.
                        normalizedFlatImage16Bit.ScaleToRange(normalizedFlatImage, 0, 65535);
                        outputFrameList.Add(new Frame(firstInputFrame, outputDataNode.frameList, normalizedFlatImage16Bit, "Scaled normalized flat"));
                    }
                }

                // Normalize the images and add to display
                foreach (Frame lightFrame in lightFrameList)
                {
                    if (!lightFrame.excluded)
                    {
                        i++;
                        using (Image image = lightFrame.GetRawDataAsDoublePrecisionImage())
                        {
                            ApplyFlatfieldCorrection(image, normalizedFlatImage);
                            outputFrameList.Add(new Frame(lightFrame, outputDataNode.frameList, image, String.Format("{0}{1}", outputDataNode.Name, i)));
                        }
                    }
                }
            }

            outputDataNode.frameList.SetData(outputFrameList);

            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            PropagateProcess(replaceFrameList);  /* Do next processing steps. Must do this
                                        * after setting the data in the output node
                                        * itself */
        }

        /// <summary>
        /// Divides every flat pixel by the flat's maximum and uses no other statistic. For example,
        /// a flat peaking at 40000 gives 1.0 at its brightest pixel and 0.5 where it reads 20000.
        /// </summary>
        private Image CreateNormalizedFlatImage(Image flatImage)
        {
            double min, max, mean, sd;
            flatImage.PixelStatistics(out min, out max, out mean, out sd);

            Image normalizedFlatImage = CreateImage(flatImage, PixelTypes.PixelFloat);
            normalizedFlatImage.Divide(flatImage, (float) max);
            
            return normalizedFlatImage;
        }

        /// <summary>
        /// Works in place on image. Dividing by the normalized flat raises dim areas and so raises
        /// the mean, and multiplying by mean/mean2 restores the original mean. For example, a mean
        /// of 1000 that becomes 1250 is scaled by 0.8, with 0 and 65535 passed as the range.
        /// </summary>
        private void ApplyFlatfieldCorrection(Image image, Image normalizedFlatImage)
        {
            double min, max, mean, sd;
            image.PixelStatistics(out min, out max, out mean, out sd);
            
            image.Divide(normalizedFlatImage);

            double min2, max2, mean2;
            image.PixelStatistics(out min2, out max2, out mean2, out sd);

            image.Multiply(image, (float) (mean / mean2), 0, 65535);
        }

        public override ContextMenu RightClickMenu()
        {
            ContextMenu contextMenu = base.RightClickMenu();

            if (GlobalProperties.ShowAdvancedOptions)
            {
                contextMenu.MenuItems.Add(new MenuItem("-"));

                MenuItem saveIntermediateImagesMenuItem = new MenuItem("Save intermediate images");
                // The check mark shows the current state, and a click toggles it through
                // OnChangeSaveIntermediateImagesOption.
                saveIntermediateImagesMenuItem.Checked = saveIntermediateImages;
                contextMenu.MenuItems.Add(saveIntermediateImagesMenuItem);
                saveIntermediateImagesMenuItem.Click += new EventHandler(OnChangeSaveIntermediateImagesOption);
            }
            return contextMenu;
        }

        private void OnChangeSaveIntermediateImagesOption(Object sender, EventArgs e)
        {
            saveIntermediateImages = !saveIntermediateImages;
            // Reprocessing at once makes the output list match the new setting.
            Process(false);
        }
    }
}

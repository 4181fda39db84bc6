/*
 * Subtracts a single dark frame from each light frame feeding this flow node and publishes the
 * results as the output node's frames. Process reads input 0 as the master dark and input 1 as the
 * lights, and uses only the dark list's reference frame. It converts that frame and each
 * non-excluded light to double-precision images before subtracting. Once the output list is set,
 * PropagateProcess hands the work on to later nodes.
 */
using Altevan.ImageObjects;

namespace Dawn
{
    class Subtract : ActionNode
    {
        public Subtract(string label)
            : base(label, Dawn.Properties.Resources.SGold, 2)
        {
            // The order of these names matches the indexes Process uses: 0 for the dark and 1 for
            // the lights.
            inputNodeNames = new string[] { "Master dark", "Light frames" };
        }

        /// <summary>
        /// Takes only the given node's name, which is what Clone passes on.
        /// </summary>
        public Subtract(Node node)
            : this(node.Name)
        {
        }

        public Subtract()
            : this("Subtract")
        {
        }

        public override Node Clone()
        {
            return new Subtract(this);
        }

        public override void Process(bool replaceFrameList)
        {
            Invalidate();
 
            DataNode darkDataNode = GetInputNode(0) as DataNode ;
            // A missing or empty input ends processing before the cursor changes, so the output
            // node is left as it was.
            if (darkDataNode == null || darkDataNode.frameList.Empty()) return ;

            DataNode lightDataNode = GetInputNode(1) as DataNode;
            if (lightDataNode == null || lightDataNode.frameList.Empty()) return;

            Frame referenceFrame = darkDataNode.frameList.referenceFrame;
            // The light node's frames are checked against the dark reference frame, and a false
            // result stops processing here.
            if (!ExcludeIncompatibleFrames(lightDataNode, referenceFrame)) return;

            GlobalProperties.topLevelForm.Cursor = System.Windows.Forms.Cursors.WaitCursor ;
            GlobalProperties.topLevelForm.flowDisplay.Refresh() ;
            
            lightDataNode.ClearErrorMessages() ;
            darkDataNode.ClearErrorMessages() ;

            // Extra darks are not combined; only the reference frame is subtracted, and the user
            // is told so.
            if (darkDataNode.frameList.NonexcludedCount() > 1)
            {
                darkDataNode.ShowErrorMessage("Subtract only takes one dark frame - the reference frame has been used");
            }

            FrameList lightFrameList = lightDataNode.frameList;
            DataNode outputDataNode = OutputNode as DataNode;
            FrameList outputFrameList = new FrameList(outputDataNode);
            outputFrameList.Clear();

            // Counts only non-excluded light frames, so names have no gaps: with an output node
            // named "Cal", the third included frame becomes "Cal3" even if frames before it were
            // excluded.
            int frameIndex = 0;

            using (Altevan.ImageObjects.Image darkImage = referenceFrame.GetRawDataAsDoublePrecisionImage())
            {
                foreach (Frame frame in lightFrameList)
                {
                    if (!frame.excluded)
                    {
                        ++frameIndex;
                        Image image = frame.GetRawDataAsDoublePrecisionImage();
                        try
                        {
                            DoSubtraction(image, darkImage);
                            outputFrameList.Add(new Frame(frame, outputDataNode.frameList, image,
                                string.Format("{0}{1}", outputDataNode.Name, frameIndex.ToString())));
                        }
                        finally
                        {
                            // The working image is disposed even when the subtraction or the frame
                            // creation throws.
                            if (image != null)
                                image.Dispose();
                        }
                    }
                }
            }

            // The output frames are replaced in one step, after every light frame has been
            // handled.
            outputDataNode.frameList.SetData(outputFrameList);

            GlobalProperties.topLevelForm.Cursor = System.Windows.Forms.Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();
            // Later nodes are processed only after the cursor is restored, and replaceFrameList is
            // passed along to them.
            PropagateProcess(replaceFrameList);
        }

        void DisabledDoSubtraction(Altevan.ImageObjects.Image image, Altevan.ImageObjects.Image darkImage)
        {
            image.Subtract(darkImage);

            double minPixel;
            double maxPixel;
            image.PixelRange(out minPixel, out maxPixel);
            if (minPixel < 0.0)
            {
                // the dark image had values higher than the light frame
                // scale whole image by raising it up until it's minimum is zero
                image.Add((float)(-minPixel));
            }

            image.PixelRange(out minPixel, out maxPixel);
            if (maxPixel > 65535)
            {
                image.ScaleToRange(image, 0, 65535);
            }
        }

        void DoSubtraction(Altevan.ImageObjects.Image image, Altevan.ImageObjects.Image darkImage)
        {
            // The bounds 0 and 65535 are the range of a 16-bit unsigned pixel value.
            image.Subtract(darkImage, 0, 65535);
        }
    }
}

/*
 * An image-filter node for the workflow. It takes the frames of its single input data node, runs
 * one of several filters on each frame that is not excluded, and stores the results as the output
 * node's frame list. The filter type and its parameters live in private fields that the
 * context-menu handlers change, and each change calls Process, which refilters and then propagates
 * downstream. ApplyFilter picks the filter by type, and the unsharp-mask variants are static
 * helpers that work on float copies of the image. WriteXml and ReadXml save and restore the type
 * and all parameters in one fixed order.
 */
using System;
using System.Collections.Generic;
using Altevan.ImageObjects;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

namespace Dawn
    {
    /// <summary>
    /// A node with one input slot. Its behaviour depends only on filterType and the five parameter
    /// fields below, and all of them are saved and loaded through WriteXml and ReadXml.
    /// </summary>
    public class Filter : ActionNode, IXmlSerializable
        {
        /// <summary>
        /// These are the upper bounds that OnChangeUnsharpFilterRadius and
        /// OnChangeUnsharpScaleFactor enforce. The radius handler checks its value against the
        /// width limit.
        /// </summary>
        public const float unsharpFilterWidthMax = 50f;
        public const float unsharpScaleFactorMax = 20f;

        /// <summary>
        /// ApplyFilter has a branch for every member except LowPass, which falls through to its
        /// final else and yields null.
        /// </summary>
        enum FilterTypes
            {
            Gaussian,
            HighPass,
            Laplacian,
            LowPass,
            Sharpen,
            UnsharpMask,
            }

        /// <summary>
        /// New nodes start as unsharp mask. The parameters of every type are kept while another
        /// type is active, so switching back restores them.
        /// </summary>
        private FilterTypes filterType = FilterTypes.UnsharpMask;

        /// <summary>
        /// Default parameters for each filter: the kernel sizes are integers, and the radii and the
        /// scale factor are floats.
        /// </summary>
        private float gaussianFilterRadius = 5;
        private int highPassKernelSize = 2;
        private int sharpenKernelSize = 2;
        private float unsharpFilterRadius = 5;
        private float unsharpScaleFactor = 1;

        /// <summary>
        /// Set from the reference frame at the start of DoFilter.
        /// </summary>
        private int xSize;
        private int ySize;

        /// <summary>
        /// The element order here must match ReadXml, which reads the child elements one after
        /// another by name. Numbers are written in the current culture's format, and ReadXml parses
        /// them back the same way.
        /// </summary>
        public override void WriteXml(XmlWriter xmlWriter)
            {
            xmlWriter.WriteStartElement("filter");
            xmlWriter.WriteAttributeString("filterType", filterType.ToString());
            xmlWriter.WriteElementString("gaussianFilterRadius", gaussianFilterRadius.ToString());
            xmlWriter.WriteElementString("highPassKernelSize", highPassKernelSize.ToString());
            xmlWriter.WriteElementString("sharpenKernelSize", sharpenKernelSize.ToString());
            xmlWriter.WriteElementString("unsharpFilterRadius", unsharpFilterRadius.ToString());
            xmlWriter.WriteElementString("unsharpScaleFactor", unsharpScaleFactor.ToString());
            xmlWriter.WriteEndElement();
            }

        /// <summary>
        /// Expects the reader to be on the enclosing node element written by NodeProxy.WriteXml.
        /// After ReadStartElement moves onto the filter element, GetAttribute reads that element's
        /// filterType, ignoring case.
        /// </summary>
        public override void ReadXml(XmlReader xmlReader)
            {
            xmlReader.ReadStartElement("node");

            filterType = (FilterTypes)Enum.Parse(typeof(FilterTypes), xmlReader.GetAttribute("filterType"), true);

            xmlReader.ReadStartElement("filter");
            gaussianFilterRadius = Convert.ToSingle(xmlReader.ReadElementString("gaussianFilterRadius"));
            highPassKernelSize = Convert.ToInt32(xmlReader.ReadElementString("highPassKernelSize"));
            sharpenKernelSize = Convert.ToInt32(xmlReader.ReadElementString("sharpenKernelSize"));
            unsharpFilterRadius = Convert.ToSingle(xmlReader.ReadElementString("unsharpFilterRadius"));
            unsharpScaleFactor = Convert.ToSingle(xmlReader.ReadElementString("unsharpScaleFactor"));
            // The first ReadEndElement closes the filter element and the second closes the node
            // element opened above.
            xmlReader.ReadEndElement();

            xmlReader.ReadEndElement();
            }


        /// <summary>
        /// The label becomes the node name, and the single input slot is named for the input data
        /// node.
        /// </summary>
        public Filter(string label): base(label, Dawn.Properties.Resources.FGreen, 1)
            {
            inputNodeNames = new string[] { "Input files" };
            }

        /// <summary>
        /// Only the name is taken from the given node; the filter type and parameters start at
        /// their defaults, so Clone yields a node with default settings.
        /// </summary>
        public Filter(Node node)
            : this(node.Name)
            {
            }

        public Filter()
            : this("Filter")
            {
            }


        public override Node Clone()
            {
            return new Filter(this);
            }


        /// <summary>
        /// Invalidates first, then returns without propagating if there is no data input or its
        /// frame list is empty. Otherwise it clears the output's error messages, filters every
        /// frame under the wait cursor, and calls PropagateProcess last so downstream nodes see the
        /// new frames.
        /// </summary>
        public override void Process(bool replaceFrameList)
            {
            Invalidate();

            DataNode inputNode = (GetInputNode() as DataNode);
            if ((inputNode == null) || inputNode.frameList.Empty())
                return;

            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            DataNode outputNode = (OutputNode as DataNode);
            outputNode.ClearErrorMessages();

            DoFilter(inputNode, replaceFrameList);
            GC.Collect();
            GC.Collect();

            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            PropagateProcess(replaceFrameList);
            }


        /// <summary>
        /// The frame size comes from the reference frame, or from the first frame when none is set;
        /// Process has already made sure the list is not empty. Excluded frames are skipped, so the
        /// output can hold fewer frames than the input. The whole output list is replaced in one
        /// SetData call, and the frames are then renamed with the output node's name as a prefix.
        /// </summary>
        private void DoFilter(DataNode inputNode, bool replaceFrameList)
            {
            List<Frame> frameList = inputNode.frameList;
            List<Frame> newFrameList = new List<Frame>();
            newFrameList.Clear();

            DataNode outputNode = (this.OutputNode as DataNode);

            Frame referenceFrame = inputNode.frameList.referenceFrame == null ? inputNode.frameList[0] : inputNode.frameList.referenceFrame;;
            xSize = referenceFrame.xSize;
            ySize = referenceFrame.ySize;
            
            foreach (Frame frame in frameList)
                {
                if (!frame.excluded)
                    {
                    // Each raw image is disposed once its frame has been built. For the filters
                    // that work in place, the filtered image is the same object as the raw image.
                    using (Image rawImage = frame.RetrieveRawImage())
                        {
                        using (Image filteredImage = ApplyFilter(rawImage))
                            newFrameList.Add(new Frame(frame , outputNode.frameList, filteredImage, frame.name));
                        }
                    }
                }

            outputNode.frameList.SetData(newFrameList);
            outputNode.frameList.SetFrameNamesWithPrefix(outputNode.Name);
            }


        /// <summary>
        /// Gaussian, HighPass, Laplacian and Sharpen are each called on the input image with that
        /// same image as source, so the result is written into that object and it is returned.
        /// UnsharpMask instead returns a new float image and leaves the input as it was. A type
        /// with no branch returns null.
        /// </summary>
        public Image ApplyFilter(Image inputImage)
            {
            if (filterType == FilterTypes.Gaussian)
                {   
                inputImage.FilterWithGaussian(inputImage, false, FirOperations.ExtendBorders, gaussianFilterRadius);
                }
            else if (filterType == FilterTypes.HighPass)
                {   
                inputImage.HighPassFilter(inputImage, highPassKernelSize, KernelShapes.Square);
                }
            else if (filterType == FilterTypes.Laplacian)    
                {
                inputImage.FilterWithLaplacian(inputImage, false, FirOperations.ExtendBorders);
                }
            else if (filterType == FilterTypes.Sharpen)    
                {
                inputImage.Sharpen(inputImage, sharpenKernelSize, KernelShapes.Circle);
                }
            else if (filterType == FilterTypes.UnsharpMask)    
                {
                inputImage = DoUnsharpMask(inputImage, unsharpFilterRadius, unsharpScaleFactor);
                }
            else
                {
                return null;
                }

            return inputImage;
            }


        /// <summary>
        /// Computes the input minus scaleFactor times its Gaussian blur, clipped to 0..0xffff. For
        /// example, pixel 1000, blur 800 and scale 0.5 give 1000 - 400 = 600.
        /// </summary>
        public static Image OldDoUnsharpMask(Image inputImage, float filterRadius, float scaleFactor)
            {
            Image outputImage = CreateImage(inputImage, PixelTypes.PixelFloat);

            using (Image blurredImage = CreateImage(inputImage, PixelTypes.PixelFloat))
                {
                blurredImage.FilterWithGaussian(inputImage, false, FirOperations.ExtendBorders, filterRadius);
                blurredImage.Multiply(scaleFactor);
                outputImage.Subtract(inputImage, blurredImage, 0, 0xffff);
                }

            return outputImage;
            }


        /// <summary>
        /// Standard unsharp mask: output = input + scaleFactor × (input − blur), clipped to
        /// 0..0xffff. For example, pixel 1000, blur 800 and scale 1 give a detail of 200 and an
        /// output of 1200; a scale of 0 returns the input values unchanged. The caller owns the
        /// returned image, and the float copy and the temporary image are disposed here.
        /// </summary>
        public static Image DoUnsharpMask(Image ushortInputImage, float filterRadius, float scaleFactor)
            {
            Image inputImage = new Image();
            inputImage.Copy(ushortInputImage, PixelTypes.PixelFloat);

            // Operate on a conversion of the input image to float32.
            Image outputImage = CreateImage(inputImage, PixelTypes.PixelFloat);

            using (Image blurredImage = CreateImage(inputImage, PixelTypes.PixelFloat))
                {
                blurredImage.FilterWithGaussian(inputImage, false, FirOperations.ExtendBorders, filterRadius);

                Image tempImage = new Image();
                tempImage.Subtract(inputImage, blurredImage);
                // blurredImage is reused to hold the scaled detail, so the blur itself is no
                // longer available after this line.
                blurredImage.Multiply(tempImage, scaleFactor, 0, 0xffff);
                tempImage.Dispose();

                outputImage.Add(inputImage, blurredImage, 0, 0xffff);
                }
            inputImage.Dispose();

            return outputImage;
            }


        /// <summary>
        /// Yields blur / (input − scaleFactor × blur). For example, pixel 1000, blur 800 and scale
        /// 0.5 give a subtracted value of 400, a difference of 600, and an output of 800 / 600 ≈
        /// 1.33.
        /// </summary>
        public static Image TestDoUnsharpMask(Image ushortInputImage, float filterRadius, float scaleFactor)
            {
            // Convert input image to float to minimize rounding errors.
            Image inputImage = new Image();
            inputImage.Copy(ushortInputImage, PixelTypes.PixelFloat);

            // The Gaussian blurred image.
            Image blurredImage = CreateImage(inputImage, PixelTypes.PixelFloat);
            blurredImage.FilterWithGaussian(inputImage, false, FirOperations.ExtendBorders, filterRadius);

            // The blurred image scaled by the scale factor.
            Image subtractedImage = CreateImage(inputImage, PixelTypes.PixelFloat);
            subtractedImage.Multiply(blurredImage, scaleFactor);

            // The input image with the scaled blurred image subtracted, clipped to the 16-bit range.
            Image differenceImage = CreateImage(inputImage, PixelTypes.PixelFloat);
            differenceImage.Subtract(inputImage, subtractedImage, 0, 0xffff);

            // Finally, divide the blurred image by the difference image.
            Image outputImage = CreateImage(inputImage, PixelTypes.PixelFloat);
            outputImage.Divide(blurredImage, differenceImage, 0, 0xffff);

            return outputImage;
            }


        /// <summary>
        /// Builds on the base menu. It adds a "Filter type" submenu in which the current type is
        /// checked and disabled, so choosing it again cannot trigger a refilter. After a separator
        /// it adds one entry for each parameter of the current type; Laplacian and LowPass get no
        /// parameter entries.
        /// </summary>
        public override ContextMenu RightClickMenu()
            {
            ContextMenu menu = base.RightClickMenu();

            // Filter type
            MenuItem typeMenuItem = new MenuItem(string.Format("Filter type ({0})", filterType.ToString()));
            
            MenuItem GaussianMenuItem = new MenuItem("Gaussian");
            GaussianMenuItem.Checked = (filterType == FilterTypes.Gaussian);
            GaussianMenuItem.Enabled = (filterType != FilterTypes.Gaussian);
            GaussianMenuItem.Click += new EventHandler(OnSelectGaussianOption);
            typeMenuItem.MenuItems.Add(GaussianMenuItem);

            MenuItem highPassMenuItem = new MenuItem("High-pass");
            highPassMenuItem.Checked = (filterType == FilterTypes.HighPass);
            highPassMenuItem.Enabled = (filterType != FilterTypes.HighPass);
            highPassMenuItem.Click += new EventHandler(OnSelectHighPassOption);
            typeMenuItem.MenuItems.Add(highPassMenuItem);

            MenuItem laplacianMenuItem = new MenuItem("Laplacian");
            laplacianMenuItem.Checked = (filterType == FilterTypes.Laplacian);
            laplacianMenuItem.Enabled = (filterType != FilterTypes.Laplacian);
            laplacianMenuItem.Click += new EventHandler(OnSelectLaplacianOption);
            typeMenuItem.MenuItems.Add(laplacianMenuItem);

            MenuItem lowPassMenuItem = new MenuItem("Low-pass");
            lowPassMenuItem.Checked = (filterType == FilterTypes.LowPass);
            lowPassMenuItem.Enabled = (filterType != FilterTypes.LowPass);
            lowPassMenuItem.Click += new EventHandler(OnSelectLowPassOption);

            MenuItem sharpenMenuItem = new MenuItem("Sharpen");
            sharpenMenuItem.Checked = (filterType == FilterTypes.Sharpen);
            sharpenMenuItem.Enabled = (filterType != FilterTypes.Sharpen);
            sharpenMenuItem.Click += new EventHandler(OnSelectSharpenOption);
            typeMenuItem.MenuItems.Add(sharpenMenuItem);

            MenuItem unsharpMaskMenuItem = new MenuItem("Unsharp mask");
            unsharpMaskMenuItem.Checked = (filterType == FilterTypes.UnsharpMask);
            unsharpMaskMenuItem.Enabled = (filterType != FilterTypes.UnsharpMask);
            unsharpMaskMenuItem.Click += new EventHandler(OnSelectUnsharpMaskOption);
            typeMenuItem.MenuItems.Add(unsharpMaskMenuItem);

            menu.MenuItems.Add(typeMenuItem);

            switch (filterType)
                {
                case FilterTypes.Gaussian :
                    {   
                    menu.MenuItems.Add("-");
                    MenuItem radiusMenuItem = new MenuItem(string.Format("Filter radius ({0})...", gaussianFilterRadius));
                    radiusMenuItem.Click += new EventHandler(OnChangeGaussianFilterRadius);
                    menu.MenuItems.Add(radiusMenuItem);
                    break;
                    }

                case FilterTypes.HighPass :
                    {   
                    menu.MenuItems.Add("-");
                    MenuItem kernelMenuItem = new MenuItem(string.Format("Kernel size ({0})...", highPassKernelSize));
                    kernelMenuItem.Click += new EventHandler(OnChangeHighPassKernelSize);
                    menu.MenuItems.Add(kernelMenuItem);
                    break;
                    }

                case FilterTypes.Sharpen :
                    {   
                    menu.MenuItems.Add("-");
                    MenuItem kernelMenuItem = new MenuItem(string.Format("Kernel size ({0})...", sharpenKernelSize));
                    kernelMenuItem.Click += new EventHandler(OnChangeSharpenKernelSize);
                    menu.MenuItems.Add(kernelMenuItem);
                    break;
                    }

                case FilterTypes.UnsharpMask :
                    {   
                    menu.MenuItems.Add("-");
                    MenuItem radiusMenuItem = new MenuItem(string.Format("Filter radius ({0})...", unsharpFilterRadius));
                    radiusMenuItem.Click += new EventHandler(OnChangeUnsharpFilterRadius);
                    menu.MenuItems.Add(radiusMenuItem);
                    MenuItem scaleMenuItem = new MenuItem(string.Format("Scale factor ({0})...", unsharpScaleFactor));
                    scaleMenuItem.Click += new EventHandler(OnChangeUnsharpScaleFactor);
                    menu.MenuItems.Add(scaleMenuItem);
                    MenuItem previewMenuItem = new MenuItem("Preview...");
                    // Preview needs a reference frame, so this item stays disabled until an input
                    // node is attached and its frame list has one.
                    previewMenuItem.Enabled = GetInputNode() is DataNode inputNode && inputNode.frameList.referenceFrame != null;
                    previewMenuItem.Click += new EventHandler(OnPreviewUnsharpMask);
                    menu.MenuItems.Add(previewMenuItem);
                    break;
                    }
                }

            return menu;
            }


        /// <summary>
        /// Opens the preview dialog on the input node with the current radius and scale. Only OK
        /// copies the dialog's values back and refilters, so Cancel leaves the node unchanged.
        /// </summary>
        private void OnPreviewUnsharpMask(object sender, EventArgs e)
            {
            UnsharpPreview unsharpPreview = new UnsharpPreview((DataNode)GetInputNode(), unsharpFilterRadius, unsharpScaleFactor);
            if (unsharpPreview.ShowDialog() == DialogResult.OK)
                {
                unsharpFilterRadius = unsharpPreview.filterWidth;
                unsharpScaleFactor = unsharpPreview.scaleFactor;
                Process(false);
                }
            }


        /// <summary>
        /// Each type selector switches filterType and calls Process(false). The parameters of the
        /// other types are left as they are.
        /// </summary>
        private void OnSelectGaussianOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.Gaussian;
            Process(false);
            }


        private void OnSelectHighPassOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.HighPass;
            Process(false);
            }


        private void OnSelectLaplacianOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.Laplacian;
            Process(false);
            }


        private void OnSelectLowPassOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.LowPass;
            Process(false);
            }


        private void OnSelectUnsharpMaskOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.UnsharpMask;
            Process(false);
            }


        private void OnSelectSharpenOption(object sender, EventArgs e)
            {
            filterType = FilterTypes.Sharpen;
            Process(false);
            }


        /// <summary>
        /// Every parameter handler follows the same steps: show a Dialog seeded with the current
        /// value, parse the reply, reject unparsable or out-of-range input with a message and no
        /// change, and otherwise store the value and refilter. Here the radius must be at least 0,
        /// so 0 is accepted.
        /// </summary>
        private void OnChangeGaussianFilterRadius(object sender, EventArgs e)
            {
            float newValue;
            Dialog sizeDialog = new Dialog("Filter", "Filter radius", gaussianFilterRadius.ToString());
            sizeDialog.ShowDialog();

            try
                {
                newValue = Convert.ToSingle(sizeDialog.Value);
                // This throw lands in the same catch as a parse failure, so both cases show the
                // same message.
                if (newValue < 0)
                    throw new ArgumentOutOfRangeException();
                }
            catch
                {
                MessageBox.Show("Illegal value: please specify a number no less than zero");
                return;
                }

            gaussianFilterRadius = newValue;
            Process(false);
            }


        /// <summary>
        /// Unlike the sharpen kernel, the high-pass kernel size must be at least 1.
        /// </summary>
        private void OnChangeHighPassKernelSize(object sender, EventArgs e)
            {
            int newValue;
            Dialog sizeDialog = new Dialog("Filter", "Kernel size", highPassKernelSize.ToString());
            sizeDialog.ShowDialog();

            try
                {
                newValue = Convert.ToInt32(sizeDialog.Value);
                if (newValue < 1)
                    throw new ArgumentOutOfRangeException();
                }
            catch
                {
                MessageBox.Show("Illegal value: please specify an integer greater than zero");
                return;
                }

            highPassKernelSize = newValue;
            Process(false);
            }


        /// <summary>
        /// Accepts 0 as a kernel size; only negative values are rejected.
        /// </summary>
        private void OnChangeSharpenKernelSize(object sender, EventArgs e)
            {
            int newValue;
            Dialog sizeDialog = new Dialog("Filter", "Kernel size", sharpenKernelSize.ToString());
            sizeDialog.ShowDialog();

            try
                {
                newValue = Convert.ToInt32(sizeDialog.Value);
                if (newValue < 0)
                    throw new ArgumentOutOfRangeException();
                }
            catch
                {
                MessageBox.Show("Illegal value: please specify an integer no less than zero");
                return;
                }

            sharpenKernelSize = newValue;
            Process(false);
            }


        /// <summary>
        /// The allowed range is 0 to unsharpFilterWidthMax (50), inclusive: 50 is accepted and 50.5
        /// is rejected.
        /// </summary>
        private void OnChangeUnsharpFilterRadius(object sender, EventArgs e)
            {
            float newValue;
            Dialog radiusDialog = new Dialog("Filter", "Filter radius", unsharpFilterRadius.ToString());
            radiusDialog.ShowDialog();

            try
                {
                newValue = Convert.ToSingle(radiusDialog.Value);
                if ((newValue < 0) || (newValue > unsharpFilterWidthMax))
                    throw new ArgumentOutOfRangeException();
                }
            catch
                {
                MessageBox.Show(string.Format("Illegal value: please specify a number in the range 0 to {0}", unsharpFilterWidthMax));
                return;
                }

            unsharpFilterRadius = newValue;
            Process(false);
            }


        /// <summary>
        /// The allowed range is 0 to unsharpScaleFactorMax (20), inclusive. A value of 0 makes
        /// DoUnsharpMask return the input values unchanged.
        /// </summary>
        private void OnChangeUnsharpScaleFactor(object sender, EventArgs e)
            {
            float newValue;
            Dialog scaleDialog = new Dialog("Filter", "Scale factor", unsharpScaleFactor.ToString());
            scaleDialog.ShowDialog();

            try
                {
                newValue = Convert.ToSingle(scaleDialog.Value);
                if ((newValue < 0) || (newValue > unsharpScaleFactorMax))
                    throw new ArgumentOutOfRangeException();
                }
            catch
                {
                MessageBox.Show(string.Format("Illegal value: please specify a number in the range 0 to {0}", unsharpScaleFactorMax));
                return;
                }

            unsharpScaleFactor = newValue;
            Process(false);
            }
        }
    }

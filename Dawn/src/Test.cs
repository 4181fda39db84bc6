/*
 * Flattens the first input frame by subtracting a recursively smoothed copy of it, then finds
 * blobs in the result against a threshold. It writes the blob measurements to blobs.txt on the
 * desktop and outputs the flattened image with a marker at each blob's centre of mass. The filter
 * width, threshold and sort order are fields set from the right-click menu, and each change reruns
 * Process, which then propagates downstream. flattenedImage is shared between Process and
 * CompareBlobs, so it must be assigned before the blobs are sorted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dawn
{
    class Test : ActionNode
    {
        /// <summary>
        /// Sets the order in which blobs appear in the file and the marker list. CompareBlobs turns
        /// the choice into an ascending comparison.
        /// </summary>
        enum SortSelection
        {
            SortByX,
            SortByY,
            SortByIntensity
        }

        /// <summary>
        /// Set on each Process run and read by CompareBlobs during the sort, where it is indexed at
        /// blob centres of mass. It also becomes the output frame's image.
        /// </summary>
        private Altevan.ImageObjects.Image flattenedImage;
        /// <summary>
        /// Passed as a float to RecursiveSpatialFilter. OnChangeFilterWidth only stores values
        /// strictly between -1.0 and +1.0.
        /// </summary>
        private double filterWidth = 0.97;
        /// <summary>
        /// Passed to Blobs.Analyse together with the flattened image.
        /// </summary>
        private double threshold = 45000.0;
        /// <summary>
        /// The default order. The matching menu item is shown checked.
        /// </summary>
        private SortSelection sortSelection =SortSelection.SortByIntensity;
        
        //************************************************************************************

        public Test(string label) : base(label, Properties.Resources.Test, 1)
        {
            // You must define the input and output nodes here

            inputNodeNames = new string[] { "Input frame" };
        }

        //************************************************************************************
        public Test(Node node) : this(node.Name)
        {
        }

        //************************************************************************************
        public Test() : this("Test")
        {
        }

        //************************************************************************************

        public override Node Clone()
        {
            return new Test(this);
        }

        //************************************************************************************
        private int CompareBlobs(Altevan.ImageObjects.Blob blob1, Altevan.ImageObjects.Blob blob2)
        {
            // Returns +1 when blob1 sorts after blob2, -1 when it sorts before, and 0 on a tie,
            // which gives ascending order. For example, with SortByX, centres at x=12.0 and x=7.5
            // give +1, so the blob at 7.5 is listed first. SortByIntensity compares flattened
            // pixel values at each centre of mass, so the dimmest blob comes first.
            int returnValue =0;

            switch (sortSelection)
            {
                case SortSelection.SortByX:
                    if (blob1.CentreOfMass.x > blob2.CentreOfMass.x)
                    {
                        returnValue = +1;
                    }
                    else if (blob2.CentreOfMass.x > blob1.CentreOfMass.x)
                    {
                        returnValue = -1;
                    }
                    else
                    {
                        returnValue = 0;
                    }
                    break;

                case SortSelection.SortByY:
                    if (blob1.CentreOfMass.y > blob2.CentreOfMass.y)
                    {
                        returnValue = +1;
                    }
                    else if (blob2.CentreOfMass.y > blob1.CentreOfMass.y)
                    {
                        returnValue = -1;
                    }
                    else
                    {
                        returnValue = 0;
                    }
                    break;


                case SortSelection.SortByIntensity:
                    if (flattenedImage[blob1.CentreOfMass] > flattenedImage[blob2.CentreOfMass])
                    {
                        returnValue = +1;
                    }
                    else if (flattenedImage[blob2.CentreOfMass] > flattenedImage[blob1.CentreOfMass])
                    {
                        returnValue = -1;
                    }
                    else
                    {
                        returnValue = 0;
                    }
                    break;

                default:
                    returnValue = 0;
                    break;
            }

            return returnValue;
        }

        //************************************************************************************
        public override void Process(bool replaceFrameList)
        {
            Invalidate();

            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            DataNode inputNode = GetInputNode(0) as DataNode;
            // With no input data node, or one holding no frames, the method returns before writing
            // the file or propagating.
            if ((inputNode == null) || (inputNode.frameList.Empty()))
            {
                return;
            }

            // Extra frames only raise a message; processing carries on with frame 0.
            if (inputNode.frameList.Count > 1)
            {
                inputNode.ShowErrorMessage("Too many input frames: only the first will be processed");
            }

            Frame inputFrame = inputNode.frameList[0];
            List<Frame> newFrames = new List<Frame>();
            newFrames.Clear();
            
            //
            // Flatten the image by subtracting a recursively smoothed copy of it
            //

            ActionNode.CreateImage(inputFrame.RetrieveRawImage(), Altevan.ImageObjects.PixelTypes.PixelFloat);

            // The smoothed image is a float image created from the raw frame and then filtered
            // from it with filterWidth. The subtraction gives flattened = raw - smoothed. For
            // example, a pixel of 50000 over a smoothed value of 3000 becomes 47000, which is
            // above the default threshold of 45000.
            Altevan.ImageObjects.Image smoothedImage = ActionNode.CreateImage(inputFrame.RetrieveRawImage(), Altevan.ImageObjects.PixelTypes.PixelFloat);
            smoothedImage.RecursiveSpatialFilter(inputFrame.RetrieveRawImage(), (float)filterWidth);

            flattenedImage = ActionNode.CreateImage(inputFrame.RetrieveRawImage(), Altevan.ImageObjects.PixelTypes.PixelFloat);

            flattenedImage.Subtract(inputFrame.RetrieveRawImage(), smoothedImage);

            Altevan.ImageObjects.Blobs blobs = new Altevan.ImageObjects.Blobs();
            blobs.Analyse(flattenedImage, threshold);
            // The file and the markers list the blobs in the order chosen from the menu.
            blobs.Sort(CompareBlobs);

            // CreateDirectory does nothing when the desktop folder already exists. The writer then
            // creates blobs.txt, or overwrites it, on every run.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "blobs.txt"));

            int countBlobs = 0;
            // The header and the rows share the same widths: 5 characters for the blob number and
            // 10 for each other column. The F format prints fixed-point numbers with the culture's
            // default number of decimals.
            sw.WriteLine("{0,5} {1,10} {2,10} {3,10} {4,10} {5,10} {6,10} {7,10} {8,10} {9,10} {10,10} {11,10} {12,10} {13,10} {14,10} {15,10} {16,10} {17,10} {18,10} {19,10}", "blob#", "Ref X", "Ref Y", "CofAreaX", "CofAreaY", "CofMassX", "CofMassY", "Min X", "Max X", "Min Y", "Max Y", "Area", "Circ", "FeretX", "FeretY", "Min Int", "Max Int", "Mean Int", "Int(Refxy)", "Int(CoMxy)");
            foreach (Altevan.ImageObjects.Blob blob in blobs)
            {
                // Each blob gets the flattened image as its intensity image before the WriteLine
                // below reads its intensity properties.
                blob.IntensityImage = flattenedImage;
                // countBlobs numbers the rows from 0 in sorted order. The last two columns sample
                // the flattened image at the reference position and at the centre of mass.
                sw.WriteLine("{0,5} {1,10:f} {2,10:F} {3,10:F} {4,10:F} {5,10:F} {6,10:F} {7,10:F} {8,10:F} {9,10:F} {10,10:F} {11,10:F} {12,10:F} {13,10:F} {14,10:F} {15,10:F} {16,10:F} {17,10:F} {18,10:F} {19,10:F}",
                                countBlobs,
                                blob.ReferencePosition.x,
                                blob.ReferencePosition.y,
                                blob.CentreOfArea.x,
                                blob.CentreOfArea.y,
                                blob.CentreOfMass.x,
                                blob.CentreOfMass.y,
                                blob.MinimumX,
                                blob.MaximumX,
                                blob.MinimumY,
                                blob.MaximumY,
                                blob.Area,
                                blob.Circularity,
                                blob.FeretX,
                                blob.FeretY,
                                blob.MinimumIntensity,
                                blob.MaximumIntensity,
                                blob.MeanIntensity,
                                flattenedImage[blob.ReferencePosition],
                                flattenedImage[blob.CentreOfMass]
                                );
                countBlobs++;
            }
            // The text file is closed once written, so a failure further on leaves it closed.
            sw.Close();


            //
            // Create an output frame and add it to the output frame list
            //
            {
                DataNode outputDataNode = OutputNode as DataNode;
                {
                    // The output frame copies the input frame but takes the flattened image. Its
                    // annotations are cleared first, so the only markers left are the ones added
                    // for this run's blobs.
                    Frame outputFrame = new Frame(inputFrame, outputDataNode.frameList, flattenedImage, inputFrame.name);
                    outputFrame.imageAnnotations.Clear();
                    foreach (Altevan.ImageObjects.Blob blob in blobs)
                    {
                        var imageMarker = new Dawn.ImageMarker(blob.CentreOfMass);
                        outputFrame.imageAnnotations.Add(imageMarker);
                    }
                    newFrames.Add(outputFrame);
                    // The one-frame list replaces the output node's data. Frame names then get the
                    // output node's name as prefix.
                    outputDataNode.frameList.SetData(newFrames);
                    outputDataNode.frameList.SetFrameNamesWithPrefix(outputDataNode.Name);
                }

                GlobalProperties.topLevelForm.flowDisplay.Refresh();
            }

            //
            // Call the next process in the chain
            //

            PropagateProcess(replaceFrameList);
        }

        //************************************************************************************
        public override ContextMenu RightClickMenu()
        {
            // The menu is built fresh rather than from base.RightClickMenu(), so it holds only
            // these five items. The check marks show sortSelection as it stands when the menu
            // opens.
            ContextMenu menu = new ContextMenu();

            MenuItem filterWidthMenuItem = new MenuItem("Filter width...");
            menu.MenuItems.Add(filterWidthMenuItem);
            filterWidthMenuItem.Click += new EventHandler(OnChangeFilterWidth);

            MenuItem thresholdMenuItem = new MenuItem("Threshold...");
            menu.MenuItems.Add(thresholdMenuItem);
            thresholdMenuItem.Click += new EventHandler(OnChangeThreshold);

            MenuItem sortByXMenuItem = new MenuItem("SortByX");
            sortByXMenuItem.Checked = sortSelection == SortSelection.SortByX;
            menu.MenuItems.Add(sortByXMenuItem);
            sortByXMenuItem.Click += new EventHandler(OnSelectSortByX);

            MenuItem sortByYMenuItem = new MenuItem("SortByY");
            sortByYMenuItem.Checked = sortSelection == SortSelection.SortByY;
            menu.MenuItems.Add(sortByYMenuItem);
            sortByYMenuItem.Click += new EventHandler(OnSelectSortByY);

            MenuItem sortByIntensityMenuItem = new MenuItem("SortByIntensity");
            sortByIntensityMenuItem.Checked = sortSelection == SortSelection.SortByIntensity;
            menu.MenuItems.Add(sortByIntensityMenuItem);
            sortByIntensityMenuItem.Click += new EventHandler(OnSelectSortByIntensity);
            return (menu);
        }

        //************************************************************************************
        private void OnSelectSortByX(object sender, EventArgs e)
        {
            // Each sort choice stores the order and reruns Process with replaceFrameList false.
            // That rewrites blobs.txt and the markers in the new order.
            sortSelection = SortSelection.SortByX;
            Process(replaceFrameList: false);
        }

        //************************************************************************************
        private void OnSelectSortByY(object sender, EventArgs e)
        {
            sortSelection = SortSelection.SortByY;
            Process(replaceFrameList: false);
        }

        //************************************************************************************
        private void OnSelectSortByIntensity(object sender, EventArgs e)
        {
            sortSelection = SortSelection.SortByIntensity;
            Process(replaceFrameList: false);
        }

        //************************************************************************************
        private void OnChangeFilterWidth(object sender, EventArgs e)
        {
            double value;
            Dialog dialog = new Dialog("Test", "Filter width (between -1.0 and +1.0)", filterWidth.ToString());
            dialog.ShowDialog();

            // A parse failure and a value whose absolute size is 1.0 or more both end in the
            // catch. For example, 0.97 is accepted, while 1.0 or -1.2 leave filterWidth unchanged
            // and nothing is reprocessed.
            try
            {
                value = Convert.ToDouble(dialog.Value);
                if (Math.Abs(value) >= 1.0)
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            catch
            {
                MessageBox.Show("Illegal value: please specify a number between -1.0 and +1.0 (exclusive)");
                return;
            }

            filterWidth = value;
            // The wait cursor covers the whole rerun, including downstream nodes reached through
            // PropagateProcess.
            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            Process(replaceFrameList: false);
            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();
        }

        //************************************************************************************
        private void OnChangeThreshold(object sender, EventArgs e)
        {
            double value;
            Dialog dialog = new Dialog("Test", "Blob threshold", threshold.ToString());
            dialog.ShowDialog();

            try
            {
                // Unlike the filter width, any number that parses is kept, including zero or a
                // negative value.
                value = Convert.ToDouble(dialog.Value);
            }
            catch
            {
                MessageBox.Show("Illegal value");
                return;
            }

            threshold = value;
            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            Process(replaceFrameList: false);
            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();
        }
    }
}

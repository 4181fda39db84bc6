using System;
using System.Drawing;
using System.Windows.Forms;
using ZedGraph;
using System.Collections.Generic;
using Altevan.ImageObjects;

using Image = Altevan.ImageObjects.Image;
using Point = System.Drawing.Point;



namespace Dawn
{
    /// <summary>
    /// Histogram panel whose draggable curve, minimum and maximum lines set rangeMin, rangeMax and
    /// logFactor. These build a 16384-entry lookup table from raw 14-bit counts to display values
    /// 0..255. The panel hides on a click elsewhere unless it is pinned.
    /// </summary>
    public class ScaleControl : System.Windows.Forms.Panel
    {
        private List<Color> colour = new List<Color> { Color.Red, Color.Green, Color.Blue };

        public ImageDisplayPanel parent { get; private set; }

        public double logFactor = defaultLogFactor;
        public double rangeMax = defaultRangeMax;    // 16383 is the max value we can use for this linear transform

        public const double defaultLogFactor = 0.27;
        public const double defaultRangeMin = 0;
        public const double defaultRangeMax = 16383; // 16383 is the max value we can use for this linear transform

        private PointD panOrigin = new PointD();
        private Point moveOrigin = new Point();

        /// <summary>
        /// binCount * binSize = 512 * 32 = 16384 = pixMax + 1, so the bins cover every 14-bit value
        /// once. Graph X is in bins and the ranges are in counts, hence the multiplications and
        /// divisions by binSize.
        /// </summary>
        private const int binCount = 512;
        private const int dMin = 0;
        private const int dMax = 255;
        private const int pixMax = 16383;
        private double defaultXAxisScaleMin, defaultXAxisScaleMax;
        /// <summary>
        /// One entry per 14-bit pixel value.
        /// </summary>
        private byte[] lookupTableArray = new byte[pixMax + 1];
        private bool pinned = false;
        private List<Button> colourButtons;
        private ZedGraphControl zedGraphControl;
        private CurveItem draggingLine = null;
        private CurveList draggableLines;
        private LineItem curveLine;
        private LineItem minLine;    // minimum pixel in the range
        private LineItem maxLine;    // maximum pixel in the range
        private StickItem[] histGraph = new StickItem[3];
        private int xSize;                // Size of the displayed image in pixels.
        private int ySize;                // Size of the displayed image in pixels.
        private int binSize;              // the ADU count represented by each histogram bin
        private double rawPixelMin;       // minimum ADU count in the current frame
        private double rawPixelMax;       // maximum ADU count in the current frame
        /// <summary>
        /// Measured in raw counts, not bins.
        /// </summary>
        public double rangeMin = defaultRangeMin;   // minimum pixel and zero point on lookup table
        private Image rangedImage;        // scaled image
        public Image lookupTableImage; // image containing lookup table
        private int[] colourOrder = { 0, 1, 2 };

        private bool alternator;
        private double graphX;   // last horizontal mouse location
        private double scaleXMin, scaleXMax; //the last minimum and maximum horizontal axis value

        private GraphPane graphPane;

        public ScaleControl()
        {
            InitializeComponent();
            lookupTableImage = new Image();
            // 16384 by 1 with one band, holding the table that ApplyMap reads.
            lookupTableImage.Create(pixMax+1, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
            SetSize();
            Visible = false;
        }

        private void InitializeColourButtons()
        {
            colourButtons = new List<Button>();
            for (int i = 0; i < 3; ++i)
            {
                Button b = new Button();
                b.BackColor = colour[i];
                b.Size = new Size(17,17);
                b.Location = new Point(6 + 17*i, 3);
                b.MouseEnter += OnEnterControlButton;
                b.Click += OnClickControlButton;
                colourButtons.Add(b);
                Controls.Add(b);
            }
        }
        private void VisiblizeColourButtons()
        {
            foreach (Button b in colourButtons)
            {
                // The buttons show only for multi-band images.
                b.Visible = parent.rawImage.SizeB > 1;
            }
        }
        /// <summary>
        /// Only stores the values; nothing is recomputed until RescaleImage or
        /// CalculateMappingCurves runs.
        /// </summary>
        public void SetScaleParameters(double rangeMin, double rangeMax, double logFactor) {
            this.rangeMin = rangeMin;
            this.rangeMax = rangeMax;
            this.logFactor = logFactor;
        }
        public void SetParent(ImageDisplayPanel parent)
        {
            this.parent = parent;
            // CreateGraph reads parent.frame and parent.rawImage, so both must be loaded first.
            CreateGraph();
        }
        /// <summary>
        /// Brings the band of the clicked colour button to the front of the
        /// histogram drawing order.
        /// </summary>
        private void OnClickControlButton(object sender, System.EventArgs e)
        {
            int oldOrder = colourOrder[0];
            // The buttons were given colour[i] as their back colour, so IndexOf maps a button back
            // to its band.
            int newOrder = colour.IndexOf(((Button)sender).BackColor);
            if (newOrder != oldOrder)
            {
                colourOrder[0] = newOrder;
                colourOrder[1] = oldOrder;
                // Indices 0, 1 and 2 add up to 3, so this is the band that is neither the new
                // front nor the old front. For example, new 2 and old 0 give the order {2, 0, 1}.
                colourOrder[2] = 3 - newOrder - oldOrder;

                LoadRangedImage(rangedImage);
            }
        }
        private void ShowColourButtons(bool visible)
        {
            foreach (Button b in colourButtons)
            {
                b.Visible = visible;
            }
        }

        private void InitializeComponent()
        {
            this.Name = "ScaleControl";
            Text = "Display Scale";
            this.Dock = System.Windows.Forms.DockStyle.None;
            this.BorderStyle = BorderStyle.FixedSingle;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.ContainerControl, true);
            SuspendLayout();

            InitializeColourButtons();
            InitializeZedGraphControl();
            ClientSize = zedGraphControl.Size;
            ResumeLayout(false);
        }


        private void InitializeZedGraphControl()
        {
            zedGraphControl = new ZedGraphControl();
            zedGraphControl.Dock = DockStyle.Fill;
            zedGraphControl.Location = new System.Drawing.Point(0, 0);
            zedGraphControl.Name = "zedGraphControl1";
            zedGraphControl.ScrollGrace = 0;
            zedGraphControl.ScrollMaxX = 0;
            zedGraphControl.ScrollMaxY = 0;
            zedGraphControl.ScrollMaxY2 = 0;

            zedGraphControl.ScrollMinX = 0;
            zedGraphControl.ScrollMinY = 0;
            zedGraphControl.ScrollMinY2 = 0;
            zedGraphControl.Size = new System.Drawing.Size(360, 120);
            zedGraphControl.TabIndex = 0;
            zedGraphControl.MouseDownEvent += new ZedGraphControl.ZedMouseEventHandler(OnMouseDown);
            zedGraphControl.MouseUpEvent += new ZedGraphControl.ZedMouseEventHandler(OnMouseUp);
            zedGraphControl.MouseMoveEvent += new ZedGraphControl.ZedMouseEventHandler(OnMouseMove);
            zedGraphControl.ContextMenuBuilder += new ZedGraphControl.ContextMenuBuilderEventHandler(OnPreparingContextMenu);
            zedGraphControl.ZoomEvent += new ZedGraphControl.ZoomEventHandler(OnZoom);
            zedGraphControl.KeyDown += zedGraphControl_KeyDown;
            zedGraphControl.IsEnableVZoom = false;
            zedGraphControl.IsShowHScrollBar = false;
            zedGraphControl.IsAutoScrollRange = false;
            zedGraphControl.ScrollGrace = 0;
            zedGraphControl.IsEnableHPan = false;
            zedGraphControl.IsZoomOnMouseCenter = false;
            Controls.Add(zedGraphControl);

        }

        private void ScaleControl_Resize(object sender, System.EventArgs e)
        {
            SetSize();
        }

        private void SetSize()
        {
            // Leaves a 20-pixel inset on every side.
            zedGraphControl.Location = new Point(20, 20);
            zedGraphControl.Size = new Size(ClientRectangle.Width - 40, ClientRectangle.Height - 40);
        }

        public void Close()
        {
            pinned = false;
            Visible = false;
        }

        public void Pin()
        {
            pinned = true;
        }

        public void OnClickElsewhere()
        {
            // Stays open only after Pin; Close clears the pin.
            Visible = pinned;
        }


        /// <summary>
        /// Kludge. Without this, leaving the Panel is interpreted as 
        /// an invitation to close, and the cursor can't come into the
        /// control button.
        /// </summary>
        private void OnEnterControlButton(object sender, System.EventArgs e)
        {
            Cursor = Cursors.Default;
        }

        private void zedGraphControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.I)
            {
                // A fraction below 1 narrows the axis range, zooming in by 1/21; 21/20 widens it
                // by 5%.
                zedGraphControl.ZoomPane(zedGraphControl.GraphPane, 20 / 21.0, new PointF(0, 0), false);
            }
            else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.O)
            {
                zedGraphControl.ZoomPane(zedGraphControl.GraphPane, 21 / 20.0, new PointF(0, 0), false);
            }
        }

        private void OnZoom(ZedGraphControl sender, ZoomState oldState, ZoomState newState)
        {
        }


        public void RescaleImage(double rangeMin, double rangeMax, double logFactor)
        {
            this.rangeMin = rangeMin;
            this.rangeMax = rangeMax;
            this.logFactor = logFactor;
            RescaleImage();
        }


        public void RescaleImage()
        {
            // Calculate the mapping curves.
            CalculateMappingCurves();
            zedGraphControl.Invalidate();
            // If we are redrawing lots of times because of a dynamic
            // drag, we want to alternate between the parent display repainting
            // itself, and the ImageDisplayPanel redrawing itself. .Refresh() forces
            // an immediate redraw - this allows us to see the changes.
            // Otherwise, the changes are seen only on, say, the completion of a drag.
            if (alternator)
                zedGraphControl.Refresh();

            // Adjust the the top axis so that it represents the raw counts.
            // Adjust the lower axis so that it represents the scaled (but not yet lookup-mapped) counts.
            zedGraphControl.GraphPane.X2Axis.Scale.Min = zedGraphControl.GraphPane.XAxis.Scale.Min * binSize;
            zedGraphControl.GraphPane.X2Axis.Scale.Max = zedGraphControl.GraphPane.XAxis.Scale.Max * binSize;
            zedGraphControl.GraphPane.X2Axis.Scale.Min =
                rawPixelMin + (rawPixelMax - rawPixelMin) * zedGraphControl.GraphPane.XAxis.Scale.Min / binCount;
            // I calculate the right X2 coordinate to use, rather than just log transforming the X coordinate,
            // because this way, I can be sure that the pixels contributing to the graph totals are exactly
            // the expected number, and I get no rounding errors.
            zedGraphControl.GraphPane.X2Axis.Scale.Max =
                rawPixelMax +
                (rawPixelMax * (zedGraphControl.GraphPane.XAxis.Scale.Max - binCount) / binCount); // IS X2!!!!!!
            zedGraphControl.GraphPane.X2Axis.Scale.Max =
                rawPixelMin +
                (rawPixelMax - rawPixelMin) * zedGraphControl.GraphPane.XAxis.Scale.Max / binCount;

            // Applies the table that CalculateMappingCurves built at the top of this method, so
            // that call must come first.
            RemapDisplayedImage();

            // Each repaint is interleaved with one of either the parent repainting
            // or the ImageDisplayPanel repainting, and this causes
            // annoying flicker. Only update the display every 2nd time.
            if (alternator = !alternator)
                parent.display.Update();

            // Also adjust the range of the display control, if any changes were made.
            parent.display.RangeMinimum = dMin;
            // The image is already mapped to 0..255 by the lookup table, so the display range
            // stays fixed.
            parent.display.RangeMaximum = dMax;

            // Remember the values. 
            parent.parentImageDisplayTab.rangeMin = rangeMin;
            // Stored on the tab so it keeps the scale; the frame and the other tabs get it from
            // PropagateScale.
            parent.parentImageDisplayTab.rangeMax = rangeMax;
            parent.parentImageDisplayTab.logFactor = logFactor;
        }

        private void RemapDisplayedImage()
        {
            parent.scaledImage.ApplyMap(rangedImage, lookupTableImage, 0, pixMax);
            parent.ReloadScaledImage(parent.scaledImage);
        }


        /// <summary>
        /// Creates a PointPairList which, when plotted, will produce a histogram
        /// of the given band of the given image.
        /// </summary>
        /// <returns>
        /// The PointPairList representing the histogram.
        /// </returns>
        /// <param name='band'>
        /// The index of the band to be histogrammed. 
        /// </param>
        private PointPairList CalculateHistogramPoints(int band)
        {
            Altevan.ImageObjects.Point imagePoint = new Altevan.ImageObjects.Point(0, 0, 0, 0, band);
            // The band's ROI is cleared again before returning, because the other calls here read
            // whole images.
            rangedImage.SetROICuboid(imagePoint, 0, 0, 0, 0, 1);
            parent.rawImage.SetROICuboid(imagePoint, 0, 0, 0, 0, 1);

            ushort[,] scaleImageArray = new ushort[ySize, xSize];
            rangedImage.GetPixels(0, 0, 0, 0, band, scaleImageArray);
            double bandMin, bandMax;
            parent.rawImage.PixelRange(out bandMin, out bandMax);
            // Min and Max accumulate over the bands of one LoadRangedImage call, which seeds them
            // with 65536 and 0 first.
            rawPixelMin = Math.Min(rawPixelMin, bandMin);
            rawPixelMax = Math.Max(rawPixelMax, bandMax);

            // Number of raw counts covered by each histogram bin.
            binSize = 32;
            int[] binCounts = new int[binCount];
            // Fill in the bins.
            foreach (ushort pixel in scaleImageArray)
            {
                // 512 bins of 32 counts cover 0 to 16383, so a ranged pixel above 16383 would
                // index past the last bin and throw.
                binCounts[pixel / binSize]++;
            }

            // Put binned count for counts from 0 through 16383 into the list.
            PointPairList pointList = new PointPairList();
            for (int i = 0; i < binCount; ++i)
            {
                pointList.Add(i, binCounts[i]);
            }
            rangedImage.SetROINone();
            parent.rawImage.SetROINone();

            return pointList;
        }


        public void LoadRangedImage(Image rangedImage)
        {
            this.rangedImage = rangedImage;
            PointPairList[] pointList = new PointPairList[parent.rawImage.SizeB];
            rawPixelMin = 65536;
            rawPixelMax = 0;
            for (int band = 0; band < parent.rawImage.SizeB; ++band)
                pointList[band] = CalculateHistogramPoints(band);

            if (parent.rawImage.SizeB == 1)
            {
                // Sticks are kept and refilled so that repeated reloads do not add curves to the
                // pane. CreateGraph nulls them after clearing the pane so that they are added
                // again.
                if (histGraph[0] == null)
                    histGraph[0] = graphPane.AddStick("", pointList[0], Color.Gray);
                else
                {
                    histGraph[0].Points = pointList[0];
                    histGraph[0].Color = Color.Gray;
                }
            }
            else
            {
                // More than one band is taken as exactly three: the loop reads pointList[0..2] and
                // three colours.
                for (int orderIndex = 0; orderIndex < 3; ++orderIndex)
                {
                    int colourIndex = colourOrder[orderIndex];
                    if (histGraph[orderIndex] == null)
                        histGraph[orderIndex] =
                            graphPane.AddStick("", pointList[colourIndex], colour[colourIndex]);
                    else
                    {
                        histGraph[orderIndex].Points = pointList[colourIndex];
                        histGraph[orderIndex].Color = colour[colourIndex];
                    }
                    histGraph[orderIndex].Line.Width = 2;
                }
            }
            zedGraphControl.Invalidate();
            zedGraphControl.Refresh();
        }

        /// <summary>
        /// Creates the histogram graph of the current image.
        /// </summary>
        private void CreateGraph()
        {
            VisiblizeColourButtons();
            rangeMin = parent.frame.scaleInfo.rangeMin;
            rangeMax = parent.frame.scaleInfo.rangeMax;
            logFactor = parent.frame.scaleInfo.logFactor;
            xSize = parent.rawImage.SizeX;
            ySize = parent.rawImage.SizeY;
            rangedImage = parent.frame.GetRangedImage();

            ushort[,,,,] imageData = new ushort[parent.rawImage.SizeB, 1, 1, ySize, xSize];
            rangedImage.GetPixels(imageData);
            parent.rawImage.PixelRange(out rawPixelMin, out rawPixelMax);
            double rawRange = rawPixelMax - rawPixelMin;


            // Set up the main pane
            graphPane = zedGraphControl.GraphPane;
            graphPane.CurveList.Clear();

            // Fill in the GraphPane basic features
            graphPane.Title.Text = "";

            // Remove white space around graph, on the left and right sides
            Margin margin = graphPane.Margin;
            // The 60-pixel top margin holds the colour buttons and the strip where a press moves
            // the panel.
            margin.Top = 60;
            margin.Bottom = margin.Left = margin.Right = 20;
            graphPane.Margin = margin;

            // fill in chart background with gradient
            graphPane.Chart.Fill = new Fill(Color.White, Color.LightGray, 45.0f);

            // Set up minimum and maximum range lines
            Color lineColour = Color.Black;
            // curveLine, minLine and maxLine go first into the cleared list so that they are
            // CurveList[0..2], which OnMouseMove relies on. They use Y2, scaled 0..dMax, while the
            // histogram uses the log Y axis.
            curveLine = graphPane.AddCurve(
                "",
                null,
                lineColour,
                SymbolType.None);
            curveLine.IsY2Axis = true;

            minLine = graphPane.AddCurve(
                "",
                null,
                lineColour,
                SymbolType.None);
            minLine.IsY2Axis = true;

            maxLine = graphPane.AddCurve(
                "",
                null,
                lineColour,
                SymbolType.None);
            maxLine.IsY2Axis = true;

            // The old sticks went with CurveList.Clear above. Nulling makes LoadRangedImage add
            // new ones rather than refill detached items.
            for (int i = 0; i < 3; ++i)
                histGraph[i] = null;
            // Sets binSize and the raw pixel range, which CalculateMappingCurves and the axis
            // setup below depend on.
            LoadRangedImage(rangedImage);

            // Do all the things it takes to draw the graph. Should be last.
            CalculateMappingCurves();

            draggableLines = new CurveList();
            draggableLines.Add(curveLine);
            draggableLines.Add(minLine);
            draggableLines.Add(maxLine);

            zedGraphControl.AxisChange();

            // expand top axis margin so it aligns with low axis margin
            graphPane.XAxis.IsVisible = false;
            graphPane.XAxis.MajorGrid.IsVisible = false;
            graphPane.XAxis.MinorGrid.IsVisible = false;
            graphPane.XAxis.MajorTic.IsOpposite = false;
            graphPane.XAxis.MinorTic.IsOpposite = false;
            graphPane.X2Axis.IsVisible = true;
            graphPane.X2Axis.Scale.IsVisible = false;
            graphPane.X2Axis.Title.IsVisible = false;
            graphPane.X2Axis.MajorGrid.IsVisible = true;
            graphPane.X2Axis.MinorGrid.IsVisible = true;
            graphPane.X2Axis.MajorTic.IsOpposite = false;
            graphPane.X2Axis.MinorTic.IsOpposite = false;


            // Across the entire unzoomed range, the histogram is offset
            // from the lookup table curve. Shift it back to the center.
            if (graphPane.XAxis.Scale.Min == 0)
            {
                // Centres the autoscaled bin range on the 512 bins. For example, 0..600 shifts by
                // -44 to -44..556.
                double shift = (binCount - graphPane.XAxis.Scale.Max)/2;
                graphPane.XAxis.Scale.Min += shift;
                graphPane.XAxis.Scale.Max += shift;
            }

            //min and max values of x axis
            scaleXMin = graphPane.XAxis.Scale.Min;
            scaleXMax = graphPane.XAxis.Scale.Max;
            
            // Kept for RestoreDefaultMapping.
            defaultXAxisScaleMin = graphPane.XAxis.Scale.Min;
            defaultXAxisScaleMax = graphPane.XAxis.Scale.Max;

            // Adjust scale of low axis so the transform is correct
            double xScaleRange = graphPane.XAxis.Scale.Max - graphPane.XAxis.Scale.Min;
            // The top axis spans as many raw counts as the visible bins cover. For example,
            // rawPixelMin 0, rawPixelMax 1024 and X -44..556 give 600 * 1024 / 512 = 1200 counts,
            // starting at -88.
            double x2ScaleRange = xScaleRange * rawRange / binCount;
            graphPane.X2Axis.Scale.Min =
                rawPixelMin + graphPane.XAxis.Scale.Min * x2ScaleRange / xScaleRange;
            graphPane.X2Axis.Scale.Max = graphPane.X2Axis.Scale.Min + x2ScaleRange;

            zedGraphControl.AxisChange();

            graphPane.YAxis.IsVisible = false;
            graphPane.YAxis.Type = AxisType.Log;
            graphPane.Y2Axis.Scale.Min = dMin;
            graphPane.Y2Axis.Scale.Max = dMax; // Max value the display can handle.
        }

        /// <summary>
        /// Creates the histogram graph of a single band of the current image.
        /// </summary>
        private void OldCreateGraph(int bandIndex)
        {
            ShowColourButtons(parent.frame.bSize > 1);
            rangeMin = parent.frame.scaleInfo.rangeMin;
            rangeMax = parent.frame.scaleInfo.rangeMax;
            logFactor = parent.frame.scaleInfo.logFactor;
            xSize = parent.rawImage.SizeX;
            ySize = parent.rawImage.SizeY;
            Altevan.ImageObjects.Point bandPoint = new Altevan.ImageObjects.Point(0, 0, 0, 0, bandIndex);
            rangedImage = parent.frame.GetRangedImage();
            rangedImage.SetROINone();
            ushort[,] scaleImageArray = new ushort[ySize, xSize];
            rangedImage.GetPixels(bandPoint, scaleImageArray);
            parent.rawImage.SetROICuboid(bandPoint, 0, 0, 0, 0, 1);
            parent.rawImage.PixelRangeWithinROI(out rawPixelMin, out rawPixelMax);
            parent.rawImage.SetROINone();
            double rawRange = rawPixelMax - rawPixelMin;

            // Fill in the bins.
            binSize = 32;
            int[] binCounts = new int[binCount];
            foreach (ushort pixel in scaleImageArray)
                binCounts[pixel / binSize]++;

            PointPairList pointList = new PointPairList();
            for (int i = 0; i < binCount; ++i)
                pointList.Add(i, binCounts[i]);

            // Set up the main pane
            GraphPane pane = zedGraphControl.GraphPane;
            pane.CurveList.Clear();
            pane.Title.Text = "";

            Margin margin = pane.Margin;
            margin.Top = 60;
            margin.Bottom = margin.Left = margin.Right = 20;
            pane.Margin = margin;

            pane.Chart.Fill = new Fill(Color.White, Color.LightGray, 45.0f);

            // Set up minimum and maximum range lines in the colour of the band
            Color lineColour = parent.frame.bSize == 1 ? Color.Black : colour[bandIndex];
            curveLine = pane.AddCurve("", null, lineColour, SymbolType.None);
            curveLine.IsY2Axis = true;
            minLine = pane.AddCurve("", null, lineColour, SymbolType.None);
            minLine.IsY2Axis = true;
            maxLine = pane.AddCurve("", null, lineColour, SymbolType.None);
            maxLine.IsY2Axis = true;

            CalculateMappingCurves();

            draggableLines = new CurveList();
            draggableLines.Add(curveLine);
            draggableLines.Add(minLine);
            draggableLines.Add(maxLine);

            zedGraphControl.AxisChange();

            StickItem histogram = pane.AddStick("", pointList, Color.DarkGray);
            histogram.Line.Width = 2;

            zedGraphControl.AxisChange();

            pane.XAxis.IsVisible = false;
            pane.XAxis.MajorGrid.IsVisible = false;
            pane.XAxis.MinorGrid.IsVisible = false;
            pane.XAxis.MajorTic.IsOpposite = false;
            pane.XAxis.MinorTic.IsOpposite = false;
            pane.X2Axis.IsVisible = true;
            pane.X2Axis.Scale.IsVisible = false;
            pane.X2Axis.Title.IsVisible = false;
            pane.X2Axis.MajorGrid.IsVisible = true;
            pane.X2Axis.MinorGrid.IsVisible = true;
            pane.X2Axis.MajorTic.IsOpposite = false;
            pane.X2Axis.MinorTic.IsOpposite = false;

            if (pane.XAxis.Scale.Min == 0)
            {
                double shift = (binCount - pane.XAxis.Scale.Max) / 2;
                pane.XAxis.Scale.Min += shift;
                pane.XAxis.Scale.Max += shift;
            }

            scaleXMin = pane.XAxis.Scale.Min;
            scaleXMax = pane.XAxis.Scale.Max;

            defaultXAxisScaleMin = pane.XAxis.Scale.Min;
            defaultXAxisScaleMax = pane.XAxis.Scale.Max;

            double xScaleRange = pane.XAxis.Scale.Max - pane.XAxis.Scale.Min;
            double x2ScaleRange = xScaleRange * rawRange / binCount;
            pane.X2Axis.Scale.Min =
                rawPixelMin + pane.XAxis.Scale.Min * x2ScaleRange / xScaleRange;
            pane.X2Axis.Scale.Max = pane.X2Axis.Scale.Min + x2ScaleRange;

            zedGraphControl.AxisChange();

            pane.YAxis.IsVisible = false;
            pane.YAxis.Type = AxisType.Log;
            pane.Y2Axis.Scale.Min = dMin;
            pane.Y2Axis.Scale.Max = dMax;
        }

        private bool OnMouseDown(ZedGraphControl sender, MouseEventArgs e)
        {
            // Determine whether the user has done some action like preparing to drag a line.
            if (e.Button == MouseButtons.Left)
            {
                // Holding down the left mouse button.
                PointF mousePt = new PointF(e.X, e.Y);
                double x, y, y2;
                sender.GraphPane.ReverseTransform(mousePt, out graphX, out x, out y, out y2);
                PointD graphPoint = new PointD(graphX, y2);
                CurveItem nearestCurve;
                int index;
                // Only the three draggable lines are searched, so a press on a histogram stick
                // starts a pan or a panel move.
                if (sender.GraphPane.FindNearestPoint(e.Location, draggableLines, out nearestCurve, out index))
                {
                    // Drag the boundary.
                    draggingLine = nearestCurve;
                }
                else
                {
                    // They're holding the mouse down while moving the image around in the graph,
                    // or possibly dragging the whole control around.
                    panOrigin = graphPoint;
                    // Taken in the parent's coordinates (e.X plus Location), because e.X alone is
                    // relative to this panel, which itself moves during the drag.
                    moveOrigin = new Point(e.X + Location.X, e.Y + Location.Y);
                }
                sender.Invalidate();
            }
            // Returning true tells ZedGraph the event is handled, so its own pan, zoom and
            // selection do not act on it.
            return true;
        }


        private void PropagateScale()
        {
            ScaleInfo newScale = new ScaleInfo(rangeMin, rangeMax, logFactor);
            // The new ScaleInfo goes to every tab and becomes the frame's scale, so other views
            // remap with it.
            parent.parentImageDisplay.SetScaleInAllTabs(parent.parentImageDisplayTab, newScale);
            parent.frame.scaleInfo = newScale;
        }

        private bool OnMouseUp(ZedGraphControl sender, MouseEventArgs e)
        {
            // The scale is shared only after a line was dragged; a pan or panel move leaves it
            // unchanged.
            if (draggingLine != null)
                PropagateScale();
            parent.frame.StoreScaledImage(parent.scaledImage);
            draggingLine = null;
            sender.Invalidate();
            return true;
        }

        private bool OnMouseMove(ZedGraphControl sender, MouseEventArgs e)
        {
            // Save the mouse location
            PointF mousePt = new PointF(e.X, e.Y);
            // Convert the mouse location to X, Y values
            double x, y, y2;
            sender.GraphPane.ReverseTransform(mousePt, out graphX, out x, out y, out y2);
            // Clamping to the visible X range keeps a dragged line or curve point on screen.
            graphX = Math.Max(graphX, graphPane.XAxis.Scale.Min);
            graphX = Math.Min(graphX, graphPane.XAxis.Scale.Max);
            if (e.Button == MouseButtons.None)
            {
                // Not dragging at all

                // Turn into an appropriate cursor polydragon.
                CurveItem nearestCurve;
                int index;
                // CurveList[0], [1] and [2] are curveLine, minLine and maxLine only because
                // CreateGraph adds them to a cleared list before any histogram stick. Adding a
                // curve ahead of them there changes which cursor each hover gets.
                if (sender.GraphPane.FindNearestPoint(e.Location, sender.GraphPane.CurveList[0], out nearestCurve, out index))
                    // The nearest curve is the log curve.
                    Cursor = Cursors.NoMove2D;
                else if (
                    sender.GraphPane.FindNearestPoint(e.Location, sender.GraphPane.CurveList[1], out nearestCurve, out index) ||
                    sender.GraphPane.FindNearestPoint(e.Location, sender.GraphPane.CurveList[2], out nearestCurve, out index))
                    Cursor = Cursors.NoMoveHoriz;
                else if (y < graphPane.YAxis.Scale.Max)
                    Cursor = new Cursor(GetType(), "hmove.cur");
                else
                    Cursor = new Cursor(GetType(), "move_r.cur");

                // No further drag handling
                return true;
            }

            if (e.Button == MouseButtons.Left)
            {
                // Dragging - at least when the mouse is on the image.

                if (draggingLine == null)
                {
                    // panOrigin.Y is the Y2 value at the press. At or above the Y2 maximum the
                    // press was in the top margin, so the drag moves the panel instead of panning.
                    if (panOrigin.Y < graphPane.Y2Axis.Scale.Max)
                    {
                        // Not dragging a control point either. 
                        // Drag the mouse location to the starting location of the drag,
                        // calculate the amount to move by,
                        // and move the whole image by that far.
                        double xMoveBy = panOrigin.X - graphX;
                        // Shifting both ends by the gap puts panOrigin back under the cursor,
                        // which is why panOrigin is kept rather than reset on each move.
                        graphPane.XAxis.Scale.Min += xMoveBy;
                        graphPane.XAxis.Scale.Max += xMoveBy;
                        sender.Invalidate();
                    }
                    else
                    {
                        // Check whether the mouse has actually moved,
                        // since for some reason, this function also sets
                        // off when there's a mouseclick, even if the 
                        // mouse doesn't move. This is annoying, because
                        // it means you can't click on the control button
                        // at the corner of this control.
                        Point newMoveOrigin = new Point(e.X + Location.X, e.Y + Location.Y);
                        if (newMoveOrigin != moveOrigin)
                        {
                            Location = new Point(
                                Location.X + newMoveOrigin.X - moveOrigin.X,
                                Location.Y + newMoveOrigin.Y - moveOrigin.Y);
                            moveOrigin = newMoveOrigin;
                            parent.Refresh();
                        }
                    }
                    return true;
                }

                double dVal;
                double pVal;
                if (draggingLine == curveLine)
                {
                    dVal = y2;
                    dVal = Math.Max(dVal, 0);
                    dVal = Math.Min(dVal, dMax);
                    // Converts the cursor from bins back to raw counts; SolveForLogFactor then
                    // picks the factor whose curve passes through the cursor.
                    pVal = graphX * binSize;
                    pVal = Math.Max(pVal, 0);
                    pVal = Math.Min(pVal, defaultRangeMax);
                    // Outside 0 < dVal < dMax and rangeMin + 1 < pVal < rangeMax no finite positive
                    // factor passes through the cursor, and the curve keeps the last one.
                    double factor = SolveForLogFactor(dVal, pVal);
                    if (factor > 0 && !double.IsInfinity(factor))
                        logFactor = factor;
                }
                else if (draggingLine == minLine)
                {
                    rangeMin = Math.Max(graphX * binSize, 0);
                    // Keeps at least one count between rangeMin and rangeMax, so the range stays
                    // at least 1 and ln(range) in the reverse transform is never negative.
                    rangeMin = Math.Min(rangeMin, rangeMax - 1);
                }
                else if (draggingLine == maxLine)
                {
                    rangeMax = Math.Min(graphX * binSize, defaultRangeMax);
                    // The same one-count gap, kept from the maximum side.
                    rangeMax = Math.Max(rangeMax, rangeMin+1);
                }
                RescaleImage(rangeMin, rangeMax, logFactor);
                
                return true;
            }
            return true;
        }

        // Converts a 14-bit-valued pixel to the 8-bit (0..255) scale using
        // a gammalog transform.
        private byte QuasiGammalogTransform(ushort pVal, double pMin, double pRange)
        {
            // pVal at or below pMin takes the log of zero or of a negative number. pVal above pMin
            // + pRange gives a ratio above 1 and a result beyond the byte range.
            byte b = 
                (byte)
                (255 * 
                 Math.Pow(
                     (Math.Log((pVal - pMin)) / Math.Log(pRange)),
                     1/logFactor));
            return b;
        }
        /// <summary>
        /// Inverse of QuasiGammalogTransform: the pixel value whose display value is dVal. The cast
        /// truncates toward zero, so a limit of 8.79 becomes 8.
        /// </summary>
        private static ushort ReverseQuasiGammalogTransform(int dVal, double pMin, double pRange, double logFactor)
        {
            ushort s = 
                (ushort)
                (Math.Exp(Math.Pow((double)dVal / 255.0, logFactor) * Math.Log(pRange)) + pMin);
            return s;
        }

      /// <summary>
      /// Solves pVal = exp((dVal / 255)^a * ln R) + rangeMin for a, with R = rangeMax - rangeMin,
      /// so the reverse transform passes through the dragged point. The factor is finite and
      /// positive when 0 &lt; dVal &lt; dMax and rangeMin + 1 &lt; pVal &lt; rangeMax. For example,
      /// with a range of 0..16383, dVal 128 and pVal 1000 give ln(6.908 / 9.704) / ln(128 / 255) =
      /// -0.340 / -0.689 ≈ 0.49.
      /// </summary>
      private double SolveForQuasiGammalogFactor(double dVal, double pVal)
        {
            double a = Math.Log(
                Math.Log(pVal - rangeMin) /
                Math.Log(rangeMax - rangeMin)) /
                (Math.Log(dVal) - Math.Log(dMax));
            return a;
        }
        private byte GammaTransform(ushort pVal, double pMin, double pRange)
        {
            byte b =
                (byte)
                (255 *
                 Math.Pow(
                     (pVal - pMin) / pRange,
                     1/ logFactor));
            return b;
        }
        private ushort ReverseGammaTransform(int dVal, double pMin, double pRange)
        {
            ushort s =
                (ushort)
                ((Math.Pow((double)dVal / 255.0, logFactor) * (pRange) + pMin));
            return s;
        }

        /// <summary>
        /// Solves pVal = (dVal / 255)^a * R + rangeMin for a, the plain power-law counterpart.
        /// </summary>
        private double SolveForGammaFactor(double dVal, double pVal)
        {
            double a = (Math.Log(pVal - rangeMin) - Math.Log(rangeMax - rangeMin)) /
                (Math.Log(dVal) - Math.Log(dMax));
            return a;
        }
 
        /// <summary>
        /// SolveForLogFactor and ReverseTransform choose the transform family. Change them
        /// together, or the factor found by a drag will not fit the curve and the tables built from
        /// it.
        /// </summary>
        double SolveForLogFactor(double dVal, double pVal)
        {
            return SolveForQuasiGammalogFactor(dVal, pVal);
        }
        /// <summary>
        /// Static, so the static remap methods build the same table as the panel does.
        /// </summary>
        static ushort ReverseTransform(int dVal, double pMin, double pRange, double logFactor)
        {
            return ReverseQuasiGammalogTransform(dVal, pMin, pRange, logFactor);
        }
        /// <summary>
        /// Precalculates the mapping between pixel value and display value,
        /// fills the lookup table image and rebuilds the curve, minimum and
        /// maximum lines of the graph.
        /// </summary>
        private void CalculateMappingCurves()
        {
            curveLine.Clear();
            minLine.Clear();
            maxLine.Clear();

            // The transform toward dMax is very slow
            // because log of small numbers is already near max
            // so its a lot of work to give values above dMax to dMax.
            // Combine that with lots more values between dMax and 16,383
            // and its not efficient to ask what each pixel value maps to.

            // Rather, use the inverse function to ask what pixel values map
            // to each dMax, and make the practical lookup table that way.

            double range = rangeMax - rangeMin;
            // pixelValue carries over from one display value to the next, so each table entry is
            // written once and entries never decrease. With a range of 1, ln(range) is 0 and every
            // limit is rangeMin + 1, so pixels up to rangeMin show as 0 and the rest end as 255
            // from the fill loop.
            ushort pixelValue = 0;
            // For each display value d the reverse transform gives the first pixel value that
            // reaches d + 1, and every pixel below that limit gets d. With rangeMin 0, rangeMax
            // 16383 and logFactor 0.27, d = 0 gives exp((1/255)^0.27 * ln 16383) = exp(0.224 *
            // 9.704) ≈ 8.79, truncated to 8, so pixels 0 to 7 show as 0. At d = 254 the limit
            // reaches 16383.
            for (int displayValue = dMin; displayValue <= dMax; ++displayValue)
            {
                // x is the pixel value divided by binSize, which puts the curve on the same bin
                // axis as the histogram sticks. binSize must already be set here, or the division
                // gives an infinite or undefined x.
                curveLine.AddPoint(new PointPair((double)(pixelValue) / binSize, displayValue));

                // Find the pixel value that just gets to the next displayValue.
                ushort limit = ReverseTransform(displayValue + 1,
                    rangeMin, range, logFactor);

                // Set it as the dLimit in the lookup table.
                while (pixelValue < limit && pixelValue <= pixMax)
                    lookupTableArray[pixelValue++] = (byte)displayValue;
                // (Note that we may actually only ever touch 16,382 pixels,
                // or whatever -  the 14-bit upper limit.)
            }

            // Set all remaining pixels up to 14-bit pixel value of 16,383 = dMax = 255.
            while (pixelValue <= pixMax)
                lookupTableArray[pixelValue++] = dMax;

            // Copy the lookup table created here, into the lookup table image
            // that will be used subsequently.
            lookupTableImage.SetPixels(
                0, 0, 0, 0, 0, lookupTableArray);

            for (int displayValue = dMin; displayValue <= dMax; ++displayValue)
            {
                minLine.AddPoint(new PointPair(rangeMin / binSize, displayValue));
                maxLine.AddPoint(new PointPair(rangeMax / binSize, displayValue));
            }
        }


        private void OnPreparingContextMenu(ZedGraphControl sender, ContextMenuStrip menuStrip, Point mousePt, ZedGraphControl.ContextMenuObjectState objState)
        {
            // Remove the default items
            menuStrip.Items.Clear();

            // Create a custom menu item
            ToolStripMenuItem item = new ToolStripMenuItem();
            item.Name = "Help...";
            item.Tag = "Help...";
            item.Text = "Help...";
            item.Click += new EventHandler(OnHelp);
            // Add the item at the bottom of the context menu
            menuStrip.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Name = "Restore default mapping";
            item.Tag = "Restore default mapping";
            item.Text = "Restore default mapping";
            item.Click += new EventHandler(RestoreDefaultMapping);
            // Disabled when all three values already equal the defaults. The exact comparison
            // holds because RestoreDefaultMapping assigns the same constants.
            item.Enabled =
                !(rangeMin == defaultRangeMin && rangeMax == defaultRangeMax && logFactor == defaultLogFactor);
            menuStrip.Items.Add(item);
        }
        private void OnHelp(object sender, EventArgs e)
        {
            Help.ShowHelp(
                GlobalProperties.topLevelForm, GlobalProperties.helpProvider.HelpNamespace,
                HelpNavigator.KeywordIndex, "histogram");
        }

        protected void RestoreDefaultMapping(object sender, System.EventArgs e)
        {
            rangeMin = defaultRangeMin;
            rangeMax = defaultRangeMax;
            logFactor = defaultLogFactor;

            // Shared before the table is rebuilt; the X axis is then put back to the range saved
            // in CreateGraph.
            PropagateScale();

            CalculateMappingCurves();
            zedGraphControl.Invalidate();
            zedGraphControl.AxisChange();
            zedGraphControl.GraphPane.XAxis.Scale.Min = defaultXAxisScaleMin;
            zedGraphControl.GraphPane.XAxis.Scale.Max = defaultXAxisScaleMax;
            zedGraphControl.GraphPane.X2Axis.Scale.Min = zedGraphControl.GraphPane.XAxis.Scale.Min * binSize;
            zedGraphControl.GraphPane.X2Axis.Scale.Max = zedGraphControl.GraphPane.XAxis.Scale.Max * binSize;
            zedGraphControl.GraphPane.X2Axis.Scale.Min =
                rawPixelMin + (rawPixelMax - rawPixelMin) * zedGraphControl.GraphPane.XAxis.Scale.Min / binCount;
            // I calculate the right X2 coordinate to use, rather than just log transforming the X coordinate,
            // because this way, I can be sure that the pixels contributing to the graph totals are exactly
            // the expected number, and I get no rounding errors.
            zedGraphControl.GraphPane.X2Axis.Scale.Max =
                rawPixelMax +
                (rawPixelMax * (zedGraphControl.GraphPane.XAxis.Scale.Max - binCount) / binCount); // IS X2!!!!!!
            zedGraphControl.GraphPane.X2Axis.Scale.Max =
                rawPixelMin +
                (rawPixelMax - rawPixelMin) * (zedGraphControl.GraphPane.XAxis.Scale.Max -
                                               zedGraphControl.GraphPane.XAxis.Scale.Min) / binCount;



            RemapDisplayedImage();

            parent.display.RangeMinimum = dMin;
            parent.display.RangeMaximum = dMax;

            zedGraphControl.Invalidate();
            zedGraphControl.AxisChange();
            zedGraphControl.Refresh();

        }

        /// <summary>
        /// Builds and stores the scaled image for a frame not shown in this panel, working from the
        /// frame's ranged image.
        /// </summary>
        public static void RemapNondisplayedImage(Frame frame,
            ScaleInfo scaleInfo) {
            Image rangedImage = frame.GetRangedImage();
            Image scaledImage = RemapNondisplayedImage(rangedImage, scaleInfo);
            rangedImage.Dispose();
            frame.StoreScaledImage(scaledImage);
            scaledImage.Dispose();
        }

        /// <summary>
        /// Builds the same table as CalculateMappingCurves without the graph, so keep the two in
        /// step. The output has the input's band count.
        /// </summary>
        public static Image RemapNondisplayedImage(
            Image image, ScaleInfo scaleInfo)
        {

            Image imageAfter = new Image();
            imageAfter.Create(
                image.SizeX, image.SizeY, 1, 1, image.SizeB, PixelTypes.Pixel2Byte);

            double rangeMin = scaleInfo.rangeMin;
            double rangeMax = scaleInfo.rangeMax;
            double logFactor = scaleInfo.logFactor;

            // Construct the lookup table for displaying the image
            double range = rangeMax - rangeMin;
            ushort pixelValue = 0;
            byte[] lookupTableArray = new byte[pixMax + 1];
            for (int displayValue = dMin; displayValue <= dMax; ++displayValue)
            {
                // Find the pixel value that just gets to the next displayValue.
                ushort limit = ReverseTransform(displayValue + 1,
                    rangeMin, range, logFactor);

                // Set it as the dLimit in the lookup table.
                while (pixelValue < limit && pixelValue <= pixMax)
                    lookupTableArray[pixelValue++] = (byte)displayValue;
            }

            // Set all remaining pixels up to 14-bit pixel value of 16,383 = dMax = 255.
            while (pixelValue <= pixMax)
                lookupTableArray[pixelValue++] = dMax;

            Image lookupTableImage = new Image();
            lookupTableImage.Create(pixMax+1, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
            lookupTableImage.SetPixels(0, 0, 0, 0, 0, lookupTableArray);

            imageAfter.ApplyMap(image, lookupTableImage, 0, pixMax);
            return imageAfter;
        }

        /// <summary>
        /// Ranges the raw image with Frame.RangeImage before mapping; the output is a single band.
        /// </summary>
        public static Image RemapUnrangedImage(
            Image image, double rangeMin, double rangeMax, double logFactor)
        {
            // Construct the lookup table for displaying the image
            double range = rangeMax - rangeMin;
            ushort pixelValue = 0;
            byte[] lookupTableArray = new byte[pixMax + 1];
            for (int displayValue = dMin; displayValue <= dMax; ++displayValue)
            {
                // Find the pixel value that just gets to the next displayValue.
                ushort limit = ReverseTransform(displayValue + 1,
                    rangeMin, range, logFactor);

                // Set it as the dLimit in the lookup table.
                while (pixelValue < limit && pixelValue <= pixMax)
                    lookupTableArray[pixelValue++] = (byte)displayValue;
            }

            // Set all remaining pixels up to 14-bit pixel value of 16,383 = dMax = 255.
            while (pixelValue <= pixMax)
                lookupTableArray[pixelValue++] = dMax;

            Image lookupTableImage = new Image();
            lookupTableImage.Create(pixMax+1, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
            lookupTableImage.SetPixels(0, 0, 0, 0, 0, lookupTableArray);

            Image displayImage = new Image();
            displayImage.Create(image.SizeX, image.SizeY, 1, 1, 1, PixelTypes.Pixel2Byte);

            Image rangedImage = Frame.RangeImage(image);
            displayImage.ApplyMap(rangedImage, lookupTableImage, 0, pixMax);
            return displayImage;
        }
    }

}

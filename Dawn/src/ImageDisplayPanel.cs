using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;
using Altevan.ImageObjects;
using Image = Altevan.ImageObjects.Image;
using Point = System.Drawing.Point;


namespace Dawn
{
	/// <summary>
	/// Shows one frame's scaled image and handles panning, zoom copy and paste, the pixel readout,
	/// markers, the right-click menu and the colour-equalization overlay. It holds three stages of
	/// the frame: raw, ranged and scaled.
	/// </summary>
	public class ImageDisplayPanel : System.Windows.Forms.Panel
	{
		public Altevan.ImageObjects.Display display;
        public Image scaledImage;		// The rangedImage, after scaling, is what is displayed
        public Image rangedImage;		// The rawImage, after ranging
        public Image rawImage;			// The raw image
        public ScaleControl scaleControl;
        private Point popupLocation;		// Keep track of last point right-clicked to tell scale control what
                                        // coordinates to copy values from

        public Frame frame;				// For access to this ImageDisplayTab's Frame
        public bool IsFree = true;

		private Point panOrigin;
		private Altevan.ImageObjects.ZoomTool zoomTool;
		private ImageMarker draggingMarker;
		public ImageDisplay parentImageDisplay;
		public ImageDisplayTab parentImageDisplayTab;
		/// <summary>
		/// The display origin is the shared pan position plus this offset. SetZoomAndPan adds it
		/// and OnMouseMove subtracts it before reporting, so panes with different offsets can share
		/// one pan position.
		/// </summary>
		private Altevan.ImageObjects.Point panOffset = new Altevan.ImageObjects.Point(0f, 0f);		// Offset for easy pan origin centering

        // Members for chromatic equalization
        private Altevan.ImageObjects.AnnotationEllipse colourDragger;
        private Altevan.ImageObjects.AnnotationPolygon colourZone;
        private Point colourOrigin;
        private bool draggingColour = false;
        private Image baseScaledImage;
        private Image displayScaledImage;

        public ImageDisplayPanel()
		{
			// Dock Fill, set after these, lets the parent's layout decide the final bounds.
			Location = new System.Drawing.Point(4, 22);
            Size = new System.Drawing.Size(794, 423);
            ClientSize = new System.Drawing.Size(843, 675);
            Padding = new Padding(3);
            Dock = System.Windows.Forms.DockStyle.Fill;
			Leave += new EventHandler(this.ImageDisplayPanel_Leave);
			Enter += new EventHandler(this.ImageDisplayPanel_Enter);
			display = new Altevan.ImageObjects.Display();
			// The scaled images shown here use a fixed display range of 0 to 255.
			display.RangeMinimum = 0.0;
            display.RangeMaximum = 255.0;

			zoomTool = new Altevan.ImageObjects.ZoomTool(display);

			// The display is configured before it is added to Controls.
			InitializeImageDisplay();
			Controls.Add(display);
		}

        /// <summary>
        /// Copies the visible part of rawImage, from the display origin rounded to whole pixels
        /// (where SetVisibleSubImage writes it back), into a new single-band 16-bit image. The size
        /// is control pixels divided by zoom, so an 800-pixel-wide display at zoom 2 gives 400 pixels.
        /// </summary>
        public Image GetVisibleSubImage()
        {
            double originX = Math.Round(OriginAsSet().x);
            double originY = Math.Round(OriginAsSet().y);

            // Find the number of pixels visible
            int width = (int)Math.Round(display.Width / display.Zoom);
            int height = (int)Math.Round(display.Height / display.Zoom);

            // Create a new image to hold the visible sub image
            Image subImage = new Image(width, height, 1, 1, 1, PixelTypes.Pixel2Byte);

            // Extract a rectangle into the new image
            subImage.ExtractRectangle(rawImage, ResamplingTypes.Bilinear, new Altevan.ImageObjects.Point((float)originX, (float)originY), width, height, 1.0F, false);

            return subImage;
        }

        public Image GetScaledImage()
        {
            return scaledImage;
        }

        public Image GetRawImage()
        {
            return rawImage;
        }

        /// <summary>
        /// Copies image into scaledImage at (0, 0); the array is indexed [y, x].
        /// </summary>
        public void SetImage(Image image)
        {
            // Create a 2D array to hold the image data
            ushort[,] data = new ushort[image.SizeY, image.SizeX];
            image.GetPixels(data);

            Altevan.ImageObjects.Point position = new Altevan.ImageObjects.Point(0.0F, 0.0F);
            scaledImage.SetPixels(position, data);
        }
        
        /// <summary>
        /// Writes into scaledImage, not rawImage, at the display origin rounded to whole pixels, and shows scaledImage.
        /// </summary>
        public void SetVisibleSubImage(Image subImage)
        {
            // Create a 2D array to hold the visible sub image data
            ushort[,] data = new ushort[subImage.SizeY, subImage.SizeX];
            subImage.GetPixels(data);

            // Create a Point representing the top left of the display
            Altevan.ImageObjects.Point position = new Altevan.ImageObjects.Point
            ((float)Math.Round(OriginAsSet().x),
            (float)Math.Round(OriginAsSet().y));

            // Overwrite the appropriate pixels of the zoomed image in the display
            // with the newly altered data
            scaledImage.SetPixels(position, data);
            display.Image = scaledImage;
        }

        public void SetSubImage(ushort[,] subImageArray, Altevan.ImageObjects.Point insertionPoint)
        {
            // insertionPoint is in image pixels; the array is indexed [y, x].
            scaledImage.SetPixels(insertionPoint, subImageArray);
        }

        /// <summary>
        /// Sets the Image in the display to that represented by a given
        /// Frame, and stores a reference to it
        /// </summary>
        public void SetDisplay(ImageDisplayTab parentImageDisplayTab, Frame frame)
        {
			// display.Image is set before SetPanOffset, which reads and moves the display origin.
			// If the frame's pan offset is null, the previous frame's offset stays in place.
			this.parentImageDisplayTab = parentImageDisplayTab;
			parentImageDisplay = parentImageDisplayTab.parentImageDisplay;
            Text = frame.name;

            this.frame = frame;
            
            // Get the raw image
            rawImage = frame.RetrieveRawImage();

            // Get the ranged image
            rangedImage = frame.GetRangedImage();
            
            // Get the scaled image
            scaledImage = frame.GetScaledImage();

            // Load the scaled image in the pane
            display.Image = scaledImage;

            // Update panOffset
            SetPanOffset(this.frame.GetPanOffset());
            
            // Initialise display itself
            display.Annotations = this.frame.imageAnnotations;
        }

        private void ImageDisplayPanel_Enter(object sender, EventArgs e)
        {
        }

		private void ImageDisplayPanel_Leave(object sender, EventArgs e)
		{
		}

		private void InitializeImageDisplay()
		{
			display.BufferMode = Altevan.ImageObjects.BufferModes.Never;
			display.Location = new System.Drawing.Point(6, 6);
			display.Name = "tabDisplay";
			display.RangeMode = Altevan.ImageObjects.RangeModes.Manual;
			display.Dock = System.Windows.Forms.DockStyle.Fill;
			display.SnapMode = Altevan.ImageObjects.SnapModes.Center;
			display.Text = "tabDisplay";
			display.AnnotationTool.ToolMode = Altevan.ImageObjects.AnnotationToolModes.Off;
			display.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnDisplayMouseDown);
			display.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnDisplayMouseUp);
			display.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.OnDisplayMouseDoubleClick);
			display.MouseMoveImage += new Altevan.ImageObjects.MouseMoveImageEventHandler(this.OnDisplayMouseMoveImage);
            display.MouseMove += new MouseEventHandler(OnMouseMove);
			display.MouseWheelImage += new MouseWheelImageEventHandler(display_MouseWheelImage);
            display.MouseEnter += new EventHandler(display_MouseEnter);
            display.MouseLeave += new EventHandler(display_MouseLeave);
			display.Show();
		}

        void display_MouseLeave(object sender, EventArgs e)
        {
            GlobalProperties.topLevelForm.dockableWindow3.Text = "Actions";
            GlobalProperties.topLevelForm.display1.Visible = true;
        }

        void display_MouseEnter(object sender, EventArgs e)
        {
            // Entering shows the statistics pane, which OnDisplayMouseMoveImage fills in; leaving
            // switches it back to actions.
            GlobalProperties.topLevelForm.dockableWindow3.Text = "Image statistics";
            GlobalProperties.topLevelForm.display1.Visible = false;
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            #region Left-clicked state
            // Zoom/Pan
            if (e.Button == MouseButtons.Left)
            {
                double[] distances;

                #region Dragging colour
                // Chromatic colour zones
                if (draggingColour) // dragging state
                {
                    // If the dragger is inside the zone, and it is being dragged
                    // we want to inform it of this fact and ask it for the index
                    // of the relevant zone - see the comment above for the assumption
                    // regarding the positon of the vertices of the zone
                    if (colourZone.HitByPoint(e.Location, display.Transform))
                    {
                        // Only moves inside the triangle take effect; outside it the dragger stays
                        // where it was.
                        distances = new double[3];

                        // Vertices 0, 1 and 2 are the apex, bottom-left and bottom-right from
                        // CreateTriangle. CreateShapes puts the red, green and blue circles there,
                        // so distances[i] follows red, green, blue.
                        for (int i = 0; i < 3; i++)
                        {
                            double vertexX = colourZone.Points[i].X;
                            double vertexY = colourZone.Points[i].Y;

                            // Divides by 100, the triangle size in CreateShapes. On a vertex this
                            // gives 1.0, 50 pixels away gives 0.5, and beyond 100 pixels it goes
                            // negative. The zone points and e are both control coordinates.
                            distances[i] = 1.0 - Math.Sqrt(Math.Pow(e.X - vertexX, 2.0) + Math.Pow(e.Y - vertexY, 2.0)) / 100;
                        }

                        // Revert to base scaled image before applying colour transform
                        ReloadScaledImage(displayScaledImage);

                        // Move the dragger dot to the new position
                        Rectangle newColour = colourDragger.Rectangle;
                        // The display was just reset to displayScaledImage, so colour changes do
                        // not build up from one move to the next.
                        newColour.X = e.X;
                        newColour.Y = e.Y;

                        colourDragger.Rectangle = newColour;
                        
                        // Move the should-be-dragger-dot-orientation lines
                        for (int i = 4; i < 7; i++)
                        {
                            // The three guide lines are at indices 4 to 6 because CreateShapes
                            // adds the triangle, then three circles, then three lines, and the
                            // dragger is appended as index 7. If CreateShapes changes order, the
                            // "as" cast gives null and the next line throws.
                            AnnotationLine colourLine = display.Annotations[i] as AnnotationLine;
                            colourLine.To = new Point(e.X, e.Y);
                        }
                  
                        // Refresh the display so that changes are shown
                        display.Refresh();
                    }
                }

                #endregion

                #region Not dragging colour dragger point
                else if (draggingMarker == null)
                {
                    // Runs only when no marker is being dragged; OnDisplayMouseMoveImage moves the
                    // marker instead. Screen drag divided by zoom gives image pixels: dragging 40
                    // pixels left at zoom 2 moves the origin 20 image pixels right.
                    float deltaOriginX = (panOrigin.X - e.X) / display.Zoom;
                    float deltaOriginY = (panOrigin.Y - e.Y) / display.Zoom;
					// Coordinates are top-left based, so we need to compensate for this in pan
                    float newX = display.DisplayOrigin.x + 0.5F + deltaOriginX - panOffset.x;
                    float newY = display.DisplayOrigin.y + 0.5F + deltaOriginY - panOffset.y;

                    // Reset on every move, so each event applies only the movement since the
                    // previous one.
                    panOrigin = new Point(e.X, e.Y);

                    // Adjust the display origin
                    display.DisplayOrigin = new Altevan.ImageObjects.Point(newX + panOffset.x, newY + panOffset.y);

                    // Refresh the display so that changes are shown
                    display.Refresh();
                    // The position sent to the tab has panOffset removed, as SetZoomAndPan
                    // expects.
                    parentImageDisplayTab.SetZoomAndPan(display.Zoom, new Altevan.ImageObjects.Point(newX, newY));
                }
                #endregion
			}
            #endregion
        }

        /// <summary>
        /// Make localised changes to the display by setting pan/zoom
        /// </summary>
        /// <param name="zoomFactor">new zoom factor</param>
        /// <param name="panPosition">new pan position</param>
        public void SetZoomAndPan(float zoomFactor, Altevan.ImageObjects.Point panPosition)
        {
            // panPosition is offset-free; this pane's offset is added back. Example: pan (100, 50)
            // with offset (10, -5) sets origin (110, 45).
            display.Zoom = zoomFactor;
		    display.DisplayOrigin = new Altevan.ImageObjects.Point(panPosition.x + panOffset.x, panPosition.y + panOffset.y);
            display.Refresh();
        }

		/// <summary>
		/// Shifts the origin by the change in offset so the offset-free pan position stays put.
		/// Example: origin (110, 45), old offset (10, -5), new (0, 0) gives origin (100, 50). A
		/// null offset is ignored and the old one kept.
		/// </summary>
		private void SetPanOffset(Altevan.ImageObjects.Point newPanOffset)
		{
			if(newPanOffset != null)
			{
				// Convert to offset coordinates, in case we are switching offsets
                float newX = OriginAsSet().x + newPanOffset.x - panOffset.x;
                float newY = OriginAsSet().y + newPanOffset.y - panOffset.y;
				display.DisplayOrigin = new Altevan.ImageObjects.Point(newX, newY);

				panOffset = newPanOffset;
                display.Refresh();
			}
		}

		/// <summary>
		/// The display origin as it was set: the display's Center mode reads it half a pixel less
		/// (the pan above adds the half pixel itself).
		/// </summary>
		private Altevan.ImageObjects.Point OriginAsSet()
		{
			return new Altevan.ImageObjects.Point(display.DisplayOrigin.x + 0.5F, display.DisplayOrigin.y + 0.5F);
		}

		private void display_MouseWheelImage(Display sender, MouseImageEventArgs e)
		{
            // The display has already zoomed; this passes its new zoom and origin, less the pan offset, on to the tab.
            parentImageDisplayTab.SetZoomAndPan(display.Zoom, new Altevan.ImageObjects.Point(OriginAsSet().x - panOffset.x, OriginAsSet().y - panOffset.y));
		}

        private void OnDisplayMouseMoveImage(Altevan.ImageObjects.Display sender,
															Altevan.ImageObjects.MouseImageEventArgs e)
		{
			if (e.InsideImage)
			{
				if (draggingMarker != null)
				{
                    // Adding 0.5 then truncating rounds to the nearest pixel, so 12.6 becomes 13.
                    // InsideImage keeps the coordinates non-negative, which truncation needs to
                    // act as rounding.
                    draggingMarker.ImageLocation = new System.Drawing.Point((int)(e.ImageX + 0.5), (int)(e.ImageY + 0.5));
					display.Refresh();
				}

				// The readout truncates instead, naming the pixel under the pointer: 12.6 reports
				// pixel 12.
				int xPos = (int)e.ImageX;
				int yPos = (int)e.ImageY;

                // Create the string to show the current position
                string positionString;

                // Any band count other than 1 is read as RGB from bands 0, 1 and 2.
                if (rawImage.SizeB == 1)
                {
                    double value = rawImage[xPos, yPos];
                    positionString = String.Format("(x, y): [value] = ({0}, {1}):   [{2}]", xPos, yPos, value);
                }
                else
                {
                    double valueRed, valueGreen, valueBlue;

                    valueRed = rawImage[xPos, yPos, 0, 0, 0];
                    valueGreen = rawImage[xPos, yPos, 0, 0, 1];
                    valueBlue = rawImage[xPos, yPos, 0, 0, 2];

                    positionString = String.Format("(x, y): [r, g, b] = ({0}, {1}):   [{2}, {3}, {4}]", xPos, yPos, valueRed, valueGreen, valueBlue);
                }

                // For greyscale images, show the pixel value; for colours, show RGB
                GlobalProperties.topLevelForm.currentPixelText.Text = positionString;

                // Fill in the image pixel statistics
                // If the image is greyscale report the pixel statistics, otherwise
                // report the statistics for the red, green and blue pixels
                if (rawImage.SizeB == 1)
                {
                    double min, max, mean, sd;
                    // Statistics cover the whole raw image and are recomputed on every mouse move
                    // inside it.
                    rawImage.PixelStatistics(out min, out max, out mean, out sd);
                    // ",10:F0" right-aligns in ten characters with no decimals, so a minimum of
                    // 12.7 shows as 13.
                    GlobalProperties.topLevelForm.imagePixelsText1.Text = String.Format("Min, Max = {0,10:F0}, {1,10:F0}", min, max);
                    GlobalProperties.topLevelForm.imagePixelsText2.Text = String.Format("Mean = {0,10:F2}", mean);
                    GlobalProperties.topLevelForm.imagePixelsText3.Text = String.Format("SD = {0,10:F2}", sd);
                }
                else
                {
                    double[] min = { 255.0, 255.0, 255.0 },
                             max = { 0.0, 0.0, 0.0 },
                             mean = { 127.5, 127.5, 127.5 },
                             sd = { 127.5 * Math.Sqrt(2.0), 127.5 * Math.Sqrt(2.0), 127.5 * Math.Sqrt(2.0) };

                    // Loop through each colour band to obtain individual statistics
                    for (int i = 0; i < 3; i++)
                    {
                        // Set the ROI to the colour band in question
                        Altevan.ImageObjects.Point roiOrigin = new Altevan.ImageObjects.Point(0.0F, 0.0F, 0.0F, 0.0F, i);
                        rawImage.SetROICuboid(roiOrigin, 0, 0, 0, 0, 1);

                        // Collect pixel statistics of the selection
                        rawImage.PixelStatistics(out min[i], out max[i], out mean[i], out sd[i]);

                        // Clearing the ROI after each band keeps later whole-image calls, such as
                        // GetPixels in OnSaveImage, from being limited to one band.
                        rawImage.SetROINone();
                    }

                    // Create strings for the combined minimum and maximum pixel values of the three colour bands
                    string minStrings = "Min = [",
                           maxStrings = "Max = [",
                           meanStrings = "Mean = [",
                           sdStrings = "SD = [";

                    for (int i = 0; i < 3; i++)
                    {
                        // Only the first value has no leading comma, giving e.g. "Min = [0, 3,
                        // 5]".
                        string descriptor = i == 0 ? "{0}" : ", {0}";
                        string floatDescriptor = i == 0 ? "{0:F1}" : ", {0:F1}";

                        minStrings += String.Format(descriptor, min[i]);
                        maxStrings += String.Format(descriptor, max[i]);
                        meanStrings += String.Format(floatDescriptor, mean[i]);
                        sdStrings += String.Format(floatDescriptor, sd[i]);
                    }

                    GlobalProperties.topLevelForm.imagePixelsText1.Text = minStrings + "], " + maxStrings + "]";
                    GlobalProperties.topLevelForm.imagePixelsText2.Text = meanStrings + "]";
                    GlobalProperties.topLevelForm.imagePixelsText3.Text = sdStrings + "]";
                }

                // Reports the size of the scaled image, not the raw one.
                GlobalProperties.topLevelForm.imageSizeText.Text = String.Format("width, height = {0,6}, {1,6}", scaledImage.SizeX, scaledImage.SizeY);
                GlobalProperties.topLevelForm.StatsPanel.Refresh();
			}
		}

		private void OnDisplayMouseDoubleClick(object sender, MouseEventArgs e)
		{
			// If double-clicked, set marker at that point
			if(!parentImageDisplay.previewMode)
			{
				// Markers are placed only outside preview mode, and only with the left button.
				if(e.Button == MouseButtons.Left)
				{
					frame.SetImageMarker(new ImageMarker(e.Location, display.Transform));

				}
			}

		}

		private ImageMarker GetHitMarker(MouseEventArgs eventArgs)
		{
			// Inverts display.Transform using only its scale (Elements[0], [3]) and offset
			// (Elements[4], [5]), so this holds only while the transform has no rotation or shear.
			// Example: at zoom 2 with x offset -40, control x 100 maps to image x 70.
			float imageX = (eventArgs.X - display.Transform.Elements[4]) / display.Transform.Elements[0];
			float imageY = (eventArgs.Y - display.Transform.Elements[5]) / display.Transform.Elements[3];

			// frame translates display points into corresponding point in the frame itself
			return frame.GetHitMarker(new Altevan.ImageObjects.Point(imageX, imageY));
		}

		private void OnDisplayMouseUp(object sender, MouseEventArgs e)
		{
			if(draggingMarker != null)
			{
				// Copies the whole-pixel marker position into the float imageLocation before
				// committing the marker to the frame.
				draggingMarker.imageLocation = new Altevan.ImageObjects.Point(draggingMarker.ImageLocation.X, draggingMarker.ImageLocation.Y);
				frame.SetImageMarker(draggingMarker);
			}

			// Cleared on every release, so neither a marker nor a colour drag outlasts the button press.
			draggingMarker = null;
			draggingColour = false;
		}

        private void OnDisplayMouseDown(object sender, MouseEventArgs e)
        {
            #region Check the scale control, if present
            if (scaleControl != null)
            {
                // Runs for every button, before either branch.
                scaleControl.OnClickElsewhere();
            }
            #endregion

            #region Mouse pressed
            if (e.Button == MouseButtons.Left)
            {
                // Chromatic colour zone
                if (colourDragger != null)
                {
                    // A hit on the colour dragger takes priority; returning here keeps marker
                    // dragging and panning from starting on the same press.
                    if (colourDragger.HitByPoint(e.Location, display.Transform))
                    {
                        draggingColour = true;
                        return;
                    }
                }

                // Zoom/Pan
                draggingMarker = GetHitMarker(e);
                // Recording the press point makes the first pan move start from zero delta.
                panOrigin = e.Location;
            }
            #endregion

            #region Right-clicked - Popup menu
            else if (e.Button == MouseButtons.Right)
            {
                // Set the popup point
                popupLocation = e.Location;

                // Create a popup
                ContextMenu popup = new ContextMenu();

                // Help option
                MenuItem helpOption = new MenuItem("Help...");
                helpOption.Click += new EventHandler(OnHelp);

                popup.MenuItems.Add(helpOption);

                // Delete image marker
                // Find out whether the right-click occurred on an image marker
                ImageMarker hitMarker = GetHitMarker(e);

                // If it did, add an option to delete image
                if (hitMarker != null)
                {
                    // A right-click on a marker offers only Help and Delete marker. The frame
                    // options appear only over empty image area.
                    MenuItem deleteMarkerOption = new MenuItem("Delete marker");
                    deleteMarkerOption.Click += new EventHandler(OnDeleteMarker);

                    popup.MenuItems.Add(deleteMarkerOption);
                }
                else
                {
                    // Exclude from processing
                    if (!parentImageDisplay.previewMode)
                    {
                        // The reference frame shows checked but disabled, since it cannot be
                        // chosen again. SetAsReferenceFrame also clears exclusion.
                        MenuItem useAsReferenceFrameOption = new MenuItem("Use as reference frame");
                        useAsReferenceFrameOption.Click += new EventHandler(OnUseAsReferenceFrame);
                        useAsReferenceFrameOption.Checked = frame.IsReferenceFrame();
                        useAsReferenceFrameOption.Enabled = !frame.IsReferenceFrame();

                        popup.MenuItems.Add(useAsReferenceFrameOption);

                        MenuItem excludeOption = new MenuItem("Exclude from processing");
                        excludeOption.Click += new EventHandler(OnExcludeFrame);
                        excludeOption.Checked = frame.excluded;
                        // The reference frame cannot be excluded from this menu.
                        excludeOption.Enabled = !frame.IsReferenceFrame();

                        popup.MenuItems.Add(excludeOption);
                        // A "-" caption makes a separator.
                        popup.MenuItems.Add(new MenuItem("-"));
                    }

                    // Scale function
                    MenuItem scaleFunctionOption = new MenuItem("Histogram...");
                    if (scaleControl != null)
                    {
                        // The item is disabled while the scale control is shown, so only one
                        // histogram is open at a time.
                        scaleFunctionOption.Enabled = !scaleControl.Visible;
                    }
                    else
                    {
                        scaleFunctionOption.Enabled = true;
                    }
                    scaleFunctionOption.Click += new EventHandler(OnShowScaleControl);

                    popup.MenuItems.Add(scaleFunctionOption);

                    popup.MenuItems.Add(new MenuItem("-"));

                    // Copy zoom and pan
                    MenuItem copyOption = new MenuItem("Copy zoom/pan");
                    copyOption.Click += new EventHandler(OnCopyZoomPan);

                    popup.MenuItems.Add(copyOption);

                    // Paste zoom and pan
                    MenuItem pasteOption = new MenuItem("Paste zoom/pan");
                    pasteOption.Click += new EventHandler(OnPasteZoomPan);

                    popup.MenuItems.Add(pasteOption);

                    if (!parentImageDisplay.previewMode)
                    {
                        popup.MenuItems.Add(new MenuItem("-"));

                        // Save to file
                        MenuItem saveDisplayOption = new MenuItem("Save displayed image...");
                        saveDisplayOption.Click += new EventHandler(OnSaveImage);

                        popup.MenuItems.Add(saveDisplayOption);
                    }
                }

                // Show the popup menu
                popup.Show(display, e.Location);
            }
            #endregion
		}

		private void OnChangePanOffsetX(object sender, EventArgs e)
		{
			double newValue;
			Dialog dialog = new Dialog("ImageDisplayTab", "Pan offset in X", panOffset.x.ToString());

			dialog.ShowDialog();
			// Text that cannot be parsed shows a message and leaves the offset unchanged.
			try
			{
				newValue = Convert.ToDouble(dialog.Value);
			}
			catch
			{
				MessageBox.Show("Illegal value");
				return;
			}

			SetPanOffset(new Altevan.ImageObjects.Point((float)newValue, panOffset.y));
		}

		private void OnChangePanOffsetY(object sender, EventArgs e)
		{
			double newValue;
			Dialog dialog = new Dialog("ImageDisplayTab", "Pan offset in Y", panOffset.y.ToString());

			dialog.ShowDialog();
			try
			{
				newValue = Convert.ToDouble(dialog.Value);
			}
			catch
			{
				MessageBox.Show("Illegal value");
				return;
			}

			SetPanOffset(new Altevan.ImageObjects.Point(panOffset.x, (float)newValue));
		}

		private void OnDeleteMarker(object sender, EventArgs e)
		{
			frame.ClearImageMarker();
		}

		private void OnUseAsReferenceFrame(object sender, EventArgs e)
		{
			// This also sets exclude to false
			frame.SetAsReferenceFrame(true);
		}

		private void OnExcludeFrame(object sender, EventArgs e)
		{
			frame.ToggleExclude();
		}

		private void OnCopyZoomPan(object sender, EventArgs e)
		{
            // Static fields share one copied view across all panels. The stored origin includes
            // this panel's pan offset.
            ImageDisplay.ZoomFactorForCopyPaste = display.Zoom;
            ImageDisplay.PanPositionForCopyPaste = OriginAsSet();
		}

        /// <summary>
        /// Reloads a specified scaled image to the display.
        /// This is used for operations such as colour equalisation where the
        /// final colour-adjusted image is discarded as mouse movements take place.
        /// </summary>
        /// <param name="scaledImage">Scaled image to display</param>
        public void ReloadScaledImage(Image scaledImage)
        {
            // Display it
            display.Image = scaledImage;
            // The parameter hides the field, so only the display changes. The scaledImage field
            // keeps its earlier image, and OnSaveImage and StoreAdjustedImages still use it.
            display.Invalidate();
            display.Refresh();
        }

        /// <summary>
        /// Reloads the scaled image from the current frame.
        /// </summary>
        public void ReloadScaledImage()
        {
            // Replace the scaled image with a new copy
            scaledImage = frame.GetScaledImage();

            // Display it
            display.Image = scaledImage;
            display.Invalidate();
            display.Refresh();
        }

		private void OnPasteZoomPan(object sender, EventArgs e)
		{
			// The copied origin is applied as is, without adjusting for this panel's own offset.
			display.Zoom = ImageDisplay.ZoomFactorForCopyPaste;
			display.DisplayOrigin = ImageDisplay.PanPositionForCopyPaste;
			parentImageDisplayTab.SetZoomAndPan(display.Zoom, new Altevan.ImageObjects.Point(OriginAsSet().x - panOffset.x, OriginAsSet().y - panOffset.y));
		}

		private void OnToggleZoomLock(object sender, EventArgs e)
		{
			parentImageDisplay.ToggleLockZoom();
			parentImageDisplayTab.SetZoomAndPan(display.Zoom, new Altevan.ImageObjects.Point(OriginAsSet().x - panOffset.x, OriginAsSet().y - panOffset.y));
		}

		private void OnSaveImage(object sender, EventArgs e)
		{
            // Present a save file dialog box to the user
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Bitmap(*.bmp)|*.bmp|JPEG(*.jpg)|*.jpg|TIFF(*.tif)|*.tif";
            saveFileDialog.Title = "Save as...";

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string extension;
                ImageFormat imageFormat = null;

                extension = Path.GetExtension(saveFileDialog.FileName);

                // The match is case-sensitive. ".JPG" or ".jpeg" is refused with a message and
                // nothing is written.
                switch (extension)
                {
                    case ".bmp":
                        imageFormat = ImageFormat.Bmp;
                        break;
                    case ".jpg":
                        imageFormat = ImageFormat.Jpeg;
                        break;
                    case ".tif":
                        imageFormat = ImageFormat.Tiff;
                        break;
                    default:
                        MessageBox.Show(String.Format("Cannot save image: file type \"{0}\" is not supported", extension));
                        return;
                }

                Bitmap bitmap = new Bitmap(scaledImage.SizeX, scaledImage.SizeY);

                // Get data from the scaled image (the one that's displayed)
                ushort[, , , ,] data = new ushort[scaledImage.SizeB, 1, 1, scaledImage.SizeY, scaledImage.SizeX];

                // Make sure the ROI is all the image (otherwise GetPixels will throw an exception)
                scaledImage.SetROINone();

                // The array order is band, two single-element dimensions, then y and x, as the
                // indexing below expects.
                scaledImage.GetPixels(data);

                // Insert the data into the Bitmap object
                for (int j = 0; j < scaledImage.SizeY; j++)
                {
                    for (int i = 0; i < scaledImage.SizeX; i++)
                    {
                        if (scaledImage.SizeB == 1)
                        {
                            // Color.FromArgb throws for any component above 255, so scaled pixel
                            // values must stay within 0 to 255. A single band is copied to red,
                            // green and blue to make grey.
                            bitmap.SetPixel(i, j, Color.FromArgb(data[0, 0, 0, j, i], data[0, 0, 0, j, i], data[0, 0, 0, j, i]));
                        }
                        else
                        {
                            bitmap.SetPixel(i, j, Color.FromArgb(data[0, 0, 0, j, i], data[1, 0, 0, j, i], data[2, 0, 0, j, i]));
                        }
                    }
                }

                bitmap.Save(saveFileDialog.FileName, imageFormat);
                bitmap.Dispose();
            }
        }

        private void SaveImage(string fileName, ushort[,,,,] dataArray)
        {
            // Dimensions come from the array: index 4 is width, 3 is height and 0 is the band
            // count.
            using (Image image = new Image(dataArray.GetLength(4), dataArray.GetLength(3), 1, 1, dataArray.GetLength(0), PixelTypes.PixelDouble))
            {
                // Set pixels
                image.SetPixels(dataArray);

                // A failed save returns false and is only reported to the user.
                if (!image.SaveToFile(fileName))
                {
                    MessageBox.Show("Failed to save image");
                }
            }
        }

        private void OnHelp(object sender, EventArgs e)
        {
            Help.ShowHelp(GlobalProperties.topLevelForm, GlobalProperties.helpProvider.HelpNamespace, HelpNavigator.KeywordIndex, "image display");
        }

        private void OnShowScaleControl(object sender, EventArgs e)
        {
            // The control is borrowed from a shared pool; ReleaseScaleControl hides it and removes
            // it from this panel.
            scaleControl = GlobalProperties.scaleControlList.BorrowScaleControl();
            scaleControl.SetParent(this);
            // Placed where the menu was opened.
            scaleControl.Location = popupLocation;
            scaleControl.Visible = true;
            
            // Add a new scale control to the display
            Controls.Add(scaleControl);
            // Index 0 is the front of the z-order, so the scale control is drawn over the display.
            Controls.SetChildIndex(scaleControl, 0);
            Controls.SetChildIndex(display, 1);

            // Refresh the display
            display.Refresh();
            Refresh();
        }

        private void OnUseAsGreyReference(object sender, EventArgs e)
        {
            // popupLocation is in control coordinates, taken from the last right-click.
            frame.UsePixelAsGreyReference(popupLocation);
            ReloadScaledImage();
        }

        private void OnDecolourizeBackground(object sender, EventArgs e)
        {
        }

        private AnnotationPolygon CreateTriangle(Point location, int size, Color outlineColour, Color fillColour)
        {
            // Builds an equilateral triangle with its apex at location. Height is size times sin
            // 60°, so size 100 gives 86 after truncation. Other code relies on the vertex order:
            // apex, bottom-left, bottom-right.
            int height = (int)(size * Math.Sin(Math.PI / 3.0));
            List<Point> points = new List<Point>();
            points.Add(location);
            points.Add(new Point(location.X - size / 2, location.Y + height));
            points.Add(new Point(location.X + size / 2, location.Y + height));

            AnnotationPolygon annotationPolygon = new AnnotationPolygon(points, outlineColour);

            // Only the named Color.Transparent skips the fill. Color equality also compares names,
            // so a colour built with the same ARGB value still gets a brush.
            if (fillColour != Color.Transparent)
            {
                annotationPolygon.FillBrush = new SolidBrush(fillColour);
            }

            return annotationPolygon;
        }

        private AnnotationEllipse CreateCircle(Point location, int size, Color outlineColour, Color fillColour)
        {
            AnnotationEllipse annotationCircle = new AnnotationEllipse(location, size, outlineColour);

            // Same fill rule as CreateTriangle.
            if (fillColour != Color.Transparent)
            {
                annotationCircle.FillBrush = new SolidBrush(fillColour);
            }

            return annotationCircle;
        }


        private Altevan.ImageObjects.Annotations CreateShapes(int x, int y)
        {
            // Size 100 is also the divisor for the colour weights in OnMouseMove. The triangle is
            // centred vertically on (x, y), with the apex at y - 43 and the base at y + 43.
            int size = 100;
            int height = (int)(size * Math.Sin(Math.PI / 3.0));

            Altevan.ImageObjects.Annotations shapes = new Altevan.ImageObjects.Annotations();
            Point trianglePosition = new Point(x, y - height / 2);
            Point redPosition = trianglePosition;
            Point greenPosition = new Point(x - size / 2, y + height / 2);
            Point bluePosition = new Point(x + size / 2, y + height / 2);

            // This order fixes the indices used elsewhere: 0 is the triangle, 1 to 3 the circles
            // and 4 to 6 the lines.
            shapes.Add(CreateTriangle(trianglePosition, size, Color.Transparent, Color.Transparent));
            shapes.Add(CreateCircle(redPosition, 6, Color.Red, Color.Red));
            shapes.Add(CreateCircle(greenPosition, 6, Color.Green, Color.Green));
            shapes.Add(CreateCircle(bluePosition, 6, Color.Blue, Color.Blue));
            // The lines end at popupLocation, which the caller also passes as (x, y).
            shapes.Add(new AnnotationLine(redPosition, popupLocation, Color.Red));
            shapes.Add(new AnnotationLine(greenPosition, popupLocation, Color.Green));
            shapes.Add(new AnnotationLine(bluePosition, popupLocation, Color.Blue));

            return shapes;
        }

        public void OnChromaticEqualizer(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Receives the rangedImage and scaledImage from the scale control, passes the
        /// ranged image on to the scale control and displays the scaled image.
        /// </summary>
        /// <param name="rangedImage">The adjusted image from the scale function dialogue</param>
        /// <param name="scaledImage">The adjusted image from the scale function dialogue</param>
        public void UpdateDisplayedImages(Image rangedImage, Image scaledImage)
        {
            // Send the ranged image to the scale control - iff it is not null
            if (scaleControl != null)
            {
                // With no scale control open, only the display is updated.
                scaleControl.LoadRangedImage(rangedImage);
            }

            // Replace scaled image in the display with the new one
            ReloadScaledImage(scaledImage);
        }

        /// <summary>
        /// Stores the adjusted images in the Frame.
        /// </summary>
        public void StoreAdjustedImages()
        {
            // Stores the fields, not the images last passed to UpdateDisplayedImages.
            frame.StoreRangedImage(rangedImage);
            frame.StoreScaledImage(scaledImage);
        }

        /// <summary>
        /// Entry point for saved on-screen histogram control
        /// </summary>
        public void SavedOnChromaticEqualizer(object sender, EventArgs e)
        {
            // Display the zones and circly things for changing colour
            int x = popupLocation.X;
            int y = popupLocation.Y;
            Altevan.ImageObjects.Annotations shapes = CreateShapes(x, y);

            // Replaces the frame's annotations, so its markers are not drawn while the colour
            // controls are shown.
            display.Annotations = shapes;

            // We can cast to make subsequent programming easier, by keeping
            // the references to the zone and handle
            colourZone = shapes[0] as AnnotationPolygon;

            // Add dragger point
            colourDragger = CreateCircle(popupLocation, 6, Color.White, Color.White);
            // The dragger goes last, at index 7, after the three guide lines.
            display.Annotations.Add(colourDragger);

            // displayScaledImage is a separate copy that each colour drag reverts to.
            baseScaledImage = frame.GetScaledImage();
            displayScaledImage = new Image();
            displayScaledImage.Copy(baseScaledImage);
        }

        public void OnTest(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Hides and releases the scalecontrol for re-use
        /// </summary>
        public void ReleaseScaleControl()
        {
            // The null check makes repeated calls do nothing.
            if (scaleControl != null)
            {
                scaleControl.Visible = false;
                Controls.Remove(scaleControl);
                scaleControl = null;
                // With the scale control gone, the display goes back to the front of the z-order.
                Controls.SetChildIndex(display, 0);
            }
        }
	}
}

using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using Altevan.ImageObjects;

namespace Dawn
{
	/// <summary>
	/// Combine intensities in corresponding pixels in a group of images.
	/// Get information about image pixel scales and alignment from the
	/// world coordinates (pixel-to-world coordinates transformation).
	/// </summary>
	public class Combine : ActionNode, IXmlSerializable
	{
		/// <summary>
		/// Write options to and read them from a persistence file
		/// </summary>
		#region persistence
		public override void WriteXml (XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement ("combine");

			xmlWriter.WriteElementString ("alignImages", this.alignImages.ToString ());
			xmlWriter.WriteElementString ("sigmaCombineEnabled", this.sigmaCombineEnabled.ToString ());

			xmlWriter.WriteEndElement ();
		}

		public override void ReadXml (XmlReader xmlReader)
		{
			// Expects a "node" wrapper around "combine", which WriteXml does not write itself. The
			// elements must be read in the order they were written.
			xmlReader.ReadStartElement ("node");
			xmlReader.ReadStartElement ("combine");

			// Only alignImages and sigmaCombineEnabled are persisted. All other options return to
			// their field defaults after a load.
			this.alignImages = Convert.ToBoolean (xmlReader.ReadElementString ("alignImages"));
			this.sigmaCombineEnabled = Convert.ToBoolean (xmlReader.ReadElementString ("sigmaCombineEnabled"));

			xmlReader.ReadEndElement ();
			xmlReader.ReadEndElement ();
		}
		#endregion

		/// <summary>
		/// Constructors
		/// </summary>
		#region constructors
		public Combine( string label ) : base (label, Dawn.Properties.Resources.CViolet, 1)
		{
			this.inputNodeNames = new string[] {"Input files"};
		}

		/// <summary>
		/// Only the name is taken from the source node, and every option starts at its default.
		/// </summary>
		public Combine( Node node ) : this( node.Name )
		{

		}

		public Combine( ) : this( "Combine" )
		{
			
		}
		#endregion


		/// <summary>
		/// Clone an instance of this class
		/// </summary>
		/// <returns>A clone of this instance</returns>
		#region public override Node Clone()
		public override Node Clone()
		{
			return new Combine(this);
		}
		#endregion

		/// <summary>
		/// Process the node in response to user input
		/// </summary>
		/// <param name="replaceFrameList">true if the new frames should replace the list of frames in the Data node</param>
		#region public override void Process( bool replaceFrameList )
		public override void Process( bool replaceFrameList )
		{

			// The input image window has changed: destroy everything.
			Invalidate();

			DataNode inputNode = GetInputNode() as DataNode;
			// The node was already invalidated, so with no input or no frames it is left empty.
			if (inputNode == null || inputNode.frameList.Empty ()) return;

			GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
			GlobalProperties.topLevelForm.flowDisplay.Refresh ();

			DataNode outputNode = this.OutputNode as DataNode;
			outputNode.ClearErrorMessages();

			DoCombine (inputNode, replaceFrameList);

			// force garbage collection
			GC.Collect ();
			// A second collection reclaims objects that were released by finalizers run during the
			// first.
			GC.Collect ();

			GlobalProperties.topLevelForm.Cursor = Cursors.Default;
			GlobalProperties.topLevelForm.flowDisplay.Refresh ();

			// process the node's outputs
			PropagateProcess (replaceFrameList);
		}
		#endregion

		/// <summary>
		/// Remove decimal digits from supplied string
		/// </summary>
		/// <param name="inString">the input string</param>
		/// <returns>the output string</returns>
		#region private string RemoveDigits(string inString)
		private string RemoveDigits(string inString)
		{
			string outString = "";

			foreach (char c in inString)
			{
				// Only ASCII digits 0-9 are removed. For example, "M42_R003" becomes "M_R".
				if (c < '0' || c > '9')
					outString += c;
			}

			return outString;
		}
		#endregion

		/// <summary>
		/// Attempt to find out which character in the file names codes for the colour
		/// </summary>
		/// <param name="frames">list of frames</param>
		/// <returns><b>true</b> is the index to use was found; <b>false</b> otherwise</returns>
		#region private bool FindNameColourIndex(List<Frame> frames)
		private bool FindNameColourIndex(List<Frame> frames)
		{
			// Names are compared after digits are stripped and the text is lowercased, so frame
			// numbers do not shift character positions. For example, "m_r", "m_g", "m_b" give
			// index 2.
			if (frames.Count == 0)
				return false;

			List<string> strippedNames = new List<string>();
			foreach (Frame f in frames)
			{
				strippedNames.Add(RemoveDigits(f.name).ToLower());	// strip any numbers that may be on the end
			}

			// check each index position in the string in turn, to see if they're all the same character except
			// for one image
			string firstString = strippedNames[0];
			// loop over all characters in file names
			for (int charPosition=0; charPosition < firstString.Length; charPosition++) 
			{
				// The character to get a frame count for
				char testChar = firstString[charPosition];

				// only test r, g, and b characters
				if (testChar=='r' || testChar=='g' || testChar=='b')
					// loop over file names
					for (int index=1; index< strippedNames.Count; index++) 
					{
						// check that the length of this filename is long enough to
						// have a character at this charPosition
						if (strippedNames[index].Length <= charPosition)
							return false;
					
						// if the character at this position doesn't match all previous
						// file names AND we've found a r, g or b character, then update our notion of
						// the charPosition where the colour character is
						if (strippedNames[index][charPosition] != testChar)
							{ nameColourIndex = charPosition; return true; }
					}
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Map a file name onto a colour index
		/// </summary>
		/// <param name="frame">the frame to get the colour index for</param>
		/// <returns>the colour index</returns>
		#region private int ColourBand(Frame frame)
		private int ColourBand(Frame frame)
		{
			string str = RemoveDigits(frame.name).ToLower();

			// no prevailing indication of colour in names, or a name too short to hold one
			if (nameColourIndex < 0 || nameColourIndex >= str.Length)
				return -1;
				
			switch (str[nameColourIndex])
			{
				case 'r':
					return 0;
				case 'g':
					return 1;
				case 'b':
					return 2;
				default:
					return -1;
			}
		}
		#endregion

		/// <summary>
		/// Combine intensities in corresponding pixels in a group of images.
		/// Get information about image pixel scales and alignment from the
		/// world coordinates (pixel-to-world coordinates transformation).
		/// </summary>
		#region DoCombine(node)
		private void DoCombine(DataNode inputNode, bool replaceFrameList)
		{
			List<Frame> frames = inputNode.frameList;
			bool allowSubpixelRegistration = this.allowSubpixelRegistration;
			ResamplingTypes resamplingOption = this.resamplingOption;
            List<Frame> intermediateList = new List<Frame>();
			intermediateList.Clear();

			// RGB image: find the char position in the file names to identify colour
			if (rgbEnabled)
			{
				// attempt to find the colour indicator
				if (!FindNameColourIndex(frames))
				{
                        inputNode.ShowErrorMessage("Cannot distinguish colours from image names");
				}
			}

			DataNode outputNode = (this.OutputNode as DataNode);
			
			// With no reference frame marked, the first frame in the list becomes the reference,
			// and the input node shows a warning.
			Frame referenceFrame = inputNode.frameList.referenceFrame == null ? inputNode.frameList[0] : inputNode.frameList.referenceFrame;
			if (inputNode.frameList.referenceFrame == null)
			{
				referenceFrame.SetAsReferenceFrame (false);
                inputNode.ShowErrorMessage("The reference image has defaulted to the first image in the group");
			}

			xSize = referenceFrame.xSize;
			ySize = referenceFrame.ySize;

			// Create a working image the size of a frame, which will be used to hold and manipulate intermediate data.
			int bandCount = rgbEnabled ? 3 : 1;

			// Colour images always have 3 bands, so let's not waste space
			if (referenceFrame.bSize == 3)
				bandCount = 3;

			using (Image workingImage = new Altevan.ImageObjects.Image (xSize, ySize, 1, 1, bandCount, Altevan.ImageObjects.PixelTypes.Pixel2Byte))
			{
				// Get reference image registration point
				float xReg = referenceFrame.imageAnnotations.Count > 0 ? 
					((ImageMarker)referenceFrame.imageAnnotations[0]).imageLocation.x : 0;
				float yReg = referenceFrame.imageAnnotations.Count > 0 ? 
					((ImageMarker)referenceFrame.imageAnnotations[0]).imageLocation.y : 0;
				bool unusedPoints = false;

				// check that all files are the same dimensions
				ActionNode.ExcludeIncompatibleFrames (inputNode);

				// Count of re-aligned and resized frames for scaling the pixel values
				// we start at three elements in case we're doing rgb
				int[] counts = new int[3];
			
				// list of lists of images. only used in sigma combine
				const int totalBands = 3;
				List<List<ushort[,]>> regAndResizedImages = new List<List<ushort[,]>>();
				for (int band=0; band<totalBands; band++)
					regAndResizedImages.Add (new List<ushort[,]> ());

				// count the included frames that have alignment points
				int combineImages = 0;
				foreach (Frame frame in frames)
				{
					if (!frame.excluded && frame.imageAnnotations.Count > 0)
						combineImages++;
				}

				// check that the reference frame has alignment points (though
				// this isn't a failsafe, as alignment points could be added
				// after image combination!)
				bool autoAlign = combineImages > 1 ? alignImages : false;

				// loop over frames
				foreach (Frame frame in frames)
				{
					// what colour band is this frame
					int colourBand = ColourBand (frame);

					// With RGB on, a frame whose name gives no colour has no band to go into.
					if (frame.excluded || (rgbEnabled && colourBand < 0))
						continue;

					// When aligning, frames without a marker are left out of the stack. The
					// reference frame is kept even without one, and then its shift is zero.
					if (autoAlign && frame.imageAnnotations.Count == 0 && frame != referenceFrame)
					{
						unusedPoints = true;
						continue;
					}

					// Without RGB every frame is counted in counts[0]. The count is taken before
					// the image is processed, so the first intermediate frame is named
					// Unreg1/Reg1.
					counts[rgbEnabled ? colourBand : 0]++;

					float dx = 0;
					float dy = 0;

					// Copy and resize image
					if (autoAlign)
					{
						// Calculate shift needed to align images
                        dx = frame.imageAnnotations.Count > 0 ? xReg - ((ImageMarker)frame.imageAnnotations[0]).imageLocation.x : 0;
                        dy = frame.imageAnnotations.Count > 0 ? yReg - ((ImageMarker)frame.imageAnnotations[0]).imageLocation.y : 0;

						// Truncate alignment offsets if sub-pixel registration not allowed
						if (!allowSubpixelRegistration)
						{
							// Math.Round rounds halves to even, so a shift of 2.5 becomes 2 and
							// 3.5 becomes 4.
							dx = (float) Math.Round (dx);
							dy = (float) Math.Round (dy);
						}
					}

					// shifted and resized image
					Image image = frame.RetrieveRawImage();

					try
					{
						if (this.saveIntermediateImages)
							intermediateList.Add (new Frame (referenceFrame, outputNode.frameList, image, string.Format("Unreg{0}", counts[rgbEnabled ? colourBand : 0])));

						// Shifts the frame by the marker offset and crops it in place to the
						// reference frame size, so all stacked arrays have the same dimensions.
						image.ExtractRectangle (image, resamplingOption, new Altevan.ImageObjects.Point (-dx, -dy), xSize, ySize, 1, false);

						if (this.saveIntermediateImages)
							intermediateList.Add (new Frame (referenceFrame, outputNode.frameList, image, string.Format("Reg{0}", counts[rgbEnabled ? colourBand : 0])));

						if (this.sigmaCombineEnabled)
						{
							// virtual memory exception
							try
							{
								// get image array
								ushort[,] imageArray = new ushort[ySize, xSize];
								image.GetPixels(imageArray);
								
								// stack into rgb or normal list
								regAndResizedImages[rgbEnabled ? ColourBand(frame) : 0].Add(imageArray);
							}
							catch
							{
								MessageBox.Show("Combine: not enough virtual memory to process all frames");
								// An allocation failure stops the frame loop. The frames already
								// collected are still combined, and the finally block still
								// disposes the current image.
								break;
							}
						}
						// stack into rgb or normal image
						else
						{
							// rgb
							if (rgbEnabled)
							{
								ushort[,] imageArray = new ushort[ySize, xSize];
								image.GetPixels(imageArray);
      
                                // A single frame is placed in its own band of a 3-band image, so
                                // adding it touches only that band of the working image.
                                using (Image cImage = new Image(xSize, ySize, 1, 1, 3, PixelTypes.Pixel2Byte))
                                {
                                    cImage.SetPixels(0, 0, 0, 0, colourBand, imageArray);
                                    workingImage.Add(cImage);
                                }
							}
							// plain
							else
							{
								workingImage.Add (image);
							}
						}
					}
					finally
					{
						// The raw image is disposed on every path, including skipped-by-break and
						// exception paths.
						if (image != null)
							image.Dispose ();
					}
				}

				if (sigmaCombineEnabled)
				{
					double[,] combinedArray = new double[ySize, xSize];

					// combine arrays
					if(rgbEnabled)
					{
						for (int colour=0; colour<3; colour++)
						{
							SigmaCombineImages(regAndResizedImages[colour], combinedArray);
							workingImage.SetPixels (0, 0, 0, 0, colour, combinedArray);
						}
					}
					else
					{
						SigmaCombineImages(regAndResizedImages[0], combinedArray);
						workingImage.SetPixels (combinedArray);
					}
				}
				// divide pixel values by number of images to get true average
				else
				{
					// divide pixel values by number of images to get true average
					if (rgbEnabled)
					{
						for (int colour=0; colour< 3; colour++)
						{
							Altevan.ImageObjects.Point origin = new Altevan.ImageObjects.Point (0, 0, 0, 0, colour);
							// Restricts the division to one band, because each band has its own
							// frame count.
							workingImage.SetROICuboid (origin, 0, 0, 0, 0, 1);
							workingImage.Divide (counts[colour]);
						}
						// Clears the band restriction so later uses of the working image cover all
						// bands.
						workingImage.SetROINone ();
					}
					else
						workingImage.Divide (workingImage, counts[0]);
				}

				// Report error conditions
                if (alignImages)
                {
                    if (combineImages < 2)
                    {
                        outputNode.ShowErrorMessage("Too few alignment points - frames have been combined without them");
                    }
                    else if (unusedPoints)
                    {
                        outputNode.ShowErrorMessage("Frames without alignment points have been ignored");
                    }
                }

				// Add processed frame to the list of new output frames
				intermediateList.Add (new Frame (referenceFrame, outputNode.frameList, workingImage, outputNode.Name));
			}

			// store the combined frame and any intermediate frames in the output node
			outputNode.frameList.SetData(intermediateList);
		}
		#endregion

		#region private void SigmaCombineImages(List<ushort[,]> arrayList, double[,] combinedArray)
		private void SigmaCombineImages(List<ushort[,]> arrayList, double[,] combinedArray)
		{
			// Reused for every pixel, so it holds exactly one value per frame in the band.
			ushort[] vals = new ushort[arrayList.Count];

			int exclusionLimit;
			if(useManualExclusionLimit)
				exclusionLimit = manualExclusionLimit;
            else
                exclusionLimit = (int)((float)arrayList.Count * 0.2 + 0.5);

			float exclusionThreshold;

			// The threshold compares squared deviations. Below 4 frames it is 0, so any value off
			// the mean counts as extreme, up to the limit. From 4 to 19 frames it is count - 3, so
			// 10 frames give 7. From 20 frames on it is 16, which is four times the RMS deviation
			// of the rest.
			if (useManualExclusionThreshold)
				exclusionThreshold = manualExclusionThreshold;
			else if (arrayList.Count < 4)
				exclusionThreshold = 0;
			else if (arrayList.Count < 20)
				exclusionThreshold  = arrayList.Count - 3;
			else
				exclusionThreshold = 16;

			// report pixel statistics, for a report pixel that lies inside the reference frame
			if (reportPixelStatistics && reportPixelX < xSize && reportPixelY < ySize)
			{
				// get the array for averaging and calculate the statistics
				string strMsg = string.Format("Sigma Combine at pixel ({0}, {1}):", reportPixelX, reportPixelY);

				strMsg += string.Format("\n\nexclusionLimit = {0}, exclusionThreshold = {1}", exclusionLimit, exclusionThreshold);
				
				strMsg += "\n\nInput values:";
				int n = 0;
				foreach (ushort[,] imageArray in arrayList)
				{
					// The report pixel is indexed as [y, x] in every frame array; both
					// coordinates were checked against the reference frame size above.
					vals[n++] = imageArray[reportPixelY, reportPixelX];

					strMsg += string.Format("  {0}", imageArray[reportPixelY, reportPixelX]);
				}
				
				ushort val = SigmaCombinePixel(vals, arrayList.Count, 
					exclusionLimit, exclusionThreshold);

				strMsg += string.Format("\n\nOutput value: {0}", val);

				MessageBox.Show(strMsg);

				// for rerunning
				val = SigmaCombinePixel(vals, arrayList.Count, 
					exclusionLimit, exclusionThreshold);
			}
			 
			// sigma combine
			for (int y=0; y<ySize; y++)
				for (int x=0; x<xSize; x++)
				{
					// combine pixels using sigma-combine in this band
					int index = 0;
					foreach (ushort[,] imageArray in arrayList)
						vals[index++] = imageArray[y, x];

					combinedArray[y, x] = SigmaCombinePixel(vals, arrayList.Count, 
						exclusionLimit, exclusionThreshold);
				}
		}
		#endregion
	
		/// <summary>
		/// Combine pixel using sigma-combining algorithm
		/// </summary>
		#region private ushort SigmaCombinePixel(ushort[] vals, int nVals, int exclusionLimit, float exclusionThreshold)
		ushort SigmaCombinePixel(ushort[] vals, int nVals, int exclusionLimit, float exclusionThreshold)
		{
			// Marks which values are still in the mean. An empty vals array gives a NaN mean.
			bool [] haveVal = new bool [nVals];

			// Calculate mean intensity value
            ulong sum = 0;
			for (int i=0; i<nVals; i++)
			{
				sum += vals[i];
                haveVal[i] = true;
			}
			float n = nVals;
			float mean = (float) sum / n;

			// Discard extreme values
			for (int k=0; k<exclusionLimit; k++)
			{
				// Find maximum deviation from mean
				float deviation = 0;
                int index = 0;
				float maxDeviation = 0;

				for (int i=0; i<nVals; i++)
				{
                    if (haveVal[i])
                    {
                        float dif = (float)vals[i] - mean;

                        float squaredDif = dif * dif;

                        deviation += squaredDif;

                        if (squaredDif > maxDeviation)
                        {
                            maxDeviation = squaredDif;
                            index = i;
                        }
                    }
				}
				// After this decrement n counts the kept values without the candidate, so the
				// threshold below is the mean squared deviation of the other values only.
				--n;

				// Test against threshold
                float threshold = (deviation - maxDeviation) / n;

				// A value is dropped when its squared deviation exceeds exclusionThreshold times
				// the mean squared deviation of the others. Example: values 10, 10, 10, 40 give
				// mean 17.5; the squared deviations are 56.25 three times and 506.25, so threshold
				// = (675 - 506.25) / 3 = 56.25, and 506.25 > 56.25 * 1 drops the 40.
				if (maxDeviation > threshold * exclusionThreshold)
				{
					// If more than threshold, delete it and recalculate mean
					haveVal[index] = false;
					// n already counts the values that remain, so this is (oldMean * (n + 1) - v)
					// / n rewritten. In the example, 17.5 + (17.5 - 40) / 3 = 10.
					mean += (mean - vals[index])/n;		// since vals[index] is not included in mean, add to it rather than subtracting
				}
				else		// no pixels exceed threshold
					break;
			}

			// The mean is our output value, so round it to the nearest integer
			return (ushort) (mean + 0.5);
		}
		#endregion
	
		// Context menu
		#region public override ContextMenu RightClickMenu()
		public override ContextMenu RightClickMenu ()
		{
			ContextMenu pMenu = base.RightClickMenu();

			pMenu.MenuItems.Add(new MenuItem("-"));

			MenuItem pAlignImages = new MenuItem("Stack images using alignment offsets");
			pAlignImages.Checked = alignImages;
			pMenu.MenuItems.Add(pAlignImages);
			pAlignImages.Click += new EventHandler(OnToggleAlignImages);

			MenuItem pSigmaCombine = new MenuItem("Stack images using sigma combine");
			pSigmaCombine.Checked = sigmaCombineEnabled;
			pMenu.MenuItems.Add(pSigmaCombine);
			pSigmaCombine.Click += new EventHandler(OnToggleSigmaCombineEnabled);

			MenuItem pEnableRgb = new MenuItem("Enable RGB");
			pEnableRgb.Checked = rgbEnabled;
			pMenu.MenuItems.Add(pEnableRgb);
			pEnableRgb.Click += new EventHandler(OnToggleRgbEnabled);


			// advanced options
			if (GlobalProperties.ShowAdvancedOptions)
			{
				pMenu.MenuItems.Add(new MenuItem("-"));

				// Sub-pixel registration option
				MenuItem pAllowSubpixelRegistration = new MenuItem("Allow sub-pixel registration");
				pAllowSubpixelRegistration.Checked = allowSubpixelRegistration;
				// Sub-pixel registration only applies when aligning.
				pAllowSubpixelRegistration.Enabled = alignImages;
				pMenu.MenuItems.Add(pAllowSubpixelRegistration);
				pAllowSubpixelRegistration.Click += new EventHandler(OnToggleAllowSubpixelRegistration);

				// Resampling method
				MenuItem pResampling = new MenuItem("Resampling method");
				pResampling.Enabled = alignImages && allowSubpixelRegistration;

				MenuItem pBilinear = new MenuItem("Bilinear");
				pBilinear.Checked = resamplingOption == ResamplingTypes.Bilinear;
				// The current choice is disabled so that picking it again does not trigger a
				// reprocess.
				pBilinear.Enabled = !(resamplingOption == ResamplingTypes.Bilinear);
				pBilinear.Click += new EventHandler (OnSelectBilinearResamplingOption);
				pResampling.MenuItems.Add(pBilinear);

				MenuItem pBicubic = new MenuItem("Bicubic");
				pBicubic.Checked = resamplingOption == ResamplingTypes.Bicubic;
				pBicubic.Enabled = !(resamplingOption == ResamplingTypes.Bicubic);
				pBicubic.Click += new EventHandler (OnSelectBicubicResamplingOption);
				pResampling.MenuItems.Add(pBicubic);

				MenuItem pNone = new MenuItem("Nearest neighbour");
				pNone.Checked = resamplingOption == ResamplingTypes.NearestNeighbour;
				pNone.Enabled = !(resamplingOption == ResamplingTypes.NearestNeighbour);
				pNone.Click += new EventHandler (OnSelectNearestNeighbourResamplingOption);
				pResampling.MenuItems.Add(pNone);

				pMenu.MenuItems.Add(pResampling);

				pMenu.MenuItems.Add(new MenuItem("-"));

				// save intermediate images
				MenuItem pSaveIntermediateImages = new MenuItem("Save intermediate images");
				pSaveIntermediateImages.Checked = saveIntermediateImages;
				pMenu.MenuItems.Add(pSaveIntermediateImages);
				pSaveIntermediateImages.Click += new EventHandler (OnToggleSaveIntermediateImages);

				pMenu.MenuItems.Add(new MenuItem("-"));

				// report pixel
				MenuItem pReportPixelStatistics = new MenuItem("Report pixel statistics");
				pReportPixelStatistics.Enabled = this.sigmaCombineEnabled;
				pReportPixelStatistics.Checked = reportPixelStatistics;
				pMenu.MenuItems.Add(pReportPixelStatistics);
				pReportPixelStatistics.Click += new EventHandler (OnToggleReportPixelStatistics);

				MenuItem pReportPixelX = new MenuItem(string.Format("X coordinate of report pixel ({0})...", reportPixelX));
				pReportPixelX.Enabled = this.reportPixelStatistics;
				pMenu.MenuItems.Add(pReportPixelX);
				pReportPixelX.Click += new EventHandler (OnChangeReportPixelX);

				MenuItem pReportPixelY = new MenuItem(string.Format("Y coordinate of report pixel ({0})...", reportPixelY) );
				pReportPixelY.Enabled = this.reportPixelStatistics;
				pMenu.MenuItems.Add(pReportPixelY);
				pReportPixelY.Click += new EventHandler (OnChangeReportPixelY);

				pMenu.MenuItems.Add(new MenuItem("-"));

				// manual exclusion limit
				MenuItem pUseManualExclusionLimit = new MenuItem("Use manual exclusion limit");
				pUseManualExclusionLimit.Enabled = this.sigmaCombineEnabled;
				pUseManualExclusionLimit.Checked = useManualExclusionLimit;
				pMenu.MenuItems.Add(pUseManualExclusionLimit);
				pUseManualExclusionLimit.Click += new EventHandler (OnToggleUseManualExclusionLimit);

				MenuItem pExclusionLimit = new MenuItem(string.Format("Exclusion limit ({0})...", manualExclusionLimit));
				pExclusionLimit.Enabled = this.useManualExclusionLimit;
				pMenu.MenuItems.Add(pExclusionLimit);
				pExclusionLimit.Click += new EventHandler (OnChangeManualExclusionLimit);

				pMenu.MenuItems.Add(new MenuItem("-"));


				// manual exclusion threshold
				MenuItem pUseManualExclusionThreshold = new MenuItem("Use manual exclusion threshold");
				pUseManualExclusionThreshold.Enabled = this.sigmaCombineEnabled;
				pUseManualExclusionThreshold.Checked = useManualExclusionThreshold;
				pMenu.MenuItems.Add(pUseManualExclusionThreshold);
				pUseManualExclusionThreshold.Click += new EventHandler (OnToggleUseManualExclusionThreshold);

				MenuItem pExclusionThreshold = new MenuItem(string.Format("Squared exclusion threshold ({0})...", manualExclusionThreshold));
				pExclusionThreshold.Enabled = this.useManualExclusionThreshold;
				pMenu.MenuItems.Add(pExclusionThreshold);
				pExclusionThreshold.Click += new EventHandler (OnChangeManualExclusionThreshold);
			}

			return pMenu;
		}
		#endregion

		#region private void OnSelectBilinearResamplingOption(object sender, EventArgs e)
		private void OnSelectBilinearResamplingOption(object sender, EventArgs e)
		{
			resamplingOption = ResamplingTypes.Bilinear;
			Process (false);
		}
		#endregion
		#region private void OnSelectBicubicResamplingOption(object sender, EventArgs e)
		private void OnSelectBicubicResamplingOption(object sender, EventArgs e)
		{
			resamplingOption = ResamplingTypes.Bicubic;
			Process (false);
		}
		#endregion
		#region private void OnSelectNearestNeighbourResamplingOption(object sender, EventArgs e)
		private void OnSelectNearestNeighbourResamplingOption(object sender, EventArgs e)
		{
			resamplingOption = ResamplingTypes.NearestNeighbour;
			Process (false);
		}
		#endregion

		#region private void OnToggleAlignImages(object sender, EventArgs e)
		private void OnToggleAlignImages(object sender, EventArgs e)
		{
			// Only the two persisted options back up the workflow before reprocessing.
			alignImages = !alignImages;
			GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
			Process(false);
		}
		#endregion
		#region private void OnToggleSigmaCombineEnabled(object sender, EventArgs e)
		private void OnToggleSigmaCombineEnabled(object sender, EventArgs e)
		{
			sigmaCombineEnabled = !sigmaCombineEnabled;
			GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
			Process(false);
		}
		#endregion
		#region private void OnToggleRgbEnabled(object sender, EventArgs e)
		private void OnToggleRgbEnabled(object sender, EventArgs e)
		{
			rgbEnabled = !rgbEnabled;
			Process(false);
		}
		#endregion

		#region private void OnToggleAllowSubpixelRegistration(object sender, EventArgs e)
		private void OnToggleAllowSubpixelRegistration(object sender, EventArgs e)
		{
			allowSubpixelRegistration = !allowSubpixelRegistration;
			Process (false);
		}
		#endregion

		#region private void OnToggleSaveIntermediateImages(object sender, EventArgs e)
		private void OnToggleSaveIntermediateImages(object sender, EventArgs e)
		{
			saveIntermediateImages = !saveIntermediateImages;
			Process (false);
		}
		#endregion

		#region private void OnToggleReportPixelStatistics(object sender, EventArgs e)
		private void OnToggleReportPixelStatistics(object sender, EventArgs e)
		{
			// No reprocess happens here, so the report appears at the next sigma combine.
			reportPixelStatistics = !reportPixelStatistics;
		}
		#endregion
		#region private void OnChangeReportPixelX(object sender, EventArgs e)
		private void OnChangeReportPixelX(object sender, EventArgs e)
		{
			int newValue;

			Dialog pdlgPixelX = new Dialog("Combine", "Report pixel X", reportPixelX.ToString());

			pdlgPixelX.ShowDialog();
            
			try
			{
				// Parse errors and negative values both end in the catch, and the stored value
				// stays unchanged.
				newValue = Convert.ToInt32 (pdlgPixelX.Value);
				if (newValue<0)
					throw new ArgumentOutOfRangeException ();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value which lies within the image");
				return;
			}

			// No reprocess happens here, so the new X is used at the next processing.
			this.reportPixelX = newValue;
		}
		#endregion
		#region private void OnChangeReportPixelY(object sender, EventArgs e)
		private void OnChangeReportPixelY(object sender, EventArgs e)
		{
			int newValue;

			Dialog pdlgPixelY = new Dialog("Combine", "Report pixel Y", reportPixelY.ToString());

			pdlgPixelY.ShowDialog();
            
			try
			{
				newValue = Convert.ToInt32 (pdlgPixelY.Value);
				if (newValue<0)
					throw new ArgumentOutOfRangeException ();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value which lies within the image");
				return;
			}

			this.reportPixelY = newValue;

			Process (false);
		}
		#endregion

		#region private void OnToggleUseManualExclusionThreshold(object sender, EventArgs e)
		private void OnToggleUseManualExclusionThreshold(object sender, EventArgs e)
		{
			useManualExclusionThreshold = !useManualExclusionThreshold;
			Process (false);
		}
		#endregion
		#region private void OnChangeManualExclusionThreshold(object sender, EventArgs e)
		private void OnChangeManualExclusionThreshold(object sender, EventArgs e)
		{
			float newValue;

			Dialog pdlgThreshold = new Dialog("Combine", "Squared exclusion threshold", manualExclusionThreshold.ToString());

			pdlgThreshold.ShowDialog();
            
			try
			{
				// Convert.ToSingle parses with the current culture's decimal separator.
				newValue = Convert.ToSingle (pdlgThreshold.Value);
				if (newValue<0)
					throw new ArgumentOutOfRangeException ();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value no less than zero");
				return;
			}

			this.manualExclusionThreshold = newValue;
			Process (false);
		}
		#endregion

		#region private void OnToggleUseManualExclusionLimit(object sender, EventArgs e)
		private void OnToggleUseManualExclusionLimit(object sender, EventArgs e)
		{
			useManualExclusionLimit = !useManualExclusionLimit;
			Process (false);
		}
		#endregion
		#region private void OnChangeManualExclusionLimit(object sender, EventArgs e)
		private void OnChangeManualExclusionLimit(object sender, EventArgs e)
		{
			int newValue;

			Dialog pdlgLimit = new Dialog("Combine", "Exclusion limit", manualExclusionLimit.ToString());

			pdlgLimit.ShowDialog();
            
			try
			{
				newValue = Convert.ToInt32 (pdlgLimit.Value);
				if (newValue<0)
					throw new ArgumentOutOfRangeException ();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value no less than zero");
				return;
			}

			this.manualExclusionLimit = newValue;
			Process (false);
		}
		#endregion

		private bool alignImages = true;
		private bool allowSubpixelRegistration;
		private ResamplingTypes resamplingOption;

		private bool sigmaCombineEnabled;
		private int manualExclusionLimit = 1;
		private float manualExclusionThreshold = 1f;
		/// <summary>
		/// -1 means no colour character position has been found in the file names.
		/// </summary>
		private int nameColourIndex = -1;
		private bool rgbEnabled;

		private bool saveIntermediateImages;

		// report pixel statistics
		private bool reportPixelStatistics;
		private int reportPixelX;
		private int reportPixelY;

		// manual exclusion
		private bool useManualExclusionLimit;
		private bool useManualExclusionThreshold;

		// the size of the reference frame
		private int xSize;
		private int ySize;
	}

}

/*
 * Removes dark-frame structure from light frames using one master dark. Process builds two images
 * from the dark frame. The first is a mask of valid pixels, meaning pixels whose difference from a
 * smoothed copy falls within a band of standard deviations around the mean. The second is a
 * background map smoothed over valid pixels only. Each non-excluded light frame then has its
 * defect pixels replaced by a mask-weighted local average and the background map subtracted. The
 * results become the output node's frame list before processing passes downstream. Thresholds,
 * filter widths, erosion size and two flags live in fields that the advanced right-click menu
 * changes.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing;
using Altevan.ImageObjects;
using Dawn.Properties;
using Image = Altevan.ImageObjects.Image;

namespace Dawn
{
	public class DarkMagic : ActionNode, IXmlSerializable
	{
		/// <summary>
		/// Half-width of the valid band in standard deviations; with a residual mean of 0 and SD of
		/// 10, the default 1.5 accepts residuals from -15 to 15.
		/// </summary>
		double defectMaskThreshold = 1.5;
		double backgroundMapFilterWidth = 0.97;
		double pixelRepairFilterWidth = 0.5;
		/// <summary>
		/// Size of the square used to erode the valid-pixel mask; eroding the set pixels widens
		/// each defect region.
		/// </summary>
		double defectMaskErodeMaskSize = 0.0;
		bool saveIntermediateImages = false;
		bool showDiagnostics = false;

		public DarkMagic(string label) : base(label, Resources.MBlack,  2)
		{
			// Order matters: Process reads input 0 as the master dark and input 1 as the light
			// frames.
			inputNodeNames = new string[] {"Master dark", "Light frames"};
		}

		public DarkMagic(Node node) : this(node.Name)
		{
		}

		public DarkMagic() : this("Dark Magic")
		{
		}
		
		public override Node Clone()
		{
			return new DarkMagic(this);
		}

		public override void Process(bool replaceFrameList)
		{
			Invalidate();
			
			//Cast the input nodes
			DataNode darkNode = GetInputNode(0) as DataNode;
			if (darkNode == null || darkNode.frameList.Empty())
				return; //Nothing to process
			DataNode lightNode = GetInputNode(1) as DataNode;
			if (lightNode == null || lightNode.frameList.Empty())
				return; //Nothing to process
			Frame darkFrame = darkNode.frameList.referenceFrame;
			// Light frames are checked against the dark's reference frame; if none are compatible
			// the node returns before the wait cursor is set.
			if (!ExcludeIncompatibleFrames(lightNode, darkFrame))
				return; //No compatible frames available
			
			GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			//Check frames and record error messages
			lightNode.ClearErrorMessages();
			darkNode.ClearErrorMessages();
			// Extra dark frames are only reported, never used.
			if (darkNode.frameList.NonexcludedCount() > 1)
				darkNode.ShowErrorMessage("Dark magic only takes one dark frame - the reference frame has been used");
			
			//Set the frames for processing
			FrameList lightList = lightNode.frameList;
			DataNode outputNode = OutputNode as DataNode;
			FrameList subtractionList = new FrameList(outputNode);
			subtractionList.Clear();
			
			//Calculate defect mask
			using (Image darkFrameImage = darkFrame.GetRawDataAsDoublePrecisionImage())
			using (Image defectMask = CreateDefectMask(darkFrameImage))
			using (Image backgroundMap = CreateBackgroundMap(darkFrameImage, defectMask))
			using (Image filteredDefectMask = CreateImage(defectMask, PixelTypes.PixelFloat))
			using (Image invertedDefectMask = CreateImage(defectMask, PixelTypes.PixelFloat))
			{
				// Intermediate images are placed at the front of the output list, ahead of the
				// processed light frames.
				if (saveIntermediateImages)
				{
					subtractionList.Add(new Frame(darkFrame, outputNode.frameList, defectMask, "Defect mask"));
					subtractionList.Add(new Frame(darkFrame, outputNode.frameList, backgroundMap, "Background map"));
				}

				// Must use the same width as the light-frame filter in DoDarkMagic, which divides
				// its filtered image by this one to form a mask-weighted average.
				filteredDefectMask.RecursiveSpatialFilter(defectMask, (float)pixelRepairFilterWidth);
				// The inverted mask is set on defect pixels, so DoDarkMagic writes repaired values
				// only there.
				invertedDefectMask.LogicalNOT(defectMask);
				
				//Process light frames and add to the subtraction list
				foreach (Frame lightFrame in lightList)
					if (!lightFrame.excluded)
					{

						using (Image targetImage = lightFrame.GetRawDataAsDoublePrecisionImage())
						{
							// The mask images are shared by every light frame and disposed only
							// after the loop ends.
							DoDarkMagic(targetImage, defectMask, filteredDefectMask, invertedDefectMask, backgroundMap);
							subtractionList.Add(new Frame(lightFrame, outputNode.frameList, targetImage, lightFrame.name));
						}
					}
			}
			
			//Create the new frame list - this clears the error status
			outputNode.frameList.SetData(subtractionList);
			
			GlobalProperties.topLevelForm.Cursor = Cursors.Default;
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			//Propagate process to the node downstream
			PropagateProcess(replaceFrameList);
		}

		Image CreateDefectMask(Image darkFrameImage)
		{
			string info = "";
			Image defectMask = CreateImage(darkFrameImage, PixelTypes.PixelBoolean);

			double min, max, av, sd;
			using (Image filteredImage = CreateImage(darkFrameImage, PixelTypes.PixelFloat))
			{
				// This smoothing width is fixed at 0.97 and does not follow
				// backgroundMapFilterWidth.
				filteredImage.RecursiveSpatialFilter(darkFrameImage, 0.97f);
				// Subtracting the smoothed copy leaves only small-scale deviations, so the
				// statistics below describe isolated outliers rather than gradual gradients.
				filteredImage.Subtract(darkFrameImage, filteredImage);
				filteredImage.PixelStatistics(out min, out max, out av, out sd);
				info += string.Format("Dark frame minus smoothed dark frame: pixel min = {0} max = {1} mean = {2} SD = {3}\n", min, max, av, sd);

				//Threshold this dark frame to find pixel errors
				double multiplier = defectMaskThreshold;

				min = av - multiplier * sd;
				max = av + multiplier * sd;
				info += string.Format("Defect mask: valid pixel range is from {0} to {1}\n", min, max);
				// Pixels whose residual lies inside the band are set, so the mask marks good
				// pixels and leaves defects clear.
				defectMask.SetWhereWithin(filteredImage, (float)min, (float)max);
			}
			defectMask.ErodeWithSquare(defectMask, (float)defectMaskErodeMaskSize);
			
			if (showDiagnostics)
			{
                double min2, max2, av2, sd2;  
                defectMask.PixelStatistics(out min2, out max2, out av2, out sd2);   
                // The mask mean is the fraction of set pixels, so one minus it is the defect
                // fraction; a mean of 0.98 reports 0.02.
                double excludedFraction = 1.0 - av2;
                info += string.Format("Defect mask: fraction of pixels excluded = {0}", excludedFraction);
                MessageBox.Show(info);
			}

			return defectMask;
		}
		
		Image CreateBackgroundMap(Image darkImage, Image defectMask)
		{
			Image backgroundMap = CreateImage(darkImage, PixelTypes.PixelFloat);
			using (Image filteredImage = CreateImage(darkImage, PixelTypes.PixelFloat))
			using (Image filteredMask = CreateImage(darkImage, PixelTypes.PixelFloat))
			{
				// Smoothing dark-times-mask and dividing by the smoothed mask averages valid
				// pixels only; if half a neighbourhood is masked, both filtered values drop by
				// about half and the ratio stays the valid-pixel mean.
				filteredImage.Multiply(darkImage, defectMask);
				filteredImage.RecursiveSpatialFilter(filteredImage, (float)backgroundMapFilterWidth);
				filteredMask.RecursiveSpatialFilter(defectMask, (float)backgroundMapFilterWidth);
				backgroundMap.Divide(filteredImage, filteredMask);
			}
			return backgroundMap;
		}
		
		void DoDarkMagic(Image mainImage, Image defectMask, Image fltDefectMask, Image invDefectMask, Image backgroundMap)
		{
			// Zeroes defect pixels so they contribute nothing to the local average computed next.
			mainImage.Multiply(mainImage, defectMask);
			using (Image tempImage = CreateImage(mainImage, PixelTypes.PixelFloat))
			{
				tempImage.RecursiveSpatialFilter(mainImage, (float)pixelRepairFilterWidth);
				// Dividing by the filtered mask turns the filtered sum into an average over valid
				// neighbours only.
				tempImage.Divide(tempImage, fltDefectMask);
				tempImage.Multiply(tempImage, invDefectMask);
				// The estimate is added only where the pixel was zeroed, so valid pixels keep
				// their values.
				mainImage.Add(mainImage, tempImage);
			}
			// The background is removed last, with the bounds 0 and 65535 passed to the
			// subtraction.
			mainImage.Subtract(mainImage, backgroundMap, 0, 65535);
		}
		
		public override ContextMenu RightClickMenu()
		{
			ContextMenu menu = base.RightClickMenu();
			// These settings appear only while advanced options are shown.
			if (GlobalProperties.ShowAdvancedOptions)
			{
				menu.MenuItems.Add(new MenuItem("-"));
				
				MenuItem changeDefectMaskThresholdItem = new MenuItem("Defect mask threshold...");
				menu.MenuItems.Add(changeDefectMaskThresholdItem);
				changeDefectMaskThresholdItem.Click += this.OnChangeDefectMaskThreshold;
				
				MenuItem changeDefectMaskErodeMaskSizeItem = new MenuItem("Defect mask erode mask size...");
				menu.MenuItems.Add(changeDefectMaskErodeMaskSizeItem);
				changeDefectMaskErodeMaskSizeItem.Click += this.OnChangeDefectMaskErodeMaskSize;
				
				MenuItem filterWidthItem = new MenuItem("Background map filter width...");
				menu.MenuItems.Add(filterWidthItem);
				filterWidthItem.Click += this.OnChangeBackgroundMapFilterWidth;
				
				MenuItem pixelRepairFilterWidthItem = new MenuItem("Pixel repair filter width...");
				menu.MenuItems.Add(pixelRepairFilterWidthItem);
				pixelRepairFilterWidthItem.Click += this.OnChangePixelRepairFilterWidth;
				
				menu.MenuItems.Add(new MenuItem("-"));
				
				MenuItem saveIntermediateImagesItem = new MenuItem("Save intermediate images");
				// The check mark mirrors the current flag; clicking toggles it.
				saveIntermediateImagesItem.Checked = saveIntermediateImages;
				menu.MenuItems.Add(saveIntermediateImagesItem);
				saveIntermediateImagesItem.Click += this.OnChangeSaveIntermediateImagesOption;
				
				MenuItem showDiagnosticsItem = new MenuItem("Show diagnostics");
				showDiagnosticsItem.Checked = showDiagnostics;
				menu.MenuItems.Add(showDiagnosticsItem);
				showDiagnosticsItem.Click += this.OnChangeShowDiagnosticsOption;
			}
			return menu;
		}

		void OnChangeDefectMaskThreshold(object sender, EventArgs e)
		{
			Dialog dialog = new Dialog("Dark Magic", "Defect mask threshold", defectMaskThreshold.ToString());
			dialog.ShowDialog();
			// Parsed with the current culture; text that is not a number is refused with a
			// message and the old value kept.
			double value;
			if (!Double.TryParse(dialog.Value, out value))
			{
				MessageBox.Show("Illegal value");
				return;
			}
			defectMaskThreshold = value;
			Process(false);
		}
		
		void OnChangeDefectMaskErodeMaskSize(object sender, EventArgs e)
		{
			Dialog dialog = new Dialog("Dark Magic", "Defect mask erode mask size", defectMaskErodeMaskSize.ToString());
			dialog.ShowDialog();
			double value;
			if (!Double.TryParse(dialog.Value, out value))
			{
				MessageBox.Show("Illegal value");
				return;
			}
			defectMaskErodeMaskSize = value;
			Invalidate();
			Process(false);
		}
		
		void OnChangeBackgroundMapFilterWidth(object sender, EventArgs e)
		{
			Dialog dialog = new Dialog("Dark Magic", "Background map filter width", backgroundMapFilterWidth.ToString());
			dialog.ShowDialog();
			double value;
			if (!Double.TryParse(dialog.Value, out value))
			{
				MessageBox.Show("Illegal value");
				return;
			}
			backgroundMapFilterWidth = value;
			Process(false);
		}
		
		void OnChangePixelRepairFilterWidth(object sender, EventArgs e)
		{
			Dialog dialog = new Dialog("Dark Magic", "Pixel repair filter width", pixelRepairFilterWidth.ToString());
			dialog.ShowDialog();
			double value;
			if (!Double.TryParse(dialog.Value, out value))
			{
				MessageBox.Show("Illegal value");
				return;
			}
			pixelRepairFilterWidth = value;
			Process(false);
		}
		
		void OnChangeSaveIntermediateImagesOption(object sender, EventArgs e)
		{
			// The output list changes with this flag, so every toggle reprocesses.
			saveIntermediateImages = !saveIntermediateImages;
			Process(false);
		}
		
		void OnChangeShowDiagnosticsOption(object sender, EventArgs e)
		{
			showDiagnostics = !showDiagnostics;
			// Turning diagnostics off changes no output, so only switching on reprocesses, which
			// then shows the message box.
			if (showDiagnostics)
				Process(false);
		}
	}
}

/*
 * Converts raw Bayer-mosaic frames into colour or single-channel images. Process takes the single
 * input node. DoDebayer picks a Bayer offset for each frame: the frame's own offset when the
 * option is Auto, otherwise one read from the selected option string. ApplyDebayer then fills the
 * three channels by averaging the neighbours of each pixel. The output option and offset index
 * come from the right-click menu and are saved to and loaded from XML. Each menu change backs up
 * the workflow and reprocesses, and the results replace the output node's frame list before
 * processing continues downstream.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.Drawing;
using Altevan.ImageObjects;
using Dawn.Properties;
using Image = Altevan.ImageObjects.Image;
using Point = System.Drawing.Point;

namespace Dawn
{
	public class Debayer : ActionNode, IXmlSerializable
	{
		/// <summary>
		/// Declaration order matters: ApplyDebayer treats value 0 as three-channel output and
		/// subtracts one from the others to pick a channel, and the menu maps item index to value.
		/// </summary>
		enum OutputOptions { Colour, Red, Green, Blue };
		OutputOptions outputOption;
		/// <summary>
		/// Index into bayerOptionList; the default 0 selects Auto.
		/// </summary>
		int bayerOptionIndex;

		public override void WriteXml(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("debayer");
			xmlWriter.WriteElementString("outputOption", outputOption.ToString());
			xmlWriter.WriteElementString("bayerOptionIndex", bayerOptionIndex.ToString());
			xmlWriter.WriteEndElement();
		}
		
		public override void ReadXml(XmlReader xmlReader)
		{
			// Consumes the enclosing node element as well as the debayer element, reading the two
			// values in the order WriteXml writes them; Enum.Parse ignores case here.
			xmlReader.ReadStartElement("node");
			xmlReader.ReadStartElement("debayer");
			string readOutputOption = xmlReader.ReadElementString("outputOption");
			outputOption = (OutputOptions)Enum.Parse(typeof(OutputOptions), readOutputOption, true);
			string readBayerOptionIndex = xmlReader.ReadElementString("bayerOptionIndex");
			bayerOptionIndex = int.Parse(readBayerOptionIndex);
			xmlReader.ReadEndElement();
			xmlReader.ReadEndElement();
		}
		
		ColourBalancer colourBalancer = new ColourBalancer();
		
		public Debayer(string label) : base(label, Resources.DebayerIcon, 1)
		{
			inputNodeNames = new string[] {"Input files"};
		}
		
		public Debayer(Node node) : this(node.Name)
		{
		}
		
		public Debayer() : this("Debayer")
		{
		}
		
		public override Node Clone()
		{
			return new Debayer(this);
		}

		public override void Process(bool replaceFrameList)
		{
			Invalidate();

			//Get the input node
			DataNode inputNode = GetInputNode() as DataNode;
			if (inputNode == null || inputNode.frameList.Empty())
				return; //Nothing to process

			GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			//Check frames and record error messages
			DataNode outputNode = OutputNode as DataNode;
			outputNode.ClearErrorMessages();
			DoDebayer(inputNode, replaceFrameList);

			GlobalProperties.topLevelForm.Cursor = Cursors.Default;
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			PropagateProcess(replaceFrameList);
		}
		
		void DoDebayer(DataNode inputNode, bool replaceFrameList)
		{
			List<Frame> inputList = inputNode.frameList;
			List<Frame> processList = new List<Frame>();
			processList.Clear();
			DataNode outputNode = OutputNode as DataNode;

			//image offset is the array offset applied to the upper left pixel when debayering
			//the values 0 or 1 correspond to the following possible Bayer filter alignments:
			//xOffset  yOffset
			//0        0
			//1        0
			//0        1
			//1        1
			Point bayerOffset;
			
			foreach (Frame inputFrame in inputList)
			{
				//Debayer the frame and add it to the processList
				if (!inputFrame.excluded)
				{
					if (bayerOptionIndex == 0)
					{
						// With Auto, one frame without a known offset stops the whole run and
						// leaves the output list unchanged, while Process still resets the cursor
						// and propagates.
						if (inputFrame.bayerOffset == Frame.unknownBayerOffset)
						{	
							MessageBox.Show("Bayer offset not known");
							return;
						}	
						bayerOffset = inputFrame.bayerOffset;
					}
				    else
						bayerOffset = new Point(Convert.ToInt32(bayerOptionList[bayerOptionIndex][0]), Convert.ToInt32(bayerOptionList[bayerOptionIndex][2]));
					using (Image inputImage = inputFrame.RetrieveRawImage())
					using (Image outputImage = ApplyDebayer(inputImage, bayerOffset))
						processList.Add(new Frame(inputFrame, outputNode.frameList, outputImage, inputFrame.name));
				}
			}

			//Create the new frame list - this clears the error status
			outputNode.frameList.SetData(processList);
			// Output frames are renamed with the output node's name as prefix.
			outputNode.frameList.SetFrameNamesWithPrefix(outputNode.Name);
		}
		
		/// <summary>
		/// Convert.ToInt32 on a character such as '1' gives its character code (49), not the digit,
		/// but 48 and 49 share the parity of 0 and 1 and ApplyDebayer uses only the low bit, so
		/// "0,1" still acts as X 0, Y 1.
		/// </summary>
		static readonly string[] bayerOptionList = new string[] { "Auto", "0,0", "0,1", "1,0", "1,1" };

		public unsafe Image ApplyDebayer(Image inputImage, Point bayerOffset)
		{
			int width = inputImage.SizeX;
			int height = inputImage.SizeY;
			
			// GetPixels fills a row-major array, so in the pinned pointer below an offset of width
			// is one row down and an offset of 1 is one column right.
			ushort[, , , ,] ushortImage = new ushort[1, 1, 1, height, width];
			ushort[][, , ,] debayeredData = //3 arrays, one for each color
			{
				new ushort[1, 1, height, width],
				new ushort[1, 1, height, width],
				new ushort[1, 1, height, width]
			};
			inputImage.SetROINone();
			inputImage.GetPixels(0, 0, 0, 0, 0, ushortImage);

			//Loop through the image debayering into color component images
			for (int y = 0; y < height; y++)
			{
				// At edges the missing neighbour is replaced by the one on the opposite side; on
				// row 0, up and down both point to row 1, keeping every read inside the array.
				int yDown = y == height - 1 ? -width : width;
				int yUp = y == 0 ? width : -width;
				for (int x = 0; x < width; x++)
				{
					int xRight = x == width - 1 ? -1 : 1;
					int xLeft = x == 0 ? 1 : -1;
					// Addition binds tighter than &, so this is 2*((y+oy)&1) + ((x+ox)&1); with
					// offset (1,0), pixel (0,0) gives 1, a green site, while cases 0 and 3 are red
					// and blue sites.
					int i = ((y + bayerOffset.Y & 1) << 1) + (x + bayerOffset.X & 1); //2x2 Bayer array value

					// Sums are kept in int, so four values of 65535 (262140) cannot overflow
					// before the shift averages them.
					int r = 0, g = 0, b = 0; //the three channels
					fixed (ushort* pixel = &ushortImage[0, 0, 0, y, x])
					{
						switch (i)
						{
							case 0:
								r = *pixel;
								g = (pixel[yUp] + pixel[yDown] + pixel[xLeft] + pixel[xRight]) >> 2;
								b = (pixel[yUp + xLeft] + pixel[yDown + xLeft] + pixel[yUp + xRight] + pixel[yDown + xRight]) >> 2;
								break;
							// Case 1 is green on a red row, with red left and right and blue above
							// and below; case 2 is the reverse.
							case 1:
								g = *pixel;
								r = (pixel[xLeft] + pixel[xRight]) >> 1;
								b = (pixel[yUp] + pixel[yDown]) >> 1;
								break;
							case 2:
								g = *pixel;
								r = (pixel[yUp] + pixel[yDown]) >> 1;
								b = (pixel[xLeft] + pixel[xRight]) >> 1;
								break;
							case 3:
								b = *pixel;
								g = (pixel[yUp] + pixel[yDown] + pixel[xLeft] + pixel[xRight]) >> 2;
								r = (pixel[yUp + xLeft] + pixel[yDown + xLeft] + pixel[yUp + xRight] + pixel[yDown + xRight]) >> 2;
								break;
						}
						debayeredData[0][0, 0, y, x] = (ushort)r;
						debayeredData[1][0, 0, y, x] = (ushort)g;
						debayeredData[2][0, 0, y, x] = (ushort)b;
					}
				}
			}

			// Colour yields three channels, while Red, Green or Blue yield one.
			Image outputImage = new Image(width, height, 1, 1, outputOption == 0 ? 3 : 1, PixelTypes.Pixel2Byte);
			if (outputOption == 0)
			{
				for (int channel = 0; channel < 3; channel++)
					outputImage.SetPixels(0, 0, 0, 0, channel, debayeredData[channel]);
			}
			else
			{
				// Red, Green and Blue map to channels 0, 1 and 2.
				int component = (int)outputOption - 1;
				outputImage.SetPixels(0, 0, 0, 0, 0, debayeredData[component]);
			}
			return outputImage;
		}

		public override ContextMenu RightClickMenu()
		{
			ContextMenu menu = base.RightClickMenu();
			MenuItem outputMenu = new MenuItem(string.Format("Output ({0})", outputOption.ToString()));
			
			foreach (OutputOptions option in Enum.GetValues(typeof(OutputOptions)))
			{
				MenuItem optionItem = new MenuItem(option.ToString());
				optionItem.Checked = ( option == outputOption);
				// The current choice is disabled, so picking it again cannot trigger a needless
				// reprocess.
				optionItem.Enabled = !optionItem.Checked;
				optionItem.Click += this.OnSelectOutputOption;
				outputMenu.MenuItems.Add(optionItem);
			}

			menu.MenuItems.Add(outputMenu);
			
			MenuItem bayerOptionMenu = new MenuItem(string.Format("Bayer offset ({0})", bayerOptionList[bayerOptionIndex]));
			for (int i=0; i<bayerOptionList.Length; i++)
			{
				MenuItem optionItem = new MenuItem(string.Format("{0}", bayerOptionList[i]));
				optionItem.Checked = (i == bayerOptionIndex);
				optionItem.Enabled = !optionItem.Checked;
				optionItem.Click += this.OnSelectBayerOffset;
				bayerOptionMenu.MenuItems.Add(optionItem);
			}
			
			menu.MenuItems.Add(bayerOptionMenu);

			return menu;
		}
		
		void OnSelectOutputOption(object sender, EventArgs e)
		{
			// The item's Index equals the enum value only because items were added in
			// Enum.GetValues order.
			outputOption = (OutputOptions)((MenuItem)sender).Index;
			GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
			Process(false);
		}
		
		void OnSelectBayerOffset(object sender, EventArgs e)
		{
			// The item index matches bayerOptionList because the submenu was built by walking that
			// array in order.
			bayerOptionIndex = ((MenuItem)sender).Index;
			GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
			Process(false);
		}
	}
}

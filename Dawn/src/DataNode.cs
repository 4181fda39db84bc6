/*
 * Holds a named list of image frames for the workflow, persists its label and loaded file names,
 * offers Load or Save from its context menu, and can feed an image display. A virtual node keeps
 * no frame list of its own: its frameList reads and writes that of actualNode. Label changes pass
 * between an actual node and its virtualNodes. Loading files first invalidates the node and its
 * virtual nodes, then fills the frame list, then reprocesses their downstream nodes with true.
 * Error text builds up through ShowErrorMessage until ClearErrorMessages, LoadFiles or Invalidate
 * resets it, and the Icon getter reflects it.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace Dawn
{
	public class DataNode : Node, IXmlSerializable
	{
		public override string Name 
		{
			get 
			{
				return base.Name;
			}
			set
			{
				base.Name = value;
				SetLabel (value);
			}
		}

		public List<string> fileNames;
		public bool isVirtual;
		public DataNode actualNode;
		public List<DataNode> virtualNodes = new List<DataNode> ();

		private FrameList _frameList;
		private ImageDisplay imageDisplay;

		// if displaying error messages
		public string errorMessage;

		// a virtual node shares the frame list of its actual node
		public FrameList frameList
		{
			// A virtual node returns actualNode's frameList, which recurses again if that node is
			// itself virtual, so actualNode must be set before a virtual node is read.
			get
			{
				if (!isVirtual)
					return _frameList;
				return actualNode.frameList;
			}
			set
			{
				if (isVirtual)
				{
					actualNode.frameList = value;
					return;
				}
				_frameList = value;
			}
		}

		public override System.Drawing.Image Icon 
		{	
			get
			{
				// Conditions are tested in order and the first match wins. A node with neither
				// input nor output shows the error folder even when it has a message. A node with
				// no input shows the "into" folder without its frame list's validity being
				// checked.
				if (isVirtual) 
                    return global::Dawn.Properties.Resources.folder_add;
				else if (OutputNode == null && InputNodes[0] == null) 
                    return global::Dawn.Properties.Resources.folder_error;
				else if (errorMessage != null) 
                    return global::Dawn.Properties.Resources.folder_warning;
                else if (InputNodes[0] == null) 
                    return global::Dawn.Properties.Resources.folder_into;
                else if (!frameList.valid) 
                    return global::Dawn.Properties.Resources.folder_forbidden;
                else if (OutputNode == null) 
                    return global::Dawn.Properties.Resources.folder_out;
                else 
                    return global::Dawn.Properties.Resources.folder;
			} 
		}

		#region Constructors
		public DataNode( string name ) : base ( name )
		{
			this.Name = name;
			this.helpKeyword = "folders";
			// isVirtual is still false here, so the setter stores the new list in _frameList
			// rather than forwarding it.
			this.frameList = new FrameList( this );
			this.InputCount = 1;
		}
	
	
		public DataNode( DataNode node ) : this( node.Name )
		{
		}

		public DataNode()  : this( "" )
		{}
		#endregion

		#region Persistence

		public override void ReadXml(XmlReader xmlReader)
		{
			xmlReader.ReadStartElement("node");

			this.Name = xmlReader.ReadElementString("labelText");

			// empty string list if no files are specified in xml
			fileNames = new List<string> ();	

			// only proceed if is not empty element
			if (!xmlReader.IsEmptyElement)
			{
				xmlReader.ReadStartElement("files");

				while (xmlReader.NodeType != XmlNodeType.EndElement)
				{
					string fileName = xmlReader.ReadElementContentAsString ();
				
					// When restoreImageData is off, each name is still read to advance the reader
					// but discarded, leaving an empty list.
					if (PersistenceManager.restoreImageData)
						fileNames.Add(fileName);
				}
				xmlReader.ReadEndElement();
			}
			else
			{
				// An empty files element yields null rather than an empty list, and Skip consumes
				// that element so the closing ReadEndElement matches node.
				fileNames = null;
				xmlReader.Skip();
			}

			xmlReader.ReadEndElement();
		}

		public override void WriteXml(XmlWriter xmlWriter)
		{
			xmlWriter.WriteElementString("labelText", this.Name);

			// The files element is always written, so with saveImageData off or fileNames null it
			// is empty, and ReadXml then reads it back as null fileNames.
			xmlWriter.WriteStartElement("files");

			// write each element in the string list in a seperate tag
			if (PersistenceManager.saveImageData && fileNames != null)
			{
				foreach (string fileName in fileNames)
				{
					xmlWriter.WriteElementString ("string", fileName);
				}
			}

			xmlWriter.WriteEndElement ();
		}

		#endregion
        
		public void SetInputNode(Node inputNode)
		{
			this.SetInputNode(inputNode, 0);
		}

		public ImageDisplay GetImageDisplay ()
		{
			return (this.imageDisplay);
		}

		public void SetImageDisplay(ImageDisplay imageDisplay)
		{
			this.imageDisplay = imageDisplay;
		}

		public void DetachImageDisplay()
		{
			if(frameList != null)
			{
				foreach (Frame frame in this.frameList)
				{
					frame.SetImageDisplayTab (null);
				}
			}
			this.imageDisplay = null;
		}

		public void UpdateImageDisplay()
		{
			if (this.imageDisplay != null)
			{
				this.imageDisplay.SetFrameList(this.frameList);
			}
		}

		/// <summary>
		/// ClearErrorMessages
		/// </summary>
		public void ClearErrorMessages ()
		{
			this.errorMessage = null;
		}

		/// <summary>
		/// ShowErrorMessage
		/// </summary>
		/// <param name="messageString">string</param>
		public void ShowErrorMessage (string messageString)
		{
			// Each message goes on its own indented line: calls with "A" then "B" give "  A\n  B".
			if (this.errorMessage == null)
				this.errorMessage = "  ";
			else
				this.errorMessage += "\n  ";

			this.errorMessage += messageString;
		}


		public override ContextMenu RightClickMenu ()
		{
			ContextMenu pMenu = base.RightClickMenu();
			pMenu.MenuItems.Add(new MenuItem("-"));
			// A node with no input is a source and offers Load. Otherwise it offers Save, which
			// stays disabled while the frame list is empty.
			if (this.InputNodes[0] == null) 
			{
				MenuItem pLoad = new MenuItem("Load...");
				pLoad.Click += new EventHandler(OnLoad);
				pMenu.MenuItems.Add(pLoad);
			}
			else
			{
				MenuItem pSave = new MenuItem("Save...");
				pSave.Click += new EventHandler(OnSave);
				pMenu.MenuItems.Add(pSave);
				pSave.Enabled = !this.frameList.Empty();
			}
			return pMenu;
		}


		private void OnLoad(object sender, EventArgs e)
		{
			// simple call of open file dialog box:
			OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
			openFileDialog.Multiselect = true; // Allow multiple selection
			openFileDialog.Filter = "FITS files (*.fit)|*.fit|All files (*.*)|*.*";
			openFileDialog.Title = "Load one or more FITS files from disk";

            if ( openFileDialog.ShowDialog() == DialogResult.OK && openFileDialog.FileNames.Length > 0)
			{
                LoadFiles(openFileDialog.FileNames);
			}
		}

        public void LoadFiles(string[] fileNames)
        {


            this.Invalidate();

            foreach (DataNode node in this.virtualNodes)
                node.Invalidate();

            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            // fileNames is passed by ref, so the call can replace the list that WriteXml persists.
            if ( !this.frameList.LoadFiles ( fileNames, ref this.fileNames ) )
            {
                this.errorMessage = "Problem loading FITS files";
            } 
            else 
            {
                this.errorMessage = null;
                // A node not yet joined to an action has nothing downstream to process; each
                // virtual node has an OutputNode. Processing with true replaces the frame lists
                // downstream.
                if (this.OutputNode != null)
                    this.OutputNode.Process (true);

                // Each virtual node shares this frame list, so its own downstream nodes must also
                // be rerun on the new frames.
                foreach (DataNode node in this.virtualNodes)
                    node.OutputNode.Process (true);
            }

            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh ();
        }

		private void OnSave(object sender, EventArgs e)
		{
			if ( !this.frameList.SaveFiles()) 
			{
				this.errorMessage = "Problem saving FITS files";
			}
		}


		public void OnLabelChanged(string labelText)
		{
			this.Name = labelText;

			// The actual node renames all its virtualNodes, this one included, by setting Name
			// directly rather than calling OnLabelChanged, so the forwarding does not loop.
			if (this.isVirtual)
				this.actualNode.OnLabelChanged (labelText);

			foreach (DataNode node in this.virtualNodes)
				node.Name = labelText;

			if (this.imageDisplay != null)
				this.imageDisplay.Text = labelText;


			// Frame names take the new label as their prefix, so renaming a node also renames its
			// frames.
			if (this.frameList != null)
				frameList.SetFrameNamesWithPrefix (labelText);
		}

		// Invalidate the node's subtree transactions.
		// Invalidate > clears the node
		// doesn't change the node annotations

		public override void Invalidate()
		{
			// Messages, frames and display tabs are cleared before base.Invalidate runs.
			this.errorMessage = null;

			this.frameList.Invalidate();

			if (imageDisplay != null)
				imageDisplay.ClearTabList();

			// Invalidate any image annotations.	
			base.Invalidate();
			GlobalProperties.topLevelForm.flowDisplay.Refresh();
		}
	}
}

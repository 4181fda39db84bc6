using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Drawing;

namespace Dawn
{
	/// <summary>
	/// Pipeline node with a fixed number of input slots and one output. Processing and invalidation
	/// flow from a node to its output.
	/// </summary>
	public abstract class Node : IXmlSerializable
	{
		private Label label;
		private String name;

		public virtual String Name
		{
			get
			{
				return name;
			}

			set
			{
				name = value;
			}
		}

		public List<Node> InputNodes;
		public Node OutputNode { get; set; }
		public NodeGraphics graphics { get; private set; }
		
		public int InputCount { get; set; }
	    public int rank { get; set; }

        public bool highlight = false;
        public String helpKeyword{ get; set; }
		
	    public abstract System.Drawing.Image Icon { get; }
		
		public Node( String name )
		{
            // Name goes through the virtual setter, so a derived override runs before the derived
            // constructor body has.
            Name = name;
            helpKeyword = name;// accesses both props

            graphics = new NodeGraphics(this);
            
            InputNodes = new List<Node>();
            OutputNode = null;
            InputCount = 0;
		}

        /// <summary>
        /// The base node cannot be cloned and returns null.
        /// </summary>
        public virtual Node Clone()
        {
            return null;
        }

        /// <summary>
        /// Skips one element so the reader moves past this node's data.
        /// </summary>
        public virtual void ReadXml(XmlReader xmlReader)
        {
            xmlReader.ReadElementString();
        }

        public virtual void WriteXml(XmlWriter xmlWriter)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

		// adds to the end of the list
		public void AddInputNode( Node inputNode )
		{
			// Fills the next slot. It throws once InputCount slots are taken.
			if( InputNodes.Count < InputCount )
			{
				SetInputNode( inputNode, InputNodes.Count );
			}
			else
			{
				throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Missing slots below inputIndex are padded with null. inputIndex must be below
		/// InputCount.
		/// </summary>
		public void SetInputNode( Node inputNode, int inputIndex )
		{
			if( inputIndex < InputCount )
			{
				// if we're missing some entries add some null ones
				while( InputNodes.Count <= inputIndex )
					InputNodes.Add( null );

				InputNodes[inputIndex] = inputNode;

				if( inputNode != null )
				{
					// A node has only one output, so linking it here replaces any earlier output
					// link.
					inputNode.OutputNode = this;
				}
			}
			else
			{
				throw new ArgumentOutOfRangeException();
			}
		}

		public Node GetInputNode()
		{
			return GetInputNode( 0 );
		}

		/// <summary>
		/// Removing an input empties its slot, so a new input can be set there, and the removed
		/// node no longer has this node as its output.
		/// </summary>
		public void RemoveInputNode( Node inputNode )
		{
            int inputIndex = InputNodes.IndexOf(inputNode);
            if (inputNode != null && inputIndex != -1)
            {
                InputNodes[inputIndex] = null;
                inputNode.OutputNode = null;
            }
		}

		public Node GetInputNode( int inputIndex )
		{
			// Bounded by the filled list, not InputCount. A slot that was never padded throws.
			if( inputIndex < InputNodes.Count )
			{
				return InputNodes[inputIndex];
			}
			else
			{
				throw new ArgumentOutOfRangeException();
			}
		}

		public int NumberOfAttachedInputs()
		{
			int count = 0;

			// Slots past the filled list hold no input yet.
			for( int i = 0; i < InputNodes.Count; i++ )
			{
				if( InputNodes[i] != null )
				{
					count++;
				}
			}

			return count;
		}

		public void AdjustLocation( Point adjustment )
		{
            graphics.AdjustLocation(adjustment);
		}

        public void SetLocation(Point location)
        {
            graphics.SetLocation(location);
        }

        public Point GetLocation()
        {
            return graphics.GetLocation();
        }

		public Point GetCentre()
		{
			return graphics.GetCentre();
		}

		public Point GetMiddleTop()
		{
			return graphics.GetMiddleTop();
		}

		public void SetLabel( String labelText )
		{
			if( label == null )
			{
				label = new Label( labelText, this );
			}
			else
			{
				label.Text = labelText;
			}
		}

        public void RemoveGraphics(Altevan.ImageObjects.Display display)
        {
            display.Annotations.Remove(graphics);

            if (label != null)
            {
                display.Annotations.Remove(label);
            }
        }
        
        public void AddGraphics(Altevan.ImageObjects.Display display)
        {
            graphics.SetDisplay(display);
            display.Annotations.Add(graphics);

            if(label != null)
            {
                display.Annotations.Add(label);
            }
        }

        public void Draw( Graphics graphics )
        {
            System.Windows.Forms.MessageBox.Show("NodeBase.Draw has been invoked");
            // this function isn't doing anything!
        }

        /// <summary>
        /// Walks the whole chain down to the last node.
        /// </summary>
        public virtual void Invalidate()
        {
            if (OutputNode != null)
            {
                OutputNode.Invalidate();
            }
        }

        protected void PropagateProcess(bool replaceFrameList)
        {
			// Lets the UI handle pending messages between node steps during a long pipeline run.
			System.Windows.Forms.Application.DoEvents();

			if( OutputNode != null )
			{
                OutputNode.Process(replaceFrameList);
			}
        }

		// by default down the pipeline
		// the DataMergeNode overrides just to stop at that point,
		// allowing only a partial update of a frame list
        public virtual void Process(bool replaceFrameList)
        {
            PropagateProcess(replaceFrameList);
        }

		public void OnRightClick( System.Windows.Forms.Control control, Point position )
		{
			System.Windows.Forms.ContextMenu contextMenu = RightClickMenu();

			if( contextMenu != null )
			{
				contextMenu.Show( control, position );
			}
		}

		/// <summary>
		/// Generates the right-click menu, and for this base class just sets up a help option
		/// </summary>
		/// <returns>the right-click menu for this node</returns>
		public virtual System.Windows.Forms.ContextMenu RightClickMenu()
		{
			System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
			System.Windows.Forms.MenuItem helpMenuItem = new System.Windows.Forms.MenuItem( "Help..." );

			helpMenuItem.Click += new EventHandler( OnHelp );

			contextMenu.MenuItems.Add( helpMenuItem );
			return contextMenu;
		}

		/// <summary>
		/// Displays the help file's index entry for this node's help keyword
		/// </summary>
		public virtual void OnHelp( object sender, EventArgs e )
		{
			System.Windows.Forms.Help.ShowHelp( GlobalProperties.topLevelForm,
				GlobalProperties.helpProvider.HelpNamespace,
                System.Windows.Forms.HelpNavigator.KeywordIndex, helpKeyword );
		}
	}
}

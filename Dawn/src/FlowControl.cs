using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Altevan.ImageObjects;
using Image = Altevan.ImageObjects.Image;
using Point = System.Drawing.Point;

namespace Dawn
{
    /// <summary>
    /// The flow chart portion of the main dawn GUI. This is an abstract class for general
    /// flowchart manipulation.
    /// </summary>
    public abstract class FlowControl
    {
        protected Display display;
        protected Image image;
        protected List<Node> nodeList = new List<Node>();

        /* Constructor */
        public FlowControl(Display display)
        {
            this.display = display;
            // The backing image starts at the display size and is replaced by Resize.
            image = new Image(display.Width, display.Height);
            this.display.Image = image;
            this.display.RangeMode = RangeModes.Manual;
            this.display.RangeMinimum = -300;
            this.display.RangeMaximum = 400;
            this.display.AnnotationTool.ToolMode = AnnotationToolModes.MouseSelect;
        }

        /*
         * Takes the list of nodes and finds the max X and Y pos.
         * This will be the size required to display all the nodes,
         * this information is then returned from this method.
         */
        public Size FlowSize()
        {
            // Starting at 0 means the result is never smaller than 50 by 50. For example, the
            // furthest node at (300, 200) gives 350 by 250.
            int maxLocationX = 0, maxLocationY = 0;
            foreach (Node i in nodeList)
            {
                maxLocationX = System.Math.Max(maxLocationX, i.GetLocation().X);
                maxLocationY = System.Math.Max(maxLocationY, i.GetLocation().Y);
            }

            return new Size(maxLocationX + 50, maxLocationY + 50);
        }

        /*
         * Takes the side of the node list and resizes the display
         * in order for all the nodes to be visible.
         */
        public void Resize()
        {
            // The old image is destroyed before its replacement is made. The image never ends up
            // smaller than the display.
            image.Destroy();
            Size size = FlowSize();
            int maxWidth = System.Math.Max(display.Width, size.Width);
            int maxHeight = System.Math.Max(display.Height, size.Height);
            image = new Image(maxWidth, maxHeight);
            display.Image = image;
        }

        /*
         * Ssimply updates the entire display to ensure there is no residual
         * icons or lines after removing a node etc
         */
        public void Refresh()
        {
            display.Refresh();
        }

        /*
         * Finds a node in the nodeList, removes it and remove it's 
         * graphicd from the display.
         */
        public virtual void RemoveNode(Node node)
        {
            node.RemoveGraphics(display);
            nodeList.Remove(node);
        }

        /*
         * Simply takes a node and adds it to the nodeList 
         */
        public virtual void AddNode(Node node)
        {
            node.AddGraphics(display);
            nodeList.Add(node);
        }

        /*
         * Recursivle determines if the second node is downstream of the first node.
         */
        private bool IsDownStreamOf(Node node1, Node node2)
        {
            // Follows output links only, recursing once per link, so it assumes the output chain
            // has no cycle.
            if (node1.OutputNode == null)
            {
                return false;
            }
            else if (node1.OutputNode == node2)
            {
                return true;
            }
            else
            {
                return IsDownStreamOf(node1.OutputNode, node2);
            }
        }

        private PointF GetImageLocation(DragEventArgs eventArgs)
        {
            // Drag coordinates are screen coordinates, hence PointToClient; mouse coordinates are
            // already client coordinates.
            PointF clientLocation = display.PointToClient(new Point(eventArgs.X, eventArgs.Y));
            bool bWithinImage;
            return display.ClientToImage(clientLocation, out bWithinImage);
        }

        private PointF GetImageLocation(MouseEventArgs eventArgs)
        {
            // Client pixels to image coordinates. For example, zoom 2, origin x 10 and mouse x 100
            // give 60.
            float x = eventArgs.X / display.Zoom + display.DisplayOrigin.x;
            float y = eventArgs.Y / display.Zoom + display.DisplayOrigin.y;
            return new PointF(x, y);
        }

        private PointF GetImageLocation(EventArgs eventArgs)
        {
            if (eventArgs is DragEventArgs)
            {
                return GetImageLocation(eventArgs as DragEventArgs);
            }
            else if (eventArgs is MouseEventArgs)
            {
                return GetImageLocation(eventArgs as MouseEventArgs);
            }
            else if (eventArgs is MouseImageEventArgs)
            {
                return (eventArgs as MouseImageEventArgs).ImageLocation;
            }
            // Any other EventArgs type is rejected.
            throw new ArgumentException();
        }

        /// <summary>
        /// Given mouse event args, test to see if they identify a node. 
        /// </summary>
        /// <param name="eventArgs">Event arguments (from a mouse event or drag-n-drop) 
        /// identifying the click/drop point.</param>
        /// <returns></returns>
        public String GetHitId(EventArgs eventArgs, Node ignoreNode)
        {
            PointF imageLocation = GetImageLocation(eventArgs);
            
            // The id is the node's position in nodeList as a string. i also advances past null
            // entries, so ids stay equal to list indices.
            int i = 0; 
            foreach (Node node in nodeList)
            {
                if (node != null)
                    if (ignoreNode == null || (node != ignoreNode && !IsDownStreamOf(ignoreNode, node)))
                    {
                        IAnnotationEdit graphics = node.graphics;
                        if (graphics != null && graphics.HitByPoint(imageLocation, display.Transform))
                        {
                            // The first hit in list order wins when nodes overlap.
                            return i.ToString();
                        }
                    }
                i++;
            }

            // Not found
            return null;
        }

        public String GetHitId(EventArgs eventArgs)
        {
            return GetHitId(eventArgs, null);
        }

        /// <summary>
        /// Given an id, find the node it identifies.
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns></returns>
        public Node GetNode(String nodeId)
        {
            if (nodeId != null)
            {
                int nodeIndex;
                // The id must be numeric or Convert.ToInt32 throws. Ids are list positions, so
                // changing nodeList between GetHitId and GetNode makes an id refer to a different
                // node.
                if ((nodeIndex = Convert.ToInt32(nodeId)) < nodeList.Count)
                {
                    return nodeList[nodeIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Find the node under the mouse position.
        /// </summary>
        /// <param name="eventArgs">Event arguments (from a mouse event or drag-n-drop) 
        /// identifying the click/drop point.</param>
        /// <param name="ignoreNode">Ignore the specified node. (Used when dragging a
        /// node over the flowchart, to ensure it doesn't see itself as a drop
        /// candidate.)</param>
        /// <returns></returns>
        public Node GetHitNode(EventArgs eventArgs, Node ignoreNode)
        {
            String nodeId = GetHitId(eventArgs, ignoreNode);
            return GetNode(nodeId);
        }

        public Node GetHitNode(EventArgs eventArgs)
        {
            return GetHitNode(eventArgs, null);
        }

        public Label GetHitLabel(EventArgs eventArgs)
        {
            PointF imageLocation = GetImageLocation(eventArgs);
            // Only Label annotations are tested; the first hit in annotation order is returned.
            foreach (IAnnotation annotation in display.Annotations)
            {
                Label label = annotation as Label;
                if (label != null && label.HitByPoint(imageLocation, display.Transform))
                {
                    return label;
                }
            }
            return null;
        }
    }
}

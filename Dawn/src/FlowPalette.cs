#region namespaces

using System;
using System.Windows.Forms;
using System.Drawing;

using Altevan.ImageObjects; // for Display class
using Point = System.Drawing.Point;

#endregion namespaces

namespace Dawn
{
    /// <summary>
    /// holds nodes which can be dragged to main flowchart Display
    /// </summary>
    public class FlowPalette : FlowControl
    {
        #region class constructors

        /// <summary>
        /// constructs a FlowPalette object; handles mouse down event in underlying Display
        /// </summary>
        /// <param name="flowDisplay">the background Display</param>
        public FlowPalette(Altevan.ImageObjects.Display flowDisplay)
            : base (flowDisplay)
        {
            display.MouseDownImage += new MouseDownImageEventHandler(OnMouseDownImage);
        }

        #endregion class constructors

        #region public methods

        /// <summary>
        /// call-back from underlying Display; responds to mouse down event
        /// </summary>
        /// <param name="sender">the Display on which the flowchart is shown</param>
        /// <param name="e">data associated with the mouse down event</param>
        public void OnMouseDownImage(Altevan.ImageObjects.Display sender, MouseImageEventArgs e)
        {
            String hitId = GetHitId(e);
            if (e.Button == MouseButtons.Left && hitId != null)
                display.DoDragDrop(hitId, DragDropEffects.Copy);

            if (e.Button == MouseButtons.Right)
            {
                ContextMenu contextMenu = new ContextMenu();
                MenuItem helpItem = new MenuItem("Help...");
                helpItem.Click += new EventHandler(OnHelp);
                // With no node under the cursor the help opens at the palette's own entry;
                // otherwise it opens at the node's helpKeyword.
                helpItem.Tag = hitId == null ? "workflow palette" : GetNode(hitId).helpKeyword;
                contextMenu.MenuItems.Add(helpItem);
                contextMenu.Show(sender, e.Location);
            }
                
        }        

        public void OnHelp(object sender, EventArgs e)
        {
            // The menu item's Tag carries the keyword looked up in the help index.
            Help.ShowHelp(GlobalProperties.topLevelForm, GlobalProperties.helpProvider.HelpNamespace, HelpNavigator.KeywordIndex, (sender as MenuItem).Tag);
        }

        #endregion public methods

        #region protected methods

        /// <summary>
        /// re-positions the node in a horizontal line (palette)
        /// </summary>
        /// <param name="node">node to be added</param>
        public override void AddNode(Node node)
        {
            node.SetLabel(node.Name);
            int locationY = 15;
            // Each node goes 60 to the right of the previous, from X 30 on a fixed row at Y 15.
            // With three nodes already held, the next sits at (210, 15).
            int locationX = nodeList.Count * 60 + 30;     // just keep changing location for each node, so that new nodes do not cover old ones.
            node.SetLocation(new Point(locationX, locationY));
            base.AddNode(node);
        }

        /// <summary>
        /// re-positions a set of nodes in a horizontal line (palette)
        /// </summary>
        /// <param name="nodeList">nodes to be added</param>
        public void AddNode(Node[] nodeList)
        {
            // Array order gives left-to-right palette order.
            foreach (Node node in nodeList)
                AddNode(node);
        }
        #endregion protected methods
    }
}

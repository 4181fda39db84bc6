#region namespaces

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

using Altevan.ImageObjects; // for Display class
using Point = System.Drawing.Point;

#endregion namespaces

namespace Dawn
{
    /// <summary>
    /// Class that has two roles:
    /// 1. shows a window containing the workflow flowchart
    /// 2. manages node addition, removal and changes to locations
    /// </summary>
    public class FlowDisplay : FlowControl
    {
        #region class constructors

        /// <summary>
        /// constructs a FlowDisplay object on a background Display
        /// </summary>
        /// <param name="flowDisplay">background Display on which this flowchart is shown</param>
        public FlowDisplay(Altevan.ImageObjects.Display flowDisplay)
            : base (flowDisplay)
        {
        }

        #endregion class constructors

        #region public methods

        // returns a flag to indicate whether workflow backup file exists
        public bool WorkflowBackupExists()
        {
            // Since DeleteWorkflowBackup removes this file at the end of a normal session, its
            // presence at start means the earlier session never reached that call.
            return System.IO.File.Exists(GlobalProperties.workflowBackupFilename);
        }

        // deletes the workflow backup file at end of a good (i.e. no crashes) Dawn session
        public void DeleteWorkflowBackup()
        {
            // File.Delete does nothing when the file is absent.
            System.IO.File.Delete(GlobalProperties.workflowBackupFilename);
        }

        /// <summary>
        /// saves current workflow to backup file in application directory; called every time the Display is invalidated
        /// </summary>
        public void BackupWorkflow()
        {
            // An empty chart writes nothing, so an existing backup keeps its last non-empty
            // contents.
            if (nodeList.Count > 0)
                SaveWorkflow(GlobalProperties.workflowBackupFilename, true);
        }

        /// <summary>
        /// loads workflow from backup file in application directory immediately after Dawn starts
        /// </summary>
        public void RestoreWorkflow(bool restoreImageData)
        {
            LoadWorkflow(GlobalProperties.workflowBackupFilename, restoreImageData);
        }

        /// <summary>
        /// saves workflow to named WFL file
        /// </summary>
        /// <param name="fileName">name of file to write contents to</param>
        /// <param name="saveImageData">true to also save image data in the HDS container, otherwise just record image names</param>
        public void SaveWorkflow(String fileName, bool saveImageData)
        {
            // Sorts nodeList itself in place: roots first, then by centre X. On load, roots are
            // re-added in file order and laid out by index, so saving them left to right keeps the
            // chart's order.
            SortNodeListByRootOrder();      // ensure that root nodes are saved in same order as they appear in flowchart (otherwise order on restart can change, which is very confusing...)
            PersistenceManager.SerializeNodeList(nodeList, fileName, saveImageData);
        }

        /// <summary>
        /// loads workflow from named WFL file
        /// </summary>
        /// <param name="fileName">name of file to read contents from</param>
        /// <param name="restoreImageData">true to restore the image data, otherwise just restore the image names</param>
        /// <returns>true when the chart was rebuilt from the file</returns>
        public bool LoadWorkflow(String fileName, bool restoreImageData)
        {
            try
            {
                List<Node> workflowNodeList = PersistenceManager.DeserializeNodeList(fileName, restoreImageData);
                // A null result leaves the current chart untouched.
                if (workflowNodeList != null)
                {
                // remove all existing image displays from this flowchart
                foreach (Node node in nodeList)
                {
                    // Displays are closed before nodeList is cleared, because after Clear this
                    // loop could no longer reach them.
                    if (node is DataNode)
                    {
                        DataNode dataNode = node as DataNode;
                        if (dataNode.frameList != null)
                        {
                            ImageDisplay imageDisplay = dataNode.GetImageDisplay();
                            if (imageDisplay != null)
                                imageDisplay.Close();      // also closes any ancillary images windows
                        }
                    }
                }
                // remove all nodes from this flowchart
                nodeList.Clear();
                rootNodes.Clear();
                // Annotations belong to the old chart and go with it.
                display.Annotations.Clear();

                // add new elements from file data to this flowchart
                foreach (Node node in workflowNodeList)
                {
                    if (IsARootNode(node))
                        AddRootNode(node);      // processes "parent" attribute
                    else
                        AddChildNode(node);
                }
                // Roots must be positioned before LayoutFlowchart places their children from them.
                LayoutRootNodes();
                LayoutFlowchart();
                    
                // The chart is drawn before the image files load.
                Refresh();
                foreach (Node node in rootNodes)
                {
                    Application.DoEvents();     // without this, the display gets all confused and doesn't update directly after opening an image                    
                    // Every root is taken to be a DataNode here.
                    DataNode dataNode = node as DataNode;
                    if (dataNode.fileNames != null)
                    {
                        String[] fileNamesList = new String[dataNode.fileNames.Count];
                        dataNode.fileNames.CopyTo(fileNamesList);
                        dataNode.LoadFiles(fileNamesList);
                    }
                }

                }
                return workflowNodeList != null;
            }
            catch
            {
                // Any exception while reading or rebuilding ends here with a single message and is
                // not rethrown; the false result tells the caller.
                MessageBox.Show("Error loading workflow file");
                return false;
            }
        }

        #endregion public methods

        #region private methods

        private static bool IsARootNode(Node node)
        {
            return node.GetInputNode() == null;
        }

        // defines an arbitrary rule for sorting nodes by xpos (root nodes first)
        public static int CompareNodesByRootOrder(Node node1, Node node2)
        {
            // Roots sort before non-roots, then nodes sort by ascending centre X, and equal X
            // gives 0. List.Sort is not stable, so nodes with equal X may swap.
            if (IsARootNode(node1) && !IsARootNode(node2))
                return -1;
            if (IsARootNode(node2) && !IsARootNode(node1))
                return 1;

            if (node1.GetCentre().X < node2.GetCentre().X)
                return -1;
            else
                if (node1.GetCentre().X > node2.GetCentre().X)
                    return 1;
                return 0;
        }

        private void SortNodeListByRootOrder()
        {
            nodeList.Sort(new Comparison<Node>(CompareNodesByRootOrder));
        }

        private void ClearRanks(Node node, Node draggingNode)
        {
            node.rank = 0;
            // Follows the single output chain from this node down to its leaf.
            Node outputNode = node.OutputNode;
            if (outputNode != null)
            {
                ClearRanks(outputNode, draggingNode);

                if (outputNode != draggingNode)
                    outputNode.SetLocation(new Point(0, 0));  // default height if not set by preceeding recursive call
            }
        }

        /// <summary>
        /// recursively sets the rank of (ie height in the flowchart) of a node and all its dependants;
        /// each dependant is set to be at least one higher than its output parent, so each dependant
        /// will generally be given higher rank than its input nodes
        /// </summary>
        /// <param name="node">node to be set</param>
        private void SetLowerRanks(Node node)
        {
            Node outputNode = node.OutputNode;
            if (outputNode != null)
            {
                // A node's rank becomes one more than its highest-ranked input, so inputs of rank
                // 0 and 2 give 3.
                if (outputNode.rank < node.rank + 1) 
                    outputNode.rank = node.rank + 1;    // so all dependants have a ranking which is higher than all inputs

                SetLowerRanks(outputNode);
            }

        }

         /// <summary>
        /// Ensures that nodes are not resting on top of nodes to the left of their leftmost parent,
        /// caused by branches on the parent getting closer together after a node has been dragged
        /// </summary>
        private void AdjustLowerRanks()
        {
            foreach (Node node in nodeList)
                if (node.InputCount > 1)
                {
                    // get the index range i1->i2 for all inputs of parent node; number of nodes between these must equal number of root nodes in all the node's branches
                    int numberOfRootNodes = GetRootNodeCount(node);
                    Node leftmostBranchMember = FindLeftmostBranchMember(node);
                    Node rightmostBranchMember = FindRightmostBranchMember(node);
                    int i1 = rootNodes.IndexOf(leftmostBranchMember);
                    int i2 = rootNodes.IndexOf(rightmostBranchMember);
                    // The roots feeding this node should sit next to each other in rootNodes, so
                    // the span i1..i2 holds exactly their count. For 3 roots at indices 2..4 the
                    // test passes, while 2..5 means another flow's root lies in between.
                    if (i2 - i1 != numberOfRootNodes - 1)
                    {
                        // at least one node has overlapped...so find maximum y in all nodes upstream of root node, excluding only those root nodes which feed into parent node
                        int maxY = 0;
                        for (int i = i1; i <= i2; i++)
                        {
                            Node rootNode = rootNodes[i];
                            // Only roots whose chain shares no node below this one with this
                            // node's chain, and that do not end at this node, count toward maxY.
                            if (NearestCommonDownstreamNode(rootNode, node) == null && GetLeafNode(rootNode) != node)
                                maxY = Math.Max(maxY, GetLeafNode(rootNode).GetLocation().Y);
                        }
                        // if parent node overlaps maximum y, reposition it and all nodes downstream of it
                        if (node.GetLocation().Y <= maxY)
                        {
                            // Moves the node 50 below the lowest leaf of the intervening flows,
                            // then repositions everything downstream of it from the new height.
                            node.SetLocation(new Point(node.GetLocation().X, maxY + 50));
                            SetLowerLocations(node, null);
                        }
                    }
                }
        }
       
        public void ApplyDrag(Node draggingNode, Point dragOffset)
        {
            Node outputNode = draggingNode.OutputNode;
            // Stops at the first downstream node with more than one input, or at null. That node
            // and everything below it are not moved here, since LayoutFlowchart recentres them
            // between their inputs.
            while (outputNode != null && outputNode.InputCount == 1)
                // move nodes with only one input...but exclude those with >1 input because these will then have to 
                // move to keep centred between their inputs, as their location is determined dynamically in LayoutFlowchart()
                outputNode = outputNode.OutputNode;

            Node leftMost = FindLeftmostBranchMember(draggingNode);
            Node rightMost = FindRightmostBranchMember(draggingNode);
            List<Node> dragSubsidiaryNodes = new List<Node>();
            bool inRange = false;
            foreach (Node node in rootNodes)
            {
                // rootNodes is scanned in order, so the span runs from leftMost to rightMost
                // inclusive; when both are the same root, only that root's chain moves.
                if (node == leftMost)
                    inRange = true;
                if (inRange)
                    for (Node nd = node; nd != null && nd != outputNode && dragSubsidiaryNodes.IndexOf(nd) == -1; nd = nd.OutputNode)
                    {
                        nd.AdjustLocation(dragOffset);
                        dragSubsidiaryNodes.Add(nd);    // ensure that any node hit by more than one path in this loop is only moved once
                    }
                if (node == rightMost)
                    inRange = false;
            }
        }

        private void GetParentExtremes(Node node, out int parentXMin, out int parentXMax)
        {
            parentXMin = parentXMax = 0;

            if (node == null || node.InputNodes == null || node.InputNodes.Count == 0)
            {
                MessageBox.Show("Internal error in FlowDisplay::GetParentExtremes");
                return;
            }
                
            // Both extremes start from the first attached input, and null inputs are skipped. With
            // no inputs the method shows a message and returns 0 for both.
            Node firstParent = node.InputNodes.Find(input => input != null);
            parentXMin = firstParent.GetLocation().X;
            parentXMax = firstParent.GetLocation().X;
            foreach (Node parent in node.InputNodes)
                if (parent != null)
                {
                    parentXMin = Math.Min(parent.GetLocation().X, parentXMin);
                    parentXMax = Math.Max(parent.GetLocation().X, parentXMax);
                }
        }

        private void SetLowerLocations(Node node, Node draggingNode)
        {
            Node outputNode = node.OutputNode;
            if (outputNode != null)
            {
                int parentXMin, parentXMax;
                GetParentExtremes(outputNode, out parentXMin, out parentXMax);
                if (outputNode != draggingNode)
                    outputNode.SetLocation(new Point((parentXMin + parentXMax) / 2, Math.Max(outputNode.GetLocation().Y, node.GetLocation().Y + 50)));
                SetLowerLocations(outputNode, draggingNode);
            }
        }

        /// <summary>
        /// repositions root nodes to vary along a horizontal line
        /// </summary>
        public void LayoutRootNodes()
        {
            int count = 0;
            foreach (Node node in rootNodes)
            {
                // Root nodes sit on one row 70 apart from X 50, so the root at index 3 goes to
                // (260, 50).
                node.SetLocation(new Point(50 + count * 70, rootYPosition));
                count++;
            }

        }

        /// <summary>
        /// used for making undo/redo save buffers; restored by SetRootNodes below
        /// </summary>
        public List<Node> CopyRootNodes()
        {
            // A new list holding the same Node objects: reordering rootNodes later leaves this
            // snapshot's order alone, but changes to the nodes themselves show in it.
            List<Node> newRootNodes = new List<Node>();
            foreach (Node node in rootNodes)
                newRootNodes.Add(node);
            return newRootNodes;
        }
        public void SetRootNodes(List<Node> rootNodes)
        {
            // The passed list becomes the live root list without copying, so later in-place
            // changes to rootNodes also change it.
            this.rootNodes = rootNodes;
            LayoutRootNodes();
            LayoutFlowchart();
        }

        /// <summary>
        /// Re-positions all nodes on row ranks, or positions root nodes along a horizontal line.
        /// Can be called after a node has been dragged, to ensure that root node chains never overlap.
        /// </summary>
        public void LayoutFlowchart()
        {
            LayoutFlowchart(null);
        }
        public void LayoutFlowchart(Node draggingNode)
        {
            foreach (Node node in rootNodes)
                ClearRanks(node, draggingNode);
            // All chains are cleared before any is ranked, since ClearRanks on one root would
            // otherwise zero ranks already set through a shared downstream node. Placing follows
            // ranking for the same reason.
            foreach (Node node in rootNodes)
                SetLowerRanks(node);
            foreach (Node node in rootNodes)
                SetLowerLocations(node, draggingNode);

            // Runs after the normal pass so each virtual root can copy the Y and rank its actual
            // node has just been given. Its X is kept, and its own chain is then ranked and placed
            // again from that height.
            foreach (Node node in rootNodes)
            {
                DataNode dataNode = node as DataNode;
                if (dataNode.isVirtual && (node != draggingNode))
                {
                     dataNode.SetLocation(new Point(dataNode.GetLocation().X, dataNode.actualNode.GetLocation().Y));
                     dataNode.rank = dataNode.actualNode.rank;
                     SetLowerRanks(node);
                     SetLowerLocations(node, draggingNode);
                }
            }

            // Overlap correction needs the final positions from the passes above.
            AdjustLowerRanks();
            
            Size size = FlowSize();
            // The display only grows here, never shrinks.
            if (size.Width > image.SizeX || size.Height > image.SizeY)
                Resize();

            Refresh();
        }
        
        /// <summary>
        /// Returns the first node below node2 that is also below node1, not counting node1 or node2
        /// themselves; null when their chains never meet.
        /// </summary>
        private Node NearestCommonDownstreamNode(Node node1, Node node2)
        {
            List<Node> downstreamNodes1 = new List<Node>();
            for (Node node = node1.OutputNode; node != null; node = node.OutputNode)
                downstreamNodes1.Add(node);
            for (Node node = node2.OutputNode; node != null; node = node.OutputNode)
                if (downstreamNodes1.Contains(node))
                    return node;
            return null;
        }

        public bool FlowLayoutIsValid()
        {
            LayoutRootNodes();
            LayoutFlowchart();
            // Lays the chart out again first, so root nodes return to their index positions before
            // the overlap tests run.
            return NoOverlapsBetweenIsolatedFlows() && NoOverlapsBetweenRelatedFlows();
        }

        private int GetRootNodeCount(Node node)
        {
            // Nodes with no input count as one root; others sum over their non-null inputs, so a
            // root reached along two paths counts twice.
            if (node.GetInputNode() == null)
                return 1;
            int count = 0;
            foreach (Node input in node.InputNodes)
                if (input != null)
                    count += GetRootNodeCount(input);
            return count;
        }

        /// <summary>
        /// represents a range of root node indices, which can be tested for overlap against another range
        /// </summary>
        private struct Range
        {
            public int n1;
            public int n2;

            public Range(int n1, int n2)
            {
                this.n1 = n1;
                this.n2 = n2;
            }
        }
        private bool RangesOverlap(Range range1, Range range2)
        {
            // Ends are inclusive and either range may contain the other: [2,4] and [4,6] overlap,
            // [2,3] and [4,6] do not.
            return (range1.n1 >= range2.n1 && range1.n1 <= range2.n2) ||
                   (range1.n2 >= range2.n1 && range1.n2 <= range2.n2) ||
                   (range2.n1 >= range1.n1 && range2.n1 <= range1.n2) ||
                   (range2.n2 >= range1.n1 && range2.n2 <= range1.n2);
        }

        /// <summary>
        /// queries whether nodes are part of parallel branches
        /// </summary>
        private bool BranchesOverlap(Node node1, Node node2)
        {
            // Each node's branches cover the root indices from its leftmost to its rightmost
            // branch member.
            int index11 = rootNodes.IndexOf(FindLeftmostBranchMember(node1));
            int index21 = rootNodes.IndexOf(FindRightmostBranchMember(node1));
            int index12 = rootNodes.IndexOf(FindLeftmostBranchMember(node2));
            int index22 = rootNodes.IndexOf(FindRightmostBranchMember(node2));
            return RangesOverlap(new Range(index11, index21), new Range(index12, index22));
        }

        /// <summary>
        /// test whether in a particular partial flow (from leaf to root), no upstream branch overlaps its neighbouring sister branch
        /// </summary>
        private bool NoOverlapsBetweenUpstreamFlows(Node node)
        {
            if (node.GetInputNode() == null)
                return true;
            if (node.InputCount == 1)
                return NoOverlapsBetweenUpstreamFlows(node.InputNodes[0]);
            
            // node.InputCount >= 2: input 0's own upstream flows first, then each later input's and its
            // overlap with the one before
            if (!NoOverlapsBetweenUpstreamFlows(node.InputNodes[0]))
                return false;
            for (int i = 1; i < node.InputCount; i++)
                    if (BranchesOverlap(node.InputNodes[i-1], node.InputNodes[i]) || !NoOverlapsBetweenUpstreamFlows(node.InputNodes[i]))
                        return false;
            return true;
        }

        /// <summary>
        /// tests whether flowchart contains any overlaps between related flows
        /// </summary>
        private bool NoOverlapsBetweenRelatedFlows()
        {
            List<Node> leafNodes = GetLeafNodes();
            foreach (Node leaf in leafNodes)
                if (!NoOverlapsBetweenUpstreamFlows(leaf))
                    return false;
            return true;
        }
        
        private bool NoOverlapsBetweenIsolatedFlows()
        {
            List<Node> leafNodes = GetLeafNodes();
            foreach (Node leaf in leafNodes)
            {
                int nRootNodes = GetRootNodeCount(leaf);
                Node leftMost = FindLeftmostBranchMember(leaf);
                Node rightMost = FindRightmostBranchMember(leaf);
                int index1 = rootNodes.IndexOf(leftMost);
                int index2 = rootNodes.IndexOf(rightMost);
                // A flow whose roots are not contiguous is still valid if every other flow with a
                // root inside its span lies wholly within that span. For a leaf spanning roots
                // 1..4, a flow spanning 2..2 is allowed and one spanning 2..6 is not.
                if (index2 - index1 != nRootNodes - 1)
                    for (int i = index1; i <= index2; i++)
                    {
                        Node leaf2 = GetLeafNode(rootNodes[i]);
                        if (leaf2 != leaf)
                        {
                            Node leftMost2 = FindLeftmostBranchMember(leaf2);
                            Node rightMost2 = FindRightmostBranchMember(leaf2);
                            int index1B = rootNodes.IndexOf(leftMost2);
                            int index2B = rootNodes.IndexOf(rightMost2);
                            if (index1B < index1 || index2B > index2)
                                return false;
                        }
                    }
            }
            return true;
        }
        private Node GetLeafNode(Node node)
        {
            while (node.OutputNode != null)
                node = node.OutputNode;
            return node;
        }
        /// <summary>
        /// Leaves are nodes with no output, so an isolated root is its own leaf.
        /// </summary>
        private List<Node> GetLeafNodes()
        {
            List<Node> leafNodes = new List<Node>();
            foreach (Node node in nodeList)
                if (node.OutputNode == null)
                    leafNodes.Add(node);
            return leafNodes;
        }

        // Called from ActionNode::OnMouseUp when input branches have been dragged to the left or right.
        public void ReorderInputBranches(ActionNode draggingNode)
        {
            Node leftMost = FindLeftmostBranchMember(draggingNode);
            Node rightMost = FindRightmostBranchMember(draggingNode);
            List<Node> dragSubsidiaryNodes = new List<Node>();
            bool inRange = false;
            foreach (Node node in rootNodes)
            {
                if (node == leftMost)
                    inRange = true;
                if (inRange)
                    dragSubsidiaryNodes.Add(node);
                if (node == rightMost)
                    inRange = false;
            }

            List<Node> newRootNodes = new List<Node>();
            foreach (Node node in rootNodes)
            {
                if (dragSubsidiaryNodes.IndexOf(node) == -1)
                    newRootNodes.Add(node);
            }

            // The branch goes in at the count of remaining roots centred left of the dragged node.
            // With remaining roots centred at 50, 120 and 190 and the dragged node at 150, it goes
            // in at index 2, keeping its roots' own order.
            int indexToInsert = 0;      // in case drag node not over any other node
            foreach (Node node in newRootNodes)
            {
                if (node.GetCentre().X < draggingNode.GetCentre().X)
                    indexToInsert++;
            }
            newRootNodes.InsertRange(indexToInsert, dragSubsidiaryNodes);
            // rootNodes is replaced rather than changed in place, so a list taken by CopyRootNodes
            // keeps the old order.
            rootNodes = newRootNodes;

            LayoutFlowchart();
            Refresh();
        }

        private enum Sides { Lefthand, Righthand }

        private Node FindExtremeBranchMember(Node node, Sides side)
        {
            // A node with no attached inputs is its own extreme member.
            if (node.NumberOfAttachedInputs() == 0)
                return node;
            
            // The left search starts above any valid index and the right search at 0, so an index
            // found in rootNodes replaces the seed.
            int extremeIndex = (side == Sides.Lefthand) ? rootNodes.Count : 0;
            foreach (Node input in node.InputNodes)
                if (input != null)
                {
                    Node inputExtremeMember = FindExtremeBranchMember(input, side);
                    int index = rootNodes.IndexOf(inputExtremeMember);
                    if (index == -1)
                        MessageBox.Show("Crash coming...");
                    extremeIndex = (side == Sides.Lefthand) ? Math.Min(index, extremeIndex) : Math.Max(index, extremeIndex);
                }
            return rootNodes[extremeIndex];
        }

        public Node FindRightmostBranchMember(Node node)
        {
            return FindExtremeBranchMember(node, Sides.Righthand);
        }

        public Node FindLeftmostBranchMember(Node node)
        {
            return FindExtremeBranchMember(node, Sides.Lefthand);
        }

        public void ChangeRootNodeIndexPosition(Node node, PointF imageLocation)
        {
            // The node is removed first so it is not counted against its own drop point.
            rootNodes.Remove(node);
            int i = 0;
            foreach (Node node2 in rootNodes)
            {
                if (node2.GetCentre().X < imageLocation.X)
                    i++;
            }
            rootNodes.Insert(i, node);

            // spread all root nodes evenly
            int count = 0;
            // Only root positions change here; nodes below keep their locations until the chart is
            // laid out again.
            foreach (Node node2 in rootNodes)
            {
                node2.SetLocation(new Point(50 + count * 70, rootYPosition));
                count++;
            }
        }


        /// <summary>
        /// for drop of new node to empty space adds node to root node list
        /// </summary>
        public void AddRootNode(Node newRootNode)
        {
            // Appends without positioning; LoadWorkflow places roots afterwards with
            // LayoutRootNodes.
            rootNodes.Add(newRootNode);
            base.AddNode(newRootNode);
        }
        private void AddRootNode(Node newRootNode, int insertIndex)
        {
            rootNodes.Insert(insertIndex, newRootNode);
            int count = 0;
            foreach (Node node in rootNodes)
            {
                node.SetLocation(new Point(50 + count * 70, rootYPosition));
                count++;
            }
            base.AddNode(newRootNode);
        }
        public void AddRootNode(Node newRootNode, PointF imageLocation)
        {
            int insertIndex = 0;
            foreach (Node node in rootNodes)
            {
                if (node.GetCentre().X < imageLocation.X)
                    insertIndex++;
            }
            AddRootNode(newRootNode, insertIndex);
        }
        public void AddRootNode(Node newRootNode, Node precedingRootNode)   // used on workflow file restore
        {
            // A null or unknown preceding root gives index 0, since IndexOf returns -1.
            int insertIndex = (precedingRootNode == null) ? 0 : rootNodes.IndexOf(precedingRootNode) + 1;
            AddRootNode(newRootNode, insertIndex);
        }
        
        public void AddChildNode(Node node)
        {
            Trace.Assert(node.GetInputNode() != null, "AddChildNode: node must have an input");

            // The child's location is left as it is, so it must already be placed before this
            // call.
            Point lastOutputLocation = node.GetInputNode().GetLocation();   // was used to position child, but now assume that it is in correct position already

            base.AddNode(node);
        }       

        // this is the only version of RemoveNode that is called by users of FlowDisplay
        public override void RemoveNode(Node node)
        {
            DataNode dataNode = node as DataNode;
            if (dataNode != null)
            {
                // Removing a virtual node unlinks it from its actual node; removing an actual node
                // turns each of its virtual nodes into an ordinary node.
                if (dataNode.isVirtual)
                    dataNode.actualNode.virtualNodes.Remove(dataNode);
                else
                    if (dataNode.virtualNodes.Count > 0)
                    {
                        foreach (DataNode virtualNode in dataNode.virtualNodes)
                            virtualNode.isVirtual = false;
                    }

                if (dataNode.frameList != null)
                {
                    // "closes" any ancillary windows too
                    ImageDisplay imageDisplay = dataNode.GetImageDisplay();
                    if (imageDisplay != null)
                        imageDisplay.Close();
                }
            }

            // List.Remove returns false and changes nothing for non-root nodes.
            rootNodes.Remove(node);
            base.RemoveNode(node);
        }
        #endregion private methods        
        #region class constansts

        /// <summary>
        /// height of root nodes in flowchart
        /// </summary>
        public static readonly int rootYPosition = 50;

        #endregion class constants

        #region class fields

        public string description = "";
        
        /// <summary>
        /// list of root nodes in the flowchart
        /// </summary>
        public List<Node> rootNodes = new List<Node>();

        #endregion class fields
    }
}

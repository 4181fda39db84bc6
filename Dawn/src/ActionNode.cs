/*
 * ActionNode is the abstract base for flowchart nodes that process images. Each one has a fixed
 * number of DataNode inputs and one output DataNode. It creates named input data nodes slot by
 * slot and swaps inputs by reference. Its right-click Delete rewires or removes the neighbouring
 * data nodes, then relays out, repaints and backs up the flow display. By default, Process copies
 * the input's frame list onto the output. Subclasses get helpers that exclude frames whose size
 * differs from a comparison frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

using Altevan.ImageObjects;

using Image = System.Drawing.Image;

namespace Dawn
{
    public abstract class ActionNode : Node, IXmlSerializable // Sometimes called a "processing node" or a "Function node"
    {
        private Image icon;

        public override Image Icon
        {
            get
            {
                return icon;
            }
        }

        /// <summary>
        /// Indexed by slot in AddInputNode, so it must be assigned and hold a name for every slot
        /// below InputCount before inputs are added.
        /// </summary>
        protected string[] inputNodeNames;

        public ActionNode(string name, Image icon, int inputCount)
            : base(name)
        {
            InputCount = inputCount;
            this.icon = icon;
        }

        /// <summary>
        /// The next free slot is the current input count. For example, with InputCount 2 and one
        /// input already present, slot 1 gets a DataNode named inputNodeNames[1], and a third call
        /// throws. The new data node is given a null input of its own, so it starts as a source
        /// with nothing upstream.
        /// </summary>
        public DataNode AddInputNode()
        {
            int nextSlot = InputNodes.Count;
            if (nextSlot < InputCount)
            {
                DataNode dataNode = new DataNode(inputNodeNames[nextSlot]);
                dataNode.AddInputNode(null);
                AddInputNode(dataNode);
                return dataNode;
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Replaces the first slot whose node is the same reference as oldInputNode. If no slot
        /// matches, it shows a message box instead of throwing and leaves the inputs unchanged.
        /// </summary>
        public void SetInputNode(Node oldInputNode, Node newInputNode)
        {
            for (int i = 0; i < InputCount; i++)
            {
                if (InputNodes[i] == oldInputNode)
                {
                    InputNodes[i] = newInputNode;
                    return;
                }
            }
            MessageBox.Show("ActionNode::SetInputNode(oldNode, newNode): cannot find oldNode");
        }

        // Creates a temporary image that can be used as uninitialized memory for output
        protected static Altevan.ImageObjects.Image CreateImage(Altevan.ImageObjects.Image templateImage, PixelTypes pixelType)
        {
            Altevan.ImageObjects.Image newImage = new Altevan.ImageObjects.Image();
            newImage.CreateLike(templateImage, pixelType);
            return newImage;
        }

        public override ContextMenu RightClickMenu()
        {
            ContextMenu currentMenu = base.RightClickMenu();
            currentMenu.MenuItems.Add(new MenuItem("-")); // Horizontal line
            MenuItem deleteMenuItem = new MenuItem("Delete");
            // OnDelete is virtual, so subclasses can change what this menu item does.
            deleteMenuItem.Click += new EventHandler(OnDelete);
            currentMenu.MenuItems.Add(deleteMenuItem);
            return currentMenu;
        }

        // When a native function node is deleted, delete all the related input data nodes also.
        public virtual void OnDelete(object sender, EventArgs e)
        {
            DataNode inputNode = InputNodes[0] as DataNode; // At least one input node always exists.  Usually this is the only input node,
                                                       // but if there are more than one, this node is marked as part of the primary
                                                       // workflow.
            DataNode outputNode = OutputNode as DataNode;
            ActionNode inputActionNode = inputNode.InputNodes[0] as ActionNode;
            ActionNode outputActionNode = outputNode.OutputNode as ActionNode;
            // With one input, the node is spliced out: the input data node feeds the downstream
            // action node directly, and the output data node is discarded.
            if (InputCount == 1)
            {
                inputNode.OutputNode = outputActionNode;
                if (outputActionNode != null)
                {
                    // The input data node takes the slot the old output data node held: slot 0 if
                    // it was the first input, and slot 1 in every other case.
                    if (outputActionNode.GetInputNode(0) == outputNode)
                    {
                        outputActionNode.SetInputNode(inputNode, 0);
                    }
                    else
                    {
                        outputActionNode.SetInputNode(inputNode, 1);
                    }
                }
                // The input data node is dropped only when nothing is connected on either side,
                // since it would be left isolated.
                if ((inputActionNode == null) && (outputActionNode == null))
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode);
                }
                GlobalProperties.topLevelForm.flowDisplay.RemoveNode(outputNode);
            }
            else if (InputCount == 2)
            {
                // With several inputs, nothing is spliced. Each input data node with no producing
                // action node is removed. One that has a producer is kept as the end of that
                // branch, with its output link cleared.
                DataNode inputNode2 = InputNodes[1] as DataNode;
                ActionNode inputActionNode2 = inputNode2.GetInputNode() as ActionNode;
                if (inputActionNode == null)
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode);
                }
                else
                {
                    inputNode.OutputNode = null;
                }
                if (inputActionNode2 == null)
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode2);
                }
                else
                {
                    inputNode2.OutputNode = null;
                }
                GlobalProperties.topLevelForm.flowDisplay.RemoveNode(outputNode);
                // The downstream node would otherwise lose an input, so the output data node is
                // re-added as a root with no input, at the downstream node's location.
                if (outputActionNode != null)
                {
                    outputNode.SetInputNode(null);
                    GlobalProperties.topLevelForm.flowDisplay.AddRootNode(outputNode, outputActionNode.GetLocation());
                }
            }
            else if (InputCount == 3)
            {
                // Same treatment as the two-input case, extended to a third input.
                DataNode inputNode2 = InputNodes[1] as DataNode;
                ActionNode inputActionNode2 = inputNode2.GetInputNode() as ActionNode;
                DataNode inputNode3 = InputNodes[2] as DataNode;
                ActionNode inputActionNode3 = inputNode3.GetInputNode() as ActionNode;
                if (inputActionNode == null)
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode);
                }
                else
                {
                    inputNode.OutputNode = null;
                }
                if (inputActionNode2 == null)
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode2);
                }
                else
                {
                    inputNode2.OutputNode = null;
                }
                if (inputActionNode3 == null)
                {
                    GlobalProperties.topLevelForm.flowDisplay.RemoveNode(inputNode3);
                }
                else
                {
                    inputNode3.OutputNode = null;
                }
                GlobalProperties.topLevelForm.flowDisplay.RemoveNode(outputNode);
                if (outputActionNode != null)
                {
                    outputNode.SetInputNode(null);
                    GlobalProperties.topLevelForm.flowDisplay.AddRootNode(outputNode, outputActionNode.GetLocation());
                }
            }
            // The display is laid out and refreshed only after all removals, and the backup is
            // taken last, so the saved workflow includes the deletion.
            GlobalProperties.topLevelForm.flowDisplay.RemoveNode(this);
            GlobalProperties.topLevelForm.flowDisplay.LayoutFlowchart();
            GlobalProperties.topLevelForm.flowDisplay.Refresh();
            GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
            // Only the single-input case reprocesses the downstream node, because only there is it
            // now fed by an existing data node that may already hold frames.
            if ((InputCount == 1) && (outputActionNode != null))
            {
                outputActionNode.Invalidate();
                outputActionNode.Process(true);
            }
        }

        /// <summary>
        /// The input's frame list is assigned onto the output data node, and then the output data
        /// node's Process runs with the same flag. Subclasses that actually transform frames
        /// override this.
        /// </summary>
        public override void Process(bool replaceFrameList) 
        {
            DataNode outputDataNode = OutputNode as DataNode;
            DataNode inputDataNode = GetInputNode() as DataNode;

            if (outputDataNode != null && inputDataNode != null)
            {
                outputDataNode.frameList = inputDataNode.frameList;
            }

            outputDataNode.Process(replaceFrameList);
        }

        // Two frames are compatible when they have the same size.
        protected static bool FramesAreCompatible(Frame frame1, Frame frame2)
        {
            // Only width and height are compared; frame contents are not considered.
            return frame1.xSize == frame2.xSize && frame1.ySize == frame2.ySize;
        }

        protected static void ExcludeIncompatibleFrames(DataNode inputNode)
        {
            FrameList frameList = inputNode.frameList;

            if (!frameList.Empty()) // No point checking empty list.
            {
                // With no reference frame set, index 0 becomes the reference even if it is
                // excluded, and every frame is then checked against it.
                if (frameList.referenceFrame == null)
                {
                    frameList.referenceFrame = frameList[0];
                    inputNode.ShowErrorMessage("The reference frame has defaulted to the first frame in the group");
                } 
                ExcludeIncompatibleFrames(inputNode, frameList.referenceFrame);
            }
        }


        /// <summary>
        /// Returns false with nothing excluded when no usable frame matches the comparison size;
        /// otherwise it returns true. Example: the comparison frame is 640x480 and the list holds
        /// 640x480, 320x240 and 640x480 frames. The first frame can serve as reference, the second
        /// is excluded, and the call returns true.
        /// </summary>
        protected static bool ExcludeIncompatibleFrames(DataNode inputNode, Frame comparisonFrame)
        {
            FrameList frameList = inputNode.frameList;
            Frame firstCompatibleFrame = null;

            // Find the first compatible frame
            foreach (Frame frame in frameList)
            {
                // The loop does not break; the null test keeps the earliest matching non-excluded
                // frame.
                if (!frame.excluded && FramesAreCompatible(frame, comparisonFrame) && firstCompatibleFrame == null)
                {
                    firstCompatibleFrame = frame;
                }
            }

            if (firstCompatibleFrame == null)
            {
                inputNode.ShowErrorMessage("There are no compatible frames");
                return false;
            }

            // An existing reference frame of the right size is kept even if it is excluded.
            if (frameList.referenceFrame == null || !FramesAreCompatible(frameList.referenceFrame, comparisonFrame))
            {
                frameList.referenceFrame = firstCompatibleFrame;
                inputNode.ShowErrorMessage("The reference frame has defaulted to the first compatible frame");
            } 

            // Exclude the incompatible frames
            {
                bool incompatibleFramesExcluded = false;
                foreach (Frame frame in frameList){
                    if (!frame.excluded && !FramesAreCompatible(frame, comparisonFrame))
                    {
                        incompatibleFramesExcluded = true;
                        // Frames are marked excluded rather than removed, so the list keeps its
                        // length and order, and the message below appears once however many frames
                        // were excluded.
                        frame.Exclude(true);
                    }
                }
                if (incompatibleFramesExcluded)
                {
                    inputNode.ShowErrorMessage("Incompatible frames have been excluded");
                }

                return true;
            }
        }
    }
}

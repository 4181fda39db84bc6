/*
 * Copies the frames of the single input data node that are not excluded into the output data node,
 * one raw image at a time, then passes processing on down the flow. The copy is gated by
 * allowCopy. Once the flag is false, a plain Process call does nothing. The "Copy frames" menu
 * item opens the gate for one run and then closes it again.
 */
using System;
using System.Windows.Forms;

namespace Dawn
{
    class NullAction : ActionNode
    {
        /// <summary>
        /// Starts true, so the first Process call copies. After any run started from the menu it
        /// stays false, and later Process calls return at once, including calls propagated from
        /// upstream.
        /// </summary>
        private bool allowCopy = true;

        /// <summary>
        /// Declares a single input slot, which Process reads back as GetInputNode(0).
        /// </summary>
        public NullAction(string label) : base(label, Properties.Resources.NGreen, 1)
        {
            inputNodeNames = new string[] { "Input frames" };
        }

        //************************************************************************************
        public NullAction(Node node) : this(node.Name)
        {
        }

        //************************************************************************************
        public NullAction() : this("NullAction")
        {
        }

        public override Node Clone()
        {
            return new NullAction(this);
        }

        public override void Process(bool replaceFrameList)
        {
            // This check comes before Invalidate, so a gated call leaves the node and its output
            // untouched.
            if (allowCopy == false)
            {
                return;
            }

            Invalidate();

            DataNode inputNode = GetInputNode(0) as DataNode;
            if ((inputNode == null) || (inputNode.frameList.Empty()))
            {
                return;
            }

            GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            DataNode outputNode = OutputNode as DataNode;
            FrameList inputFrameList = inputNode.frameList;
            FrameList outputFrameList = new FrameList(outputNode);
            outputFrameList.Clear();


            foreach (Frame frame in inputFrameList)
            {
                if (frame.excluded == false)
                {
                    // The raw image is destroyed, disposed and collected as soon as the output
                    // frame has been built from it, before the next input frame is read.
                    Altevan.ImageObjects.Image image = frame.RetrieveRawImage();
                    outputFrameList.Add(new Frame(frame, outputNode.frameList, image, frame.name));
                    image.Destroy();
                    image.Dispose();
                    System.GC.Collect();
                }
            }

            // The new list replaces the output data in one step. Names get the output node's name
            // as prefix only after the data is set, and then downstream nodes are processed.
            outputNode.frameList.SetData(outputFrameList);
            outputNode.frameList.SetFrameNamesWithPrefix(outputNode.Name);
            GlobalProperties.topLevelForm.Cursor = Cursors.Default;
            GlobalProperties.topLevelForm.flowDisplay.Refresh();

            PropagateProcess(replaceFrameList);

            System.GC.Collect();
        }

        public override ContextMenu RightClickMenu()
        {
            ContextMenu menu = base.RightClickMenu();
            MenuItem dummyMenuItem = new MenuItem("-");
            menu.MenuItems.Add(dummyMenuItem);
            MenuItem copyFramesMenuItem = new MenuItem("Copy frames");
            menu.MenuItems.Add(copyFramesMenuItem);
            copyFramesMenuItem.Click += new EventHandler(OnCopyFrames);
            return (menu);
        }

        private void OnCopyFrames(object sender, EventArgs e)
        {
            allowCopy = true;
            Process(replaceFrameList:true);
            allowCopy = false;
        }
    }
}

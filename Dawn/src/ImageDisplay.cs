#region namespaces

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TD.SandDock;
using TD.SandDock.Rendering;
using Altevan.ImageObjects;
using Point = System.Drawing.Point;

#endregion namespaces

namespace Dawn
{
    /// <summary>
    /// A document window, which contains a dockable tab pane, in which each Frame is displayed
    /// </summary>
    public class ImageDisplay : TabbedDocument
    {
        #region class constructors

        /// <summary>
        /// Constructs an ImageDisplay object, which contains a dockable tab pane, inside a SandDockManager object
        /// </summary>
        /// <param name="ownerForm">the parent window</param>
        /// <param name="dockManager">the external manager of the dockable tabs documents</param>
        /// <param name="node">the parent node of the DataNode class</param>
        public ImageDisplay(Form ownerForm, SandDockManager dockManager, DataNode node)
        {
            // opening is true during construction and clearing is false; both can be read from
            // outside but set only here.
            opening = true;
            clearing = false;
            // Manager is the outer manager hosting this document. The tabs get their own manager
            // below, with this document as its container.
            Manager = dockManager;    // set this new doc cpt
            parent = node;

            // Initialize the DockableWindow object
            FloatingSize = new Size(550,400);
            Location = new Point(1, 21);
            Name = node.Name;
            Size = new Size(794, 423);
            TabIndex = 0;
            Text = node.Name;
            Leave += OnLeave;
            Enter += OnEnter;
            
            Closed += new EventHandler(ImageDisplay_Closed);

            sandDockManager = new SandDockManager();
            sandDockManager.DockSystemContainer = this;
            sandDockManager.MaximumDockContainerSize = 50000;
            sandDockManager.OwnerForm = ownerForm;  //    NB. this is essential to stop dragged images jumping around when regions are changed
            sandDockManager.Renderer = new EverettRenderer();

            sandDockManager.AllowKeyboardNavigation = true;

            // frameList must hold at least one Frame, since tabList[0] is activated below.
            SetFrameList(node.frameList);

            // Orange marks the active display, as in OnEnter.
            BackColor = Color.Orange;

            opening = false;
            tabList[0].Activate();   // this makes the first tab active
            Open();    // this causes the background DataNode to resize

        }       
        
        void ImageDisplay_Closed(object sender, EventArgs e)
        {
            // Tells the parent node it no longer has a display.
            parent.DetachImageDisplay();
        }

        

        private void OnImageDisplayClosing(object sender, DockControlClosingEventArgs e)
        {
            parent.DetachImageDisplay();            
        }

        #endregion class constructors
        #region public methods
        
        /// <summary>
        /// returns a list of all displayed Image tabs
        /// </summary>
        /// <returns>a list containing the displayed tabs</returns>
        public List<ImageDisplayTab> GetVisibleTabs()
        {
            List<ImageDisplayTab> visibleTabList = new List<ImageDisplayTab>();

            foreach (ImageDisplayTab imageDisplayTab in tabList)
                if (imageDisplayTab.Visible)
                    visibleTabList.Add(imageDisplayTab);
            return visibleTabList;
        }

        
        /// <summary>
        /// lets each tab sort out its own visibility
        /// </summary>
        public void SortOutTabListVisibility()
        {
            foreach (ImageDisplayTab imageDisplayTab in tabList)
                imageDisplayTab.SortOutVisibility();
        }

        /// <summary>
        /// set the grey scaling for each Tab to be the same as the selected Tab
        /// </summary>
        /// <param name="excludedImageDisplayTab">The Tab on which the scale control was set</param>
        /// <param name="scaleInfo">the scale info from the selected Tab</param>
        public void SetScaleInAllTabs(ImageDisplayTab excludedImageDisplayTab, ScaleInfo scaleInfo)
        {
            foreach (ImageDisplayTab imageDisplayTab in tabList)
                if (imageDisplayTab != excludedImageDisplayTab)
                    imageDisplayTab.SetScale(scaleInfo);
        }

        public void ResetPanOffsetInAllTabs()
        {
            foreach (ImageDisplayTab imageDisplayTab in tabList)
                imageDisplayTab.ResetPanOffset();
        }

        /// <summary>
        /// sets the last recorded zoom factor and pan position to be applied by default in zoom lock mode where others do not exist
        /// </summary>
        /// <param name="zoomFactor">last zoom factor</param>
        /// <param name="panPosition">last pan position</param>
        public void SetZoomAndPan(float zoomFactor, Altevan.ImageObjects.Point panPosition)
        {
            // Only stored here; tabs change when the lock is next switched on.
            this.zoomFactor = zoomFactor;
            this.panPosition = panPosition;
        }

        /// <summary>
        /// toggles the zoom lock mode and immediately applies the current zoom (if on) for all image tabs
        /// </summary>
        public void ToggleLockZoom()
        {
            // Switching the lock on pushes the stored zoom and pan to every tab; switching it off
            // leaves each tab as it is.
            lockZoom = !lockZoom;
            if (lockZoom)
                SetZoomInAllTabs(zoomFactor, panPosition);
        }

        /// <summary>
        /// set the zoom and pan positions in all Tabs
        /// </summary>
        /// <param name="zoomFactor">zoom factor to apply to all tabs</param>
        /// <param name="panPosition">pan position to apply to all tabs</param>
        public void SetZoomInAllTabs(float zoomFactor, Altevan.ImageObjects.Point panPosition)
        {
            foreach (ImageDisplayTab imageDisplayTab in tabList)
            {
                // Includes the tab the change came from.
                imageDisplayTab.SetZoomAndPan(zoomFactor, panPosition);
            }
        }

        /// <summary>
        /// force all image tabs to update themselves, e.g. to set an updated cursor
        /// </summary>
        public void UpdateTabs()
        {
            foreach (ImageDisplayTab imageDisplayTab in tabList)
                imageDisplayTab.UpdateTab();
            Refresh();
        }

        public void ClearTabList()
        {
            // clearing is set only around this teardown.
            clearing = true;
            foreach (ImageDisplayTab tab in tabList)
            {
                // Each tab is closed and disposed. tabList is cleared after the loop because
                // changing a List during foreach throws.
                tab.Close();
                tab.Dispose();
            }
            tabList.Clear();
            clearing = false;
        }        
        
        /// <summary>
        /// display set of Frames passed via FrameList pointer
        /// </summary>
        /// <param name="frameList">the Frames to be displayed</param>
        public void SetFrameList(List<Frame> frameList)
        {
            ClearTabList();

            // opening stays true while the tabs are created, one per Frame in list order.
            opening = true;
            foreach (Frame frame in frameList)
                tabList.Add(new ImageDisplayTab(sandDockManager, this, frame));
            opening = false;
            
            // Visibility is settled once all tabs exist.
            SortOutTabListVisibility();
            UpdateTabs();
        }

        /// <summary>
        /// highlights the active ImageDisplay
        /// </summary>
        private void OnEnter(object sender, EventArgs e)
        {
            BackColor = Color.Orange;
        }

        /// <summary>
        ///  turns off inactive ImageDisplay
        /// </summary>
        private void OnLeave(object sender, EventArgs e)
        {
            // Leaving a display disables the shared scale control and greys the background;
            // OnEnter restores orange.
            GlobalProperties.scaleControlList.DisableScaleControl();

            BackColor = Color.LightGray;

            SortOutTabListVisibility();
        }

        #endregion public methods

        public bool opening
        {
            get;
            private set;
        }
        public bool clearing
        {
            get;
            private set;
        }

        #region class constants and fields
        /// <summary>
        /// Static, so shared by every ImageDisplay.
        /// </summary>
        public static float ZoomFactorForCopyPaste = 1;
        public static Altevan.ImageObjects.Point PanPositionForCopyPaste = new Altevan.ImageObjects.Point(0, 0);

        /// <summary>
        /// the most recently applied zoom factor
        /// </summary>
        public float zoomFactor = 1;

        /// <summary>
        /// the most recently applied pan position
        /// </summary>
        public Altevan.ImageObjects.Point panPosition = new Altevan.ImageObjects.Point(0, 0);

        /// <summary>
        /// true to treat tabs individually with respect to zoom/pan, false to lock them
        /// </summary>
        public bool lockZoom = true;

                /// <summary>
        /// the dock manager for the image tabs inside this document
        /// </summary>
        SandDockManager sandDockManager;

        /// <summary>
        /// Array of all image display documents in dock container
        /// </summary>
        private List<ImageDisplayTab> tabList = new List<ImageDisplayTab>();

        /// <summary>
        /// the parent node in the workflow
        /// </summary>
        public DataNode parent;

        /// <summary>
        /// flag for preview mode of displayed images
        /// </summary>
        public bool previewMode;

        #endregion class constants and fields
    }
}

/*
 * Shows one frame as a non-closable docked tab, backed by a display panel borrowed from a global
 * pool only while the tab is visible. SortOutVisibility borrows the panel when the tab is shown
 * and returns it when hidden; the frame keeps the scaled image meanwhile. Zoom, pan and scale
 * settings live on the tab, so they survive the panel's absence and are reapplied each time a
 * panel is attached. Image getters return null and update calls do nothing while no panel is held.
 * Leaving the tab or changing its visibility asks the parent display to re-sort its tabs.
 */
namespace Dawn
{
    using System.Drawing;
    using System.Windows.Forms;

    using TD.SandDock; // TabbedDocument, SandDockManager.

    using Altevan.ImageObjects; // Image, Point.

    public class ImageDisplayTab : TabbedDocument
    {
        /// <summary>
        /// Per-tab scaling range and log factor, starting from the scale control's defaults.
        /// </summary>
        public double rangeMin = Dawn.ScaleControl.defaultRangeMin;
        public double rangeMax = Dawn.ScaleControl.defaultRangeMax;
        public double logFactor = Dawn.ScaleControl.defaultLogFactor;
        public ImageDisplay parentImageDisplay;
        public Frame frame;
        private ImageDisplayPanel imageDisplayPanel;
        /// <summary>
        /// Kept on the tab rather than the panel so a newly borrowed panel can be given the last
        /// zoom and pan.
        /// </summary>
        private float zoomFactor = 1.0F;
        
        private Altevan.ImageObjects.Point panPosition = new Altevan.ImageObjects.Point(0, 0);
        
        public ScaleInfo scaleInfo = new ScaleInfo();

        public ImageDisplayTab(SandDockManager dockManager,
                               ImageDisplay parentImageDisplay,
                               Frame frame)
        {
            Manager = dockManager;

            this.parentImageDisplay = parentImageDisplay;
            this.frame = frame;
            // Links the frame back to this tab before any other setup.
            frame.SetImageDisplayTab(this);

            Text = frame.name;
            Location = new System.Drawing.Point(4, 22);
            Size = new System.Drawing.Size(794, 423);
            FloatingSize = new System.Drawing.Size(550, 400);
            ClientSize = new System.Drawing.Size(843, 675);
            Padding = new System.Windows.Forms.Padding(3);

            AllowClose = false;

            // Handlers are attached before Open below, so visibility changes raised while opening
            // reach the handler, which ignores them while the parent is still opening.
            this.VisibleChanged += new System.EventHandler(ImageDisplayTab_VisibleChanged);
            this.Leave += new System.EventHandler(ImageDisplayTab_Leave);

            // ImageDisplayTab
            ResumeLayout(false);
            PerformLayout();
            Open();
        }
        
        /// <summary>
        /// Each getter returns null when the tab is not populated.
        /// </summary>
        public Altevan.ImageObjects.Image GetScaledImage()
        {
            if (imageDisplayPanel != null)
            {
                return imageDisplayPanel.GetScaledImage();
            }
            
            return null;
        }

        public Altevan.ImageObjects.Image GetVisibleSubImage()
        {
            if (imageDisplayPanel != null)
            {
                return imageDisplayPanel.GetVisibleSubImage();
            }
            return null;
        }
    
        public Altevan.ImageObjects.Image GetRawImage()
        {
            if (imageDisplayPanel != null)
            {
                return imageDisplayPanel.GetRawImage();
            }
            
            return null;
        }
        
        /// <summary>
        /// Assumes the tab is populated; these setters use the panel without checking for null.
        /// </summary>
        public void ReloadScaledImage()
        {
            imageDisplayPanel.ReloadScaledImage();
        }

        public void SetImage(Altevan.ImageObjects.Image image)
        {
            imageDisplayPanel.ReloadScaledImage(image);
        }

        public void SetVisibleSubImage(Altevan.ImageObjects.Image subImage)
        {
            imageDisplayPanel.SetVisibleSubImage(subImage);
        }

        public void SetSubImage(ushort[,] subImageArray, Altevan.ImageObjects.Point insertionPoint)
        {
            imageDisplayPanel.SetSubImage(subImageArray, insertionPoint);
        }

        /// <summary>
        /// Keeps panel ownership tied to visibility: visible without a panel borrows one, hidden
        /// with a panel gives it back, and any other state is left alone.
        /// </summary>
        public void SortOutVisibility()
        {
            if (Visible && imageDisplayPanel == null)
            {
                Populate();
            }
            else if (!Visible && imageDisplayPanel != null)
            {
                Depopulate();
            }
        }

        private void ImageDisplayTab_Leave(object sender, System.EventArgs e)
        {
            // Leaving the tab switches off the shared scale control before the parent re-sorts its
            // tabs.
            GlobalProperties.scaleControlList.DisableScaleControl();

            parentImageDisplay.SortOutTabListVisibility();
        }

        private void ImageDisplayTab_VisibleChanged(object sender, System.EventArgs e)
        {
            if (parentImageDisplay.opening)
            {
                return;
            }
            parentImageDisplay.SortOutTabListVisibility();
        }
        
        /// <summary>
        /// Borrows nothing while the parent display is opening or clearing, so a visible tab can
        /// stay without a panel until SortOutVisibility runs again.
        /// </summary>
        public void Populate()
        {
            if (parentImageDisplay.clearing)
            {
                return;
            }
            if (parentImageDisplay.opening)
            {
                return;
            }
            
            imageDisplayPanel = GlobalProperties.imageDisplayPanelList.BorrowImageDisplayPanel();
            // The panel is bound to this tab and frame before zoom and pan are applied and before
            // it is added to the tab's controls.
            imageDisplayPanel.SetDisplay(this, frame);
            
            imageDisplayPanel.SetZoomAndPan(zoomFactor, panPosition);
            Controls.Add(imageDisplayPanel);
        }

        public void Depopulate()
        {
            if (imageDisplayPanel != null)
            {
                // The scaled image is saved into the frame before the panel goes back to the pool,
                // where it can be handed to another tab.
                frame.StoreScaledImage(imageDisplayPanel.scaledImage);
                
                Controls.Remove(imageDisplayPanel);

                if (imageDisplayPanel != null)
                {
                    GlobalProperties.imageDisplayPanelList.ReturnImageDisplayPanel(imageDisplayPanel);
                }
                
                // Clearing the field marks the tab unpopulated for SortOutVisibility, the getters
                // and the null-checked updates.
                imageDisplayPanel = null;
            }
        }

        public void SetZoomAndPan(float zoomFactor, Altevan.ImageObjects.Point panPosition)
        {
            this.zoomFactor = zoomFactor;
            this.panPosition = panPosition;
            
            // A visible tab holds no panel while its display opens or clears.
            if (imageDisplayPanel != null)
            {
                imageDisplayPanel.SetZoomAndPan(zoomFactor, panPosition);
            }
        }

        public void SetScale(ScaleInfo scaleInfo)
        {
            this.scaleInfo = scaleInfo;
            // The frame receives the new parameters before the panel reloads, so the redraw uses
            // them; an unpopulated tab only records them.
            frame.SetScaleParameters(scaleInfo);
            
            if (imageDisplayPanel != null)
            {
                imageDisplayPanel.ReloadScaledImage();
            }
        }

        public void SetName(string name)
        {
            Text = name;
        }

        public void UpdateTab()
        {
            // A frame that is the reference frame shows the reference icon even if it is also
            // excluded; otherwise an excluded frame shows the thumbs-down icon, and any other
            // frame has no icon.
            if (frame.frameList.referenceFrame == frame)
            {
                TabImage = Dawn.Properties.Resources.reference;
                return;   
            }
            if (frame.excluded)
            {
                TabImage = Dawn.Properties.Resources.hand_thumb_down;
                return;
            }
            TabImage = null;
        }

        public void UpdateDisplayedImages(Altevan.ImageObjects.Image rangedImage, Altevan.ImageObjects.Image scaledImage)
        {
            // Ignored when unpopulated.
            if (imageDisplayPanel != null)
            {
                imageDisplayPanel.UpdateDisplayedImages(rangedImage, scaledImage);
            }
        }

        public void ResetPanOffset()
        {
        }
    }
}

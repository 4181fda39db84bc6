using System.Collections.Generic;

namespace Dawn
{
    /// <summary>
    /// Dawn uses an ImageDisplayPanel to display a FITS image. FRAME NODES RENDER THEIR OWN IMAGE's but borrow these panels
    /// to display their images and edits on the screen. This is becuase the image rendering code is multi-threarded and
    /// there are subtile collision issues that arose if each frame rendered its own image
    /// </summary>
    public class ImageDisplayPanelList : List<ImageDisplayPanel>
    {
        public ImageDisplayPanelList()
        {

        }

        /// <returns>a free image display panel, a new one being created if none are available</returns>
        public ImageDisplayPanel BorrowImageDisplayPanel()
        {
            // The first free panel in list order is reused. The list only grows, because no method
            // here removes a panel.
            ImageDisplayPanel imageDisplayPanel = FindFreeImageDisplayPanel();

            if (imageDisplayPanel == null)
            {
                // create an extra imageDisplayPanel for use
                imageDisplayPanel = new ImageDisplayPanel();
                Add(imageDisplayPanel);
            }

            // The panel is marked busy before it is handed out, so a later borrow cannot hand out
            // the same panel. Only ReturnImageDisplayPanel frees it again.
            imageDisplayPanel.IsFree = false;

            return imageDisplayPanel;
        }

        private ImageDisplayPanel FindFreeImageDisplayPanel()
        {
            foreach (ImageDisplayPanel imageDisplayPanel in this)
            {
                if (imageDisplayPanel.IsFree)
                {
                    return imageDisplayPanel;
                }
            }

            return null;
        }

        /// <summary>
        /// Returning a panel twice leaves it free, so a repeated return does no harm.
        /// </summary>
        public void ReturnImageDisplayPanel(ImageDisplayPanel imageDisplayPanel)
        {
            imageDisplayPanel.IsFree = true;
        }

        /// <summary>
        /// Count the number of imageDisplayPanels that are available for use
        /// </summary>
        public int GetFreeImageDisplayPanelCount()
        {
            // This is how many borrows can succeed before a new panel has to be created.
            int freeCount = 0;

            foreach (ImageDisplayPanel imageDisplayPanel in this)
            {
                if (imageDisplayPanel.IsFree)
                {
                    ++freeCount;
                }
            }

            return freeCount;
        }
    }
}

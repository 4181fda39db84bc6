/*
 * Lends one shared ScaleControl to a single borrower at a time. Borrowing while it is already in
 * use first makes the current parent release it.
 */
using System.Collections.Generic;
using Altevan.ImageObjects;

namespace Dawn
{
    public class ScaleControlList : List<ScaleControl>
    {
        private bool scaleControlInUse = false;
        private ScaleControl scaleControl = new ScaleControl();

        public ScaleControlList()
        {
        }

        public ScaleControl BorrowScaleControl()
        {
            if (scaleControlInUse)
            {
                scaleControl.parent.ReleaseScaleControl();
            }
            scaleControlInUse = true;
            return scaleControl;
        }

        public void DisableScaleControl()
        {
            if (scaleControlInUse)
            {
                scaleControlInUse = false;
                scaleControl.parent.ReleaseScaleControl();
            }
        }

        /// <summary>
        /// The argument is unused; only the in-use flag is cleared, and no parent is called.
        /// </summary>
        public void ReturnScaleControl(ScaleControl scaleControl)
        {
            scaleControlInUse = false;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using Altevan.ImageObjects;

using Point = Altevan.ImageObjects.Point;

namespace Dawn
{
    // An image marker is drawn on the image at the moment the mouse button is pressed and released.
    // When the mouse button is pressed, a transient image marker exists.  When the mouse button is released,
    // a permanent one is created and the transient one disappears.  Often the two will be in the same location.
    // The permanent image markers are drawn on top of the image
    public class ImageMarker : AnnotationFixedSize
    {
        /// <summary>
        /// HitByPoint compares this against distances in image coordinates.
        /// </summary>
        private const int radius = 5;

        public Point imageLocation { get; set; }

        // Used to mark the image when a mouse button is pressed and dragged.
        public ImageMarker(System.Drawing.Point displayLocation, Matrix matrix)
            : base(new AnnotationEllipse(new System.Drawing.Point(0, 0), radius, Color.Red), ImagePoint(displayLocation, matrix))
        {
            // set the image location
            float imageX = ((displayLocation.X - matrix.Elements[4]) / matrix.Elements[0]) + 0.5f;
            // Inverts a scale-plus-offset transform (Elements 0 and 3 are the scales, 4 and 5 the
            // offsets); rotation and shear are ignored. For display X 110, offset 10 and scale 2,
            // the result is 50.5. imageLocation keeps the +0.5, while ImagePoint truncates it to
            // 50.
            float imageY = ((displayLocation.Y - matrix.Elements[5]) / matrix.Elements[3]) + 0.5f;
            imageLocation = new Point(imageX, imageY);
        }

        // Used to mark the image when the mouse button is released at the end of a selection operation
        public ImageMarker(Point imageLocation)
            : base(new AnnotationEllipse(new System.Drawing.Point(0, 0), radius, Color.Red), new System.Drawing.Point((int)imageLocation.x, (int)imageLocation.y))
        {
            this.imageLocation = imageLocation;
        }

        public bool HitByPoint(Point imageLocation)
        {
            // Convert image locations to integers for comparison
            System.Drawing.Point selectionPoint = base.ImageLocation;


            // Work out distance between points and return true if less than radius of annotation
            float x = selectionPoint.X - imageLocation.x;
            // Compares the integer base location against the float argument.
            float y = selectionPoint.Y - imageLocation.y;
            double distance = Math.Sqrt((x * x) + (y * y));
            // The test is strict: an offset of (3,4) gives exactly 5 and counts as a miss.
            return distance < radius;
        }

        private static System.Drawing.Point ImagePoint(System.Drawing.Point displayLocation, Matrix matrix)
        {
            float imageX = ((displayLocation.X - matrix.Elements[4]) / matrix.Elements[0]) + 0.5f;
            float imageY = ((displayLocation.Y - matrix.Elements[5]) / matrix.Elements[3]) + 0.5f;
            // Adding 0.5 before the int cast rounds non-negative values to the nearest pixel.
            return new System.Drawing.Point((int)imageX, (int)imageY);
        }
    }
}

/*
 * Draws a node's 24 by 24 icon on an image and its connections, and holds per-channel settings for
 * pixel statistics, balance and scale. NodeGraphics keeps one rectangle from its base class.
 * SetLocation and AdjustLocation rebuild that rectangle, and GetCentre and GetMiddleTop read it,
 * so other nodes' Draw calls can join their lines to this node. Draw paints in layers: a grey path
 * for a virtual data node, then the elbow connector to the output node, then the icon, then the
 * highlight frame. The stats, balance and scale classes are public-field records, and the two
 * array holders each create three entries.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Altevan.ImageObjects;
using Point = System.Drawing.Point;

namespace Dawn
{
    public class NodeGraphics : AnnotationRectangle
    {
        /// <summary>
        /// All the location setters rebuild the rectangle at this size, so its width and height are
        /// reset to 24 by 24 on every move.
        /// </summary>
        static System.Drawing.Size iconSize = new Size(24, 24);
        Node parent;
        Display display;

        public NodeGraphics(Node parent)
        {
            this.parent = parent;
            ResizePreservesCentre = true;
        }

        public void SetDisplay(Display display)
        {
            this.display = display;
        }       

        /// <summary>
        /// Moves by an offset from the current corner. For example, a corner of (10,20) moved by
        /// (5,-3) becomes (15,17), with the size reset to 24 by 24.
        /// </summary>
        public void AdjustLocation(Point adjustment)
        {
            Point location = Rectangle.Location;
            Point newLocation = new Point(location.X + adjustment.X, location.Y + adjustment.Y);
            Rectangle = new Rectangle(newLocation, iconSize);
        }

        /// <summary>
        /// Sets the location of the Node on the display
        /// </summary>
        /// <param name="location">teh locationn on teh display, in image pixels</param>
        public void SetLocation(Point location)
        {
            Rectangle = new Rectangle(location, iconSize);
        }

        /// <summary>
        /// Gets the location of the Node on the display
        /// </summary>
        public Point GetLocation()
        {
            return Rectangle.Location;
        }

        /// <summary>
        /// Gets the location of the central pixel of the NodeGraphics
        /// </summary>
        /// <returns> ImagePoint</returns>
        public Point GetCentre()
        {
            // Uses integer halves, so a 24 by 24 rectangle at (10,20) gives (22,32).
            return new Point(Rectangle.Location.X + Rectangle.Size.Width / 2, Rectangle.Location.Y + Rectangle.Size.Height / 2);
        }

        /// <summary>
        /// Gets the location of the pixel at the top of the middle of the NodeGraphics
        /// </summary>
        /// <returns>ImagePoint</returns>
        public Point GetMiddleTop()
        {
            // For the same rectangle at (10,20), this gives (22,20), the point where incoming
            // connector lines end.
            return new Point(Rectangle.Location.X + Rectangle.Size.Width / 2, Rectangle.Location.Y);
        }

        public override void Draw(System.Drawing.Graphics graphics)
        {
            // draw the connecting lines
            Pen linePen;

            if (parent is DataNode)
            {
                DataNode dataNode = parent as DataNode;
                // The grey path runs from 15 pixels above the actual node's centre across to 15
                // pixels above this node's centre, then down into this node's centre.
                if (dataNode.isVirtual)
                {
                    // draw a grey path to the actual node
                    Point start = dataNode.actualNode.GetCentre();
                    Point middle = new Point(start.X, dataNode.actualNode.GetCentre().Y - 15);
                    Point middle2 = new Point(dataNode.GetCentre().X, dataNode.GetCentre().Y - 15);

                    linePen = new Pen(Brushes.Gray);
                    linePen.Width = 2;
                    graphics.DrawLine(linePen, middle, middle2);
                    graphics.DrawLine(linePen, middle2, dataNode.GetCentre());
                    linePen.Dispose();
                }
            }

            // Draw the connection to the output node
            linePen = new Pen(Brushes.Black);
            linePen.Width = 2;
            // The black elbow is drawn only when an output node exists. It runs from this centre
            // to a row 18 pixels above the output's centre, across to the output's column, then
            // down to its middle top. With an output centre of (100,200), the row is 182 and the
            // line ends at (100,188).
            if (parent.OutputNode != null)
            {
                Point op = parent.OutputNode.GetCentre();
                int height = op.Y - 18;
                Point point1 = new Point(GetCentre().X, height);
                Point point2 = new Point(op.X, height);
                graphics.DrawLine(linePen, GetCentre(), point1);
                graphics.DrawLine(linePen, point1, point2);
                graphics.DrawLine(linePen, point2, parent.OutputNode.GetMiddleTop());
                linePen.Dispose();

                linePen = new Pen(Color.FromArgb(109, 109, 109), 2);
                graphics.DrawLine(linePen, new Point(GetCentre().X - 2, GetCentre().Y), new Point(point1.X - 2, point1.Y));
                graphics.DrawLine(linePen, new Point(GetCentre().X + 2, GetCentre().Y), new Point(point1.X + 2, point1.Y));
                Point outputTop = parent.OutputNode.GetMiddleTop();
                graphics.DrawLine(linePen, new Point(point2.X - 2, point2.Y), new Point(outputTop.X - 2, outputTop.Y));
                graphics.DrawLine(linePen, new Point(point2.X + 2, point2.Y), new Point(outputTop.X + 2, outputTop.Y));
            }
            // Disposes whichever pen is current: the black pen if there is no output node, or the
            // grey pen otherwise.
            linePen.Dispose();

            // draw the icon
            graphics.DrawImage(parent.Icon, Rectangle);

            // if we are hightlighted, draw a selection rectangle
            if (parent.highlight)
            {
                // Runs last, so the selection frame from the base class sits on top of the icon
                // and the lines.
                base.Draw(graphics);
            }
        }
    }

    /// <summary>
    /// The defaults give a range of 0 to 65535, with a mean and spread of zero.
    /// </summary>
    public class MonoPixelStats
    {
        public double pixelMin = 0;
        public double pixelMax = 0xffff;
        public double pixelMean = 0;
        public double pixelSD = 0;
        public MonoPixelStats()
        {
        }
        public MonoPixelStats(double pixelMin, double pixelMax, double pixelMean, double pixelSD)
        {
            this.pixelMin = pixelMin;
            this.pixelMax = pixelMax;
            this.pixelMean = pixelMean;
            this.pixelSD = pixelSD;
        }
    }

    public class PixelStats
    {
        /// <summary>
        /// Each of the three entries is filled by the constructor, so none are null after
        /// construction.
        /// </summary>
        public MonoPixelStats[] monoPixelStats = new MonoPixelStats[3];
        public PixelStats()
        {
            for (int i = 0; i < 3; i++)
            {
                monoPixelStats[i] = new MonoPixelStats();
            }
        }
    }

    public class MonoBalanceInfo
    {
        /// <summary>
        /// With a shift of 0 and a stretch of 1, the defaults leave values unchanged.
        /// </summary>
        public double shift = 0;
        public double stretch = 1.0;
        public MonoBalanceInfo()
        {
        }
        public MonoBalanceInfo(double shift, double stretch)
        {
            this.shift = shift;
            this.stretch = stretch;
        }
    }

    public class BalanceInfo
    {
        public MonoBalanceInfo[] monoBalanceInfo = new MonoBalanceInfo[3];
        public BalanceInfo()
        {
            for (int i = 0; i < 3; i++)
            {
                monoBalanceInfo[i] = new MonoBalanceInfo();
            }
        }
    }

    public class ScaleInfo
    {
        /// <summary>
        /// The defaults are taken from ScaleControl's static values when the object is created.
        /// </summary>
        public double rangeMin = ScaleControl.defaultRangeMin;
        public double rangeMax = ScaleControl.defaultRangeMax;
        public double logFactor = ScaleControl.defaultLogFactor;
        public ScaleInfo()
        {
        }
        public ScaleInfo(double rangeMin, double rangeMax, double logFactor)
        {
            this.rangeMin = rangeMin;
            this.rangeMax = rangeMax;
            this.logFactor = logFactor;
        }
    }

}

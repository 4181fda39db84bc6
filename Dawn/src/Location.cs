namespace Dawn
{
    /// <summary>
    /// Models a location
    /// </summary>
    public abstract class Location : Altevan.ImageObjects.Point
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Location(float x, float y)
        {
            // Only x and y are set; other Point coordinates keep their defaults.
            this.x = x; this.y = y;
        }
    }
}

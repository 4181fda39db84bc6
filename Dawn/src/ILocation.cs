/*
 * Declares the coordinate-conversion contract between screen, display and image spaces.
 */
namespace Dawn
{
    #region INTERFACE Location

    public interface ILocation
    {
        ILocation ToScreen(ILocation location);
        ILocation ToDisplay(ILocation location);
        ILocation ToImage(ILocation location);
    }

    #endregion
}

namespace Altevan.ImageObjects
{
	/// <summary>
	///  DisplayModes enumeration.
	/// </summary>
	public enum DisplayModes 
	{
		/// <summary>
		/// Natural is zero, making it the default display mode when unset.
		/// </summary>
		Natural,
		Scrolling,
		ScaleToFit,
		StretchToFit,
		Zoomed
	}
}

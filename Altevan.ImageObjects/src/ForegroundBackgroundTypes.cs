namespace Altevan.ImageObjects
{
	/// <summary>
	///  ForegroundBackgroundTypes enumeration.
	/// </summary>
	public enum ForegroundBackgroundTypes
	{
		/// <summary>
		/// Foreground is zero, so it is the default when nothing is assigned.
		/// </summary>
		Foreground,
		Background
	}
}

namespace Altevan.ImageObjects
{
	/// <summary>
	///  HitOrMissTypes enumeration.
	/// </summary>
	public enum HitOrMissTypes
	{
		/// <summary>
		/// Miss is zero and Hit is one, matching boolean ordering.
		/// </summary>
		Miss,
		Hit
	}
}

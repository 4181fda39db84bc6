namespace Altevan.ImageObjects
{
	/// <summary>
	///  FindTypes enumeration.
	/// </summary>
	public enum FindTypes {
		/// <summary>
		/// Lowest is zero and is what an unset value of this type holds.
		/// </summary>
		Lowest,
		Highest
	}
}

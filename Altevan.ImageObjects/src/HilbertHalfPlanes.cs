namespace Altevan.ImageObjects
{
	/// <summary>
	///  HilbertHalfPlanes enumeration.
	/// </summary>
	public enum HilbertHalfPlanes
	{
		/// <summary>
		/// Left is zero; append new members to keep existing values stable.
		/// </summary>
		Left,
		Right
	}
}

namespace Altevan.ImageObjects
{
	/// <summary>
	///  BufferModes enumeration.
	/// </summary>
	public enum BufferModes
	{
		/// <summary>
		/// Automatic is zero, so an unset field of this type means Automatic.
		/// </summary>
		Automatic,
		Never,
		Images,
		Always,
		NonScreen
	}
}

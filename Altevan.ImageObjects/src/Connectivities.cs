namespace Altevan.ImageObjects
{	
	/// <summary>
	///  Connectivities enumeration.
	/// </summary>
	public enum Connectivities
	{
		/// <summary>
		/// Connected4 is zero and therefore the default for uninitialized fields.
		/// </summary>
		Connected4,
		Connected8
	}
}

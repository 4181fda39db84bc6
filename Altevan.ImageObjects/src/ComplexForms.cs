namespace Altevan.ImageObjects
{
	/// <summary>
	///  ComplexForms enumeration.
	/// </summary>
	public enum ComplexForms
	{
		/// <summary>
		/// Values come from declaration order; reordering alters any persisted numbers.
		/// </summary>
		ComplexConjugate,
		Squared,
		Direct
	} 
}

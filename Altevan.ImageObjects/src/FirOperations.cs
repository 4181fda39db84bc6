namespace Altevan.ImageObjects 
{ 
	/// <summary>
	///  FirOperations enumeration.
	/// </summary>
	public enum FirOperations 
	{
		/// <summary>
		/// FirAdd is zero; reordering would silently change any stored numeric values.
		/// </summary>
		FirAdd,
		FirSubtract,
		FirDirect,
		ExtendBorders
	}
}

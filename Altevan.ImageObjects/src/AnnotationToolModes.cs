namespace Altevan.ImageObjects
{
	/// <summary>
	///   AnnotationToolModes enumeration.
	/// </summary>
	public enum AnnotationToolModes 
	{
		/// <summary>
		/// Implicit values start at zero; inserting members renumbers later ones.
		/// </summary>
		Off,
		MouseSelect,
		MouseCreate
	}
}

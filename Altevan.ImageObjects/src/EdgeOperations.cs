namespace Altevan.ImageObjects
{
	/// <summary>
	///   EdgeOperations enumeration.
	/// </summary>
	public enum EdgeOperations {
		/// <summary>
		/// Roberts is zero; add new operations at the end to keep values.
		/// </summary>
		Roberts,
		GradientMagnitude
	}
}

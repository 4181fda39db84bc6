namespace Altevan.ImageObjects
{
	/// <summary>
	///  EdgeTreatments enumeration.
	/// </summary>
	public enum EdgeTreatments
	{
		/// <summary>
		/// Closed is zero, so default-initialized values mean a closed treatment.
		/// </summary>
		Closed,
		Open
	}
}

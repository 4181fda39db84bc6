namespace Altevan.ImageObjects
{
	/// <summary>
	///  The eight handles of a rectangle annotation, clockwise from the top-left; the value is the index in HandleCentres.
	/// </summary>
	public enum AnnotationHandle
	{
		TopLeft,
		TopCentre,
		TopRight,
		MiddleRight,
		BottomRight,
		BottomCentre,
		BottomLeft,
		MiddleLeft
	}
}

namespace Altevan.ImageObjects
{
	/// <summary>
	/// The five image axes, in the order of Point's coordinates.
	/// </summary>
	public enum Axes
	{
		X = 0,
		Y = 1,
		Z = 2,
		T = 3,
		B = 4
	}
}

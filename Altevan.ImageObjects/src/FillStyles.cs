/*
 * Lists fill styles numbered implicitly from zero, so Solid is the default value.
 */
namespace Altevan.ImageObjects
{
	/// <summary>
	///  FillStyles enumeration.
	/// </summary>
	public enum FillStyles
	{
		Solid,
		Transparent,
		HorizontalLine,
		VerticalLine,
		UpwardDiagonal,
		DownwardDiagonal,
		Cross,
		DiagonalCross
	}
}

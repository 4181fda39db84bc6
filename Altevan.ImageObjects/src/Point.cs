namespace Altevan.ImageObjects
{
	/// <summary>
	/// A point in the five image axes; unset axes are zero.
	/// </summary>
	public class Point : Coordinates
	{
		public Point()
		{
		}

		public Point(float x, float y) : this(x, y, 0f, 0f, 0f)
		{
		}

		public Point(float x, float y, float z, float t, float b)
		{
			m_x = x; m_y = y; m_z = z; m_t = t; m_b = b;
		}
	}
}

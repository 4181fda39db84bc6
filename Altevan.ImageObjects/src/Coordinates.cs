namespace Altevan.ImageObjects
{
	/// <summary>
	/// Position in the five image axes X, Y, Z, T and B; the base of Point and Vector.
	/// </summary>
	public class Coordinates
	{
		protected internal float m_x, m_y, m_z, m_t, m_b;

		public float x { get { return m_x; } set { m_x = value; } }
		public float y { get { return m_y; } set { m_y = value; } }
		public float z { get { return m_z; } set { m_z = value; } }
		public float t { get { return m_t; } set { m_t = value; } }
		public float b { get { return m_b; } set { m_b = value; } }
	}
}

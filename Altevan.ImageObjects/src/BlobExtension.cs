/*
 * Groups public, mutable per-blob measurement fields with no logic of its own; the constructor
 * leaves each at its type default, zero.
 */
namespace Altevan.ImageObjects
{
	internal class BlobExtension
	{
		public int m_minX;
		public int m_maxX;

		public int m_minXplusY;
		public int m_maxXplusY;
		public int m_minXminusY;
		public int m_maxXminusY;

		public float m_perimeter;
		public uint m_edgeProjectionY;

		public float m_meanX;
		public float m_meanY;
		public float m_minPrincipalMoment;
		public float m_maxPrincipalMoment;
		public float m_angleOfLongAxis;

		/// <summary>
		/// Intensity sums and extremes are floats, unlike the integer coordinate extremes above.
		/// </summary>
		public float m_sumIntensity;
		public float m_sumIntensitySquared;
		public float m_minIntensity;
		public float m_maxIntensity;

		public float m_meanIntensityX;
		public float m_meanIntensityY;
		public float m_minPrincipalMomentOfMass;
		public float m_maxPrincipalMomentOfMass;
		public float m_angleOfLongAxisOfMass;

		public BlobExtension()
		{
		}
	}
}

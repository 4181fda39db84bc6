/*
 * Reports whether a blob's area lies outside inclusive bounds; a null blob is never outside.
 */
namespace Altevan.ImageObjects
{
	internal class BlobAreaLimitHelper
	{
		public BlobAreaLimitHelper(uint minArea, uint maxArea)
		{
			m_minArea = minArea;
			m_maxArea = maxArea;
		}

		public bool OutsideLimits(Blob blob)
		{
			if (blob == null) return false;
			uint area = blob.Area;
			return area < m_minArea || area > m_maxArea;
		}

		uint m_minArea;
		uint m_maxArea;
	}
}

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Steps through the chords of a patch, row by row from the top and left to right in a row.
	/// </summary>
	public class PatchSequencer
	{
		Patch m_patch;
		int m_yIndex;
		int m_xIndex;

		public PatchSequencer(Patch patch)
		{
			m_patch = patch;
		}

		/// <summary>
		/// Gives the next chord's row and its first and last x (inclusive); false when none is left.
		/// </summary>
		public bool Next(ref int y, ref int xStart, ref int xEnd)
		{
			while (m_yIndex < m_patch.YCount)
			{
				PatchLine line = m_patch.TransitionsAtIndex(m_yIndex);
				if (m_xIndex < line.Count)
				{
					y = m_patch.YValues[m_yIndex];
					xStart = line[m_xIndex];
					xEnd = line[m_xIndex + 1] - 1;
					m_xIndex += 2;
					return true;
				}
				m_yIndex++;
				m_xIndex = 0;
			}
			return false;
		}
	}
}

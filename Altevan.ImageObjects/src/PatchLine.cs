using System;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// The x transitions of one patch row in ascending order: each chord is a start x followed by
	/// one past its last x.
	/// </summary>
	[Serializable]
	public class PatchLine
	{
		List<int> m_x = new List<int>();

		public PatchLine()
		{
		}

		internal PatchLine(PatchLine source)
		{
			m_x.AddRange(source.m_x);
		}

		public int Count
		{
			get { return m_x.Count; }
		}

		public int this[int index]
		{
			get { return m_x[index]; }
		}

		public int XFirst
		{
			get { return m_x[0]; }
		}

		/// <summary>
		/// Last x inside the row (inclusive).
		/// </summary>
		public int XLast
		{
			get { return m_x[m_x.Count - 1] - 1; }
		}

		/// <summary>
		/// Adds the chords of hole (rows of a hole lie in the gaps of this row) to this row.
		/// </summary>
		public void FillHoles(PatchLine hole)
		{
			for (int i = 0; i < hole.m_x.Count; i += 2)
			{
				Add(hole.m_x[i], hole.m_x[i + 1]);
			}
		}

		/// <summary>
		/// Unites the run start..end-1 with the row; runs that overlap or touch become one chord.
		/// </summary>
		internal void Add(int start, int end)
		{
			int i = m_x.Count;
			if (i > 0 && m_x[i - 1] >= start) i = 0;
			while (i < m_x.Count && m_x[i + 1] < start) i += 2;
			int j = i;
			while (j < m_x.Count && m_x[j] <= end)
			{
				start = Math.Min(start, m_x[j]);
				end = Math.Max(end, m_x[j + 1]);
				j += 2;
			}
			m_x.RemoveRange(i, j - i);
			m_x.Insert(i, end);
			m_x.Insert(i, start);
		}
	}
}

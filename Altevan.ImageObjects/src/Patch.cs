using System;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// A region of pixels held as chords (runs of x) per row, rows in ascending y.
	/// </summary>
	[Serializable]
	public class Patch
	{
		List<int> m_yValues = new List<int>();
		List<PatchLine> m_lines = new List<PatchLine>();

		public Patch()
		{
		}

		/// <summary>
		/// The pixels whose centres lie inside the polygon (even-odd rule).
		/// </summary>
		public Patch(List<System.Drawing.Point> polygon)
		{
			FillPolygon(polygon.ConvertAll(p => (float)p.X).ToArray(), polygon.ConvertAll(p => (float)p.Y).ToArray());
		}

		public Patch(Points polygon)
		{
			FillPolygon(polygon.ConvertAll(p => p.x).ToArray(), polygon.ConvertAll(p => p.y).ToArray());
		}

		/// <summary>
		/// Scan-line fill: each row is cut at its pixel centres' height, y + 0.5.
		/// </summary>
		void FillPolygon(float[] x, float[] y)
		{
			if (x.Length < 3) return;
			float yMin = y[0], yMax = y[0];
			foreach (float v in y) { yMin = Math.Min(yMin, v); yMax = Math.Max(yMax, v); }
			List<float> crossings = new List<float>();
			for (int row = (int)Math.Floor(yMin); row <= (int)Math.Ceiling(yMax); row++)
			{
				float yc = row + 0.5f;
				crossings.Clear();
				for (int i = 0, j = x.Length - 1; i < x.Length; j = i++)
				{
					if ((y[i] <= yc) != (y[j] <= yc))
					{
						crossings.Add(x[i] + (yc - y[i]) * (x[j] - x[i]) / (y[j] - y[i]));
					}
				}
				crossings.Sort();
				for (int k = 0; k + 1 < crossings.Count; k += 2)
				{
					int xStart = (int)Math.Ceiling(crossings[k] - 0.5f);
					int xEnd = (int)Math.Ceiling(crossings[k + 1] - 0.5f) - 1;
					if (xStart <= xEnd) AddChord(row, xStart, xEnd);
				}
			}
		}

		public List<int> YValues
		{
			get { return m_yValues; }
		}

		public int YCount
		{
			get { return m_yValues.Count; }
		}

		public int YFirst
		{
			get { return m_yValues[0]; }
		}

		public int YLast
		{
			get { return m_yValues[m_yValues.Count - 1]; }
		}

		public int ChordCount
		{
			get
			{
				int count = 0;
				foreach (PatchLine line in m_lines) count += line.Count / 2;
				return count;
			}
		}

		public bool IsEmpty
		{
			get { return m_yValues.Count == 0; }
		}

		/// <summary>
		/// The row at y; an empty line where the patch has no row there.
		/// </summary>
		public PatchLine TransitionsAt(int y)
		{
			int index = m_yValues.BinarySearch(y);
			return index >= 0 ? m_lines[index] : new PatchLine();
		}

		public PatchLine TransitionsAtIndex(int index)
		{
			return m_lines[index];
		}

		/// <summary>
		/// Inclusive x and y extents of a non-empty patch.
		/// </summary>
		public void GetXYLimits(out int xMin, out int xMax, out int yMin, out int yMax)
		{
			xMin = int.MaxValue;
			xMax = int.MinValue;
			foreach (PatchLine line in m_lines)
			{
				xMin = Math.Min(xMin, line.XFirst);
				xMax = Math.Max(xMax, line.XLast);
			}
			yMin = YFirst;
			yMax = YLast;
		}

		/// <summary>
		/// Unites the other patch's pixels with this one (its rows are copied, not shared).
		/// </summary>
		public void Merge(Patch other)
		{
			for (int i = 0; i < other.m_yValues.Count; i++)
			{
				int index = m_yValues.BinarySearch(other.m_yValues[i]);
				if (index >= 0)
				{
					m_lines[index].FillHoles(other.m_lines[i]);
				}
				else
				{
					m_yValues.Insert(~index, other.m_yValues[i]);
					m_lines.Insert(~index, new PatchLine(other.m_lines[i]));
				}
			}
		}

		/// <summary>
		/// Adds the pixels xStart..xEnd (inclusive) of row y.
		/// </summary>
		public void AddChord(int y, int xStart, int xEnd)
		{
			int count = m_yValues.Count;
			int index = (count > 0 && m_yValues[count - 1] == y) ? count - 1 : m_yValues.BinarySearch(y);
			if (index < 0)
			{
				index = ~index;
				m_yValues.Insert(index, y);
				m_lines.Insert(index, new PatchLine());
			}
			m_lines[index].Add(xStart, xEnd + 1);
		}

		/// <summary>
		/// True where the pixel holding the point belongs to the patch.
		/// </summary>
		public bool this[Point point]
		{
			get
			{
				int index = m_yValues.BinarySearch((int)Math.Floor(point.y));
				if (index < 0) return false;
				PatchLine line = m_lines[index];
				int x = (int)Math.Floor(point.x);
				for (int i = 0; i < line.Count; i += 2)
				{
					if (x >= line[i] && x < line[i + 1]) return true;
				}
				return false;
			}
		}
	}
}

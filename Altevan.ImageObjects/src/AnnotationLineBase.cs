using System.Drawing;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// An editable annotation drawn with a pen; new annotations draw in white.
	/// </summary>
	public abstract class AnnotationLineBase : AnnotationSelectableBase
	{
		protected Pen m_linePen;

		public AnnotationLineBase()
		{
			m_linePen = new Pen(Color.White);
		}

		/// <summary>
		/// Colour of the pen; the pen is changed in place, so clones sharing it change too.
		/// </summary>
		public Color Color
		{
			get { return m_linePen.Color; }
			set { m_linePen.Color = value; OnInvalidated(); }
		}
	}
}

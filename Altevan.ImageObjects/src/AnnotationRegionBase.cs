using System.Drawing;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Summary description for AnnotationRegionBase.
	/// </summary>
	public abstract class AnnotationRegionBase : AnnotationLineBase
	{
		protected Brush m_fillBrush;

		public AnnotationRegionBase()
		{
			// A null brush means the region is not filled.
			m_fillBrush = null;
		}

		#region	Properties

		/// <summary>
		/// Fill style for the annotation.
		/// If null, the annotation is transparent.
		/// </summary>
		public Brush FillBrush
		{
			get { return m_fillBrush; }
			// Changing the fill asks for a repaint so the new fill is shown.
			set { m_fillBrush = value; OnInvalidated(); }
		}

		#endregion

		/// <summary>
		/// Copies the members of this object into another one.
		/// </summary>
		/// <param name="newAnn">the object receiving the copy</param>
		protected void CloneMembers(AnnotationRegionBase newAnn)
		{
			// Brush and pen are shared by reference, so disposing one in the clone affects the
			// original.
			newAnn.m_fillBrush = m_fillBrush;
			newAnn.m_linePen = m_linePen;
			CloneMembers((AnnotationSelectableBase)newAnn);
		}
	}
}

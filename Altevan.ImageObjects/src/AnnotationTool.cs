namespace Altevan.ImageObjects
{
	/// <summary>
	/// Lets the mouse work on a display's annotations: in MouseSelect mode a left press selects the
	/// topmost selectable annotation under it and deselects the others.
	/// </summary>
	public class AnnotationTool
	{
		private Display m_display;
		private AnnotationToolModes m_toolMode = AnnotationToolModes.Off;

		public AnnotationTool(Display display)
		{
			m_display = display;
			m_display.MouseDownImage += new MouseDownImageEventHandler(HandleMouseDownImage);
		}

		public AnnotationToolModes ToolMode
		{
			get { return m_toolMode; }
			set { m_toolMode = value; }
		}

		private void HandleMouseDownImage(Display display, MouseImageEventArgs args)
		{
			if (m_toolMode != AnnotationToolModes.MouseSelect || args.Button != System.Windows.Forms.MouseButtons.Left || display.Annotations == null) return;
			IAnnotationEdit hit = null;
			for (int i = display.Annotations.Count - 1; i >= 0 && hit == null; i--)
			{
				IAnnotationEdit edit = display.Annotations[i] as IAnnotationEdit;
				if (edit != null && edit.ToolCanSelect && edit.HitByPoint(args.ImageLocation, display.Transform)) hit = edit;
			}
			foreach (IAnnotation annotation in display.Annotations)
			{
				IAnnotationEdit edit = annotation as IAnnotationEdit;
				if (edit != null) edit.Selected = edit == hit;
			}
		}
	}
}

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Describes an installed grabber (name, category, type and icon) and creates instances of it.
	/// </summary>
	public abstract class GrabberInfoBase
	{
		private string m_name;
		private string m_category;
		private GrabberType m_type;
		private System.Drawing.Image m_icon;

		/// <summary>
		/// A null icon gets a blank 24 x 24 placeholder, the size of the dialog's icon list.
		/// </summary>
		protected GrabberInfoBase(string name, string category, GrabberType type, System.Drawing.Image icon)
		{
			m_name = name;
			m_category = category;
			m_type = type;
			m_icon = icon ?? new System.Drawing.Bitmap(24, 24);
		}

		public string Name { get { return m_name; } }
		public string Category { get { return m_category; } }
		public GrabberType Type { get { return m_type; } }
		public System.Drawing.Image Icon { get { return m_icon; } }

		public abstract IGrabber Create();
	}
}

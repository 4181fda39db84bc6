using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	[ComVisible(false)]
	public struct PROPPAGEINFO
	{
		/// <summary>
		/// Size of this structure in bytes.
		/// </summary>
		public uint cb; 
		/// <summary>
		/// Pointer to the property page caption shown in the tab.
		/// </summary>
		public System.IntPtr szTitle;
		/// <summary>
		/// Suggested size of the dialog box.
		/// </summary>
		public Size size;    
		/// <summary>
		/// Pointer to the help string.
		/// </summary>
		public System.IntPtr szDocString;
		/// <summary>
		/// Pointer to the path to the help file for the page.
		/// </summary>
		public System.IntPtr szHelpFile;
		/// <summary>
		/// Help context.
		/// </summary>
		public uint dwHelpContext;
	}
};

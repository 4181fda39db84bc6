using System;
using System.Runtime.InteropServices;
using IOGrabberInterfaces;

namespace Altevan.ImageObjects
{
	internal partial class GrabberCOMTabPage
	{
		/// <summary>
		/// Shows inside this tab the first property page the grabber specifies, editing the
		/// grabber; a grabber with no pages leaves the tab empty.
		/// </summary>
		unsafe private void ShowPropertyPagesFor(IIOGrabber grabber)
		{
			CAUUID pages = new CAUUID(0);
			((ISpecifyPropertyPages)grabber).GetPages(&pages);
			Guid[] guids = pages.GetPages();
			if (guids == null || guids.Length == 0)
				return;
			IPropertyPage page = (IPropertyPage)Activator.CreateInstance(Type.GetTypeFromCLSID(guids[0], true));
			page.SetPageSite(this);
			page.SetObjects(1, new object[] { grabber });
			page.Activate(Handle, new int[] { 0, 0, ClientSize.Width, ClientSize.Height }, 0);
			page.Show(1);
			m_pPropertyPage = Marshal.GetComInterfaceForObject(page, typeof(IPropertyPage));
		}

		/// <summary>
		/// Passes the page's edits on to the grabber.
		/// </summary>
		public override void ApplyChanges()
		{
			if (m_pPropertyPage != IntPtr.Zero)
				((IPropertyPage)Marshal.GetObjectForIUnknown(m_pPropertyPage)).Apply();
		}

		protected override void Dispose(bool disposing)
		{
			if (m_pPropertyPage != IntPtr.Zero)
			{
				((IPropertyPage)Marshal.GetObjectForIUnknown(m_pPropertyPage)).Deactivate();
				Marshal.Release(m_pPropertyPage);
				m_pPropertyPage = IntPtr.Zero;
			}
			base.Dispose(disposing);
		}
	}
}

using System;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// The COM IPropertyPage; member order fixes the vtable slots, and the slots after Apply
	/// (Help, TranslateAccelerator) are left undeclared as nothing calls them.
	/// </summary>
	[Guid("B196B28D-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
	internal interface IPropertyPage
	{
		void SetPageSite(IPropertyPageSite pPageSite);
		void Activate(IntPtr hWndParent, [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] int[] pRect, int bModal);
		void Deactivate();
		void GetPageInfo(out PROPPAGEINFO pPageInfo);
		void SetObjects(uint cObjects, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown, SizeParamIndex = 0)] object[] ppUnk);
		void Show(uint nCmdShow);
		void Move([In, MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] int[] pRect);
		[PreserveSig]
		int IsPageDirty();
		void Apply();
	}
}

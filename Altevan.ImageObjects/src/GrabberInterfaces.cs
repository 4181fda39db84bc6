/*
 * Declares the interfaces for exposure-capable grabbers and for COM property pages. The two
 * ComImport interfaces bind to existing COM interfaces by fixed GUID as IUnknown-based vtables,
 * while IProvideObjectHandle is exposed as a dual interface.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;
using System.Runtime.Remoting;

namespace Altevan.ImageObjects
{
    //Interface supported by Grabbers which control 
    //cameras which are Exposure Capable.
	public interface IGrabberExpose
	{
		double ExposureTime
		{
			get; set;
		}
		double ExposureTimeMinimum
		{
			get;
		}
		double ExposureTimeMaximum
		{
			get;
		}
		void IncrementExposureTime();
		void DecrementExposureTime();
	}

	/// <summary>
	/// Because this is an IUnknown-based COM import, member order must match the native vtable, and
	/// reordering methods would call the wrong slot.
	/// </summary>
	[Guid("B196B28C-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
	public interface IPropertyPageSite
	{

		void OnStatusChange([In]PropPageStatus dwFlags);

		void GetLocaleID(out uint pLocaleID);

		void GetPageContainer(
			[MarshalAs(UnmanagedType.IUnknown)] out object ppUnk
		  );

		/// <summary>
		/// PreserveSig returns the raw HRESULT instead of turning failures into exceptions.
		/// </summary>
		[PreserveSig]
		unsafe uint
		TranslateAccelerator
		(
		  [In]
		  Message* msg
		);
	}

    /// <summary>
    /// C# interface defining the IDL ISpecifyPropertyPages.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), 
     Guid("B196B28B-BAB4-101A-B69C-00AA00341D07")]
    public interface ISpecifyPropertyPages
    {
        unsafe void GetPages(
            CAUUID* pPages);
    }


	[Guid("181867F9-ACDE-4D5B-AA46-64D821F7FCF0"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IProvideObjectHandle
	{
		ObjectHandle ObjectHandle
		{
			get;set;
		}
	}
}

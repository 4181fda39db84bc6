using System.Runtime.InteropServices;
using Altevan.ImageObjects;

namespace IOGrabberInterfaces
{
	/// <summary>
	/// COM interface of a grabber component; GrabberCOM wraps it as an IGrabber. Member order fixes
	/// the vtable slots.
	/// </summary>
	[ComImport, Guid("215BD63F-FC05-4676-81A6-ADD914605DF0"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IIOGrabber
	{
		string Name { get; }
		string Category { get; }
		GrabberType Type { get; }
		void Open();
		void Close();
		/// <summary>
		/// The next frame as a SAFEARRAY of pixels indexed [Y,X].
		/// </summary>
		object Read();
		uint get_Size(Axes axis);
		PixelTypes PixelType { get; }
		double RangeMinimum { get; }
		double RangeMaximum { get; }
	}
}

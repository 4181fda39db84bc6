using System;
using System.Windows.Forms;

namespace Altevan.ImageObjects
{
	/// <summary> Mouse Up Event Delegate. </summary>
	public delegate void MouseUpImageEventHandler(Display src, MouseImageEventArgs ev);

	/// <summary> Mouse Move Event Delegate. </summary>
	public delegate void MouseMoveImageEventHandler(Display src, MouseImageEventArgs ev);

	/// <summary> Mouse Down Event Delegate. </summary>
	public delegate void MouseDownImageEventHandler(Display src, MouseImageEventArgs ev);

	/// <summary> Mouse Wheel Event Delegate. </summary>
	public delegate void MouseWheelImageEventHandler(Display src, MouseImageEventArgs ev);
}

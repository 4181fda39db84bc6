using System;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Handlers receive the changed image and whether its size or its contents changed.
	/// </summary>
	public delegate void ImageChangeEventHandler(Image image, ImageChangeEvents e);

	/// <summary> Event Handler delegate for Display Objects when image needs redrawn e.g. after zoom</summary>
	public delegate void InvalidatedEventHandler(IAnnotation annotation, EventArgs e);
}

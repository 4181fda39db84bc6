using System;
using System.Runtime.InteropServices;

namespace Altevan.ImageObjects
{
	/// <summary>
	/// Native-side link between a managed Image (held by a GCHandle) and its native CIOImage.
	/// </summary>
	internal unsafe struct CIOImageWrapper
	{
		internal int _managedCSharpWrapper;
		internal ATL.CIOImage* m_pIOImage;

		internal CIOImageWrapper(Image image, ATL.CIOImage* pImage)
		{
			// Weak, so the native side does not keep the Image alive; its finalizer disposes this.
			_managedCSharpWrapper = GCHandle.ToIntPtr(GCHandle.Alloc(image, GCHandleType.Weak)).ToInt32();
			m_pIOImage = pImage;
		}

		/// <summary>
		/// Frees the handle and releases the native image with its pixels.
		/// </summary>
		internal void Dispose()
		{
			if (_managedCSharpWrapper != 0)
				GCHandle.FromIntPtr(new IntPtr(_managedCSharpWrapper)).Free();
			_managedCSharpWrapper = 0;
			if (m_pIOImage != null)
				ATL.CIOImage.Release(m_pIOImage);
			m_pIOImage = null;
		}
	}
}

namespace ATL
{
	/// <summary>
	/// The native image: its COM faces, five axis sizes (X, Y, Z, T, B), pixel type and pixel memory.
	/// </summary>
	internal unsafe struct CIOImage
	{
		internal Altevan.ImageObjects.CIOImageWrapper* _pIOImageWrapper;
		internal IIOImage _IIOImage;
		internal IUnknown _Unknown;
		internal fixed int m_size[5];
		internal int m_pixelType;
		internal byte* m_pixels;
		internal long m_lastChangedAt;

		internal static CIOImage* New()
		{
			CIOImage* pImage = (CIOImage*)Marshal.AllocHGlobal(sizeof(CIOImage));
			*pImage = new CIOImage();
			return pImage;
		}

		/// <summary>
		/// Replaces the pixel memory with zero-filled memory for the given sizes and type.
		/// </summary>
		internal void Allocate(int sizeX, int sizeY, int sizeZ, int sizeT, int sizeB, int pixelType, int pixelSize)
		{
			FreePixels();
			long bytes = ((long)sizeX * sizeY * sizeZ * sizeT * sizeB * pixelSize + 7) & ~7L;
			m_pixels = (byte*)Marshal.AllocHGlobal(new IntPtr(Math.Max(bytes, 8)));
			for (long i = 0; i < bytes; i += 8)
				*(long*)(m_pixels + i) = 0;
			m_size[0] = sizeX; m_size[1] = sizeY; m_size[2] = sizeZ; m_size[3] = sizeT; m_size[4] = sizeB;
			m_pixelType = pixelType;
		}

		internal void FreePixels()
		{
			if (m_pixels != null)
				Marshal.FreeHGlobal((IntPtr)m_pixels);
			m_pixels = null;
			m_pixelType = 0;
		}

		internal static void Release(CIOImage* pImage)
		{
			pImage->FreePixels();
			Marshal.FreeHGlobal((IntPtr)pImage);
		}

		internal void UpdateLastChangedAt()
		{
			m_lastChangedAt = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Maps the IDispatch face of an image (its _IIOImage) back to the image.
		/// </summary>
		internal static CIOImage* GetObjectRefOf(IDispatch* existing)
		{
			CIOImage probe;
			long offset = (byte*)&probe._IIOImage - (byte*)&probe;
			return (CIOImage*)((byte*)existing - offset);
		}
	}
}

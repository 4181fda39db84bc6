/*
 * Managed wrappers around native image-processing objects. An Image owns an unmanaged
 * CIOImageWrapper block that links it to a native image, and the native image keeps a pointer back
 * to that wrapper, so ObtainFor can turn a native interface pointer into the managed Image through
 * the GCHandle held in the wrapper. The many pixel-access overloads fill missing coordinates with
 * zero and funnel into GetSetPixels or the Point-based Pixel accessors, and writes then raise
 * OnImageChange. NotifyImageChange keeps the garbage collector's memory pressure equal to the
 * current pixel buffer size, and DeleteWrappedObject gives it back. Grabber classes form a chain
 * in which an input-taking grabber forwards size, pixel type, range, open, close and type lookup
 * to its upstream grabber. File, StructuringElement and Histogram wrap further native state, with
 * File deriving its type from the file name's extension.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using IOGrabberInterfaces;
using System.Xml;
using System.Security.Permissions;
using System.Runtime.Serialization;

    namespace Altevan
    {
    namespace ImageObjects
    {
        [System.Reflection.DefaultMemberAttribute("Item")]
        public partial class StructuringElementSequence : List<StructuringElement>
        {
            /// <summary>
            /// Reflects each element in place by delegating to StructuringElement.Reflect; an empty
            /// sequence is left unchanged.
            /// </summary>
            public void Reflect()
            {
                foreach (StructuringElement se in this)
                    se.Reflect();
            }
            /// <summary>
            /// Applies Dual to each element in place, in list order.
            /// </summary>
            public void Dual()
            {
                foreach (StructuringElement se in this)
                    se.Dual();
            }
            /// <summary>
            /// Repetition count, starting at one; the setter stores any value as given, including
            /// zero or negatives.
            /// </summary>
            private int m_iterations = 1;
            public int Iterations
            {
                get { return m_iterations; }
                set { m_iterations = value; }
            }
            public StructuringElementSequence() : base()
            {
            }
            /// <summary>
            /// Replaces the current elements with copies of the source's elements, so the two
            /// sequences do not share element objects; Iterations keeps its own value and is not
            /// taken from the source.
            /// </summary>
            public void Copy(StructuringElementSequence sourceSES)
            {
                Clear();
                foreach (StructuringElement source in sourceSES)
                {
                    StructuringElement se = new StructuringElement();
                    se.Copy(source);
                    Add(se);
                }
            }
            /// <summary>
            /// Recomputed through GetMinMaxVector(true) on every read; nothing is cached.
            /// </summary>
            public Vector MaximumVector
            {
                get { return GetMinMaxVector(true); }
            }
            /// <summary>
            /// Same computation as MaximumVector with the flag false, also recomputed on each read.
            /// </summary>
            public Vector MinimumVector
            {
                get { return GetMinMaxVector(false); }
            }
        };

        /// <summary>
        /// Vector in 5D space, used primarily to position pixels within a DIOImage.
        /// </summary>
        public class Vector : Coordinates
        {

            /// <summary>
            /// Copies all five components from the native vector into this object; the pointer must
            /// be valid for the call.
            /// </summary>
            internal unsafe void SetFromVector(Syn_Vector* pt)
            {
                m_x = pt->m_x;
                m_y = pt->m_y;
                m_z = pt->m_z;
                m_t = pt->m_t;
                m_b = pt->m_b;
            }
            /// <summary>
            /// Init runs before the five components are written, so it cannot overwrite them; the
            /// same pointer is returned so the call can be used inside a larger expression.
            /// </summary>
            internal unsafe Syn_Vector* CopyToVector(Syn_Vector* a)
            {
                a->Init();
                a->m_x = m_x;
                a->m_y = m_y;
                a->m_z = m_z;
                a->m_t = m_t;
                a->m_b = m_b;
                return a;
            }
        };



        [Serializable]

        public partial class Image : System.Runtime.Serialization.ISerializable,  IDisposable
        {
            /// <summary>
            /// Unmanaged block from Marshal.AllocHGlobal holding the wrapper; DeleteWrappedObject
            /// frees it and sets this to null, which also makes later releases do nothing.
            /// </summary>
            private unsafe CIOImageWrapper* m_pObject;
            /// <summary>
            /// Bytes last reported with GC.AddMemoryPressure, kept so exactly that amount can be
            /// removed again before a new size is reported or on release.
            /// </summary>
            private uint m_unmanagedSize = 0;

            /// <summary>
            /// Wraps a native image that already exists instead of creating one; the wrapper block
            /// allocated here is released only through DeleteWrappedObject, like the one made by
            /// the public constructors.
            /// </summary>
            private unsafe Image(ATL.CIOImage* pImage)
            {
                // create and associate a C++ managed object
                CIOImageWrapper* pWrapper = (CIOImageWrapper*)Marshal.AllocHGlobal(sizeof(CIOImageWrapper));
                *pWrapper = new CIOImageWrapper(this, pImage);
                m_pObject = pWrapper;

                // associate it with the ancestor COM object
                // so that WrapperForPIOImage can work.
                pImage->_pIOImageWrapper = m_pObject;
            }

            /// <summary>
            /// Each sized constructor first makes the native object and then creates the image; the
            /// overloads with fewer sizes call the matching Create overload, which is given only
            /// the sizes passed.
            /// </summary>
            public Image(int vSizeX, int vSizeY, int vSizeZ, int vSizeT, int vSizeB, PixelTypes vPixelType)
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX, vSizeY, vSizeZ, vSizeT, vSizeB, vPixelType);
            }
            public Image(int vSizeX, int vSizeY, int vSizeZ, int vSizeT, int vSizeB)
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX, vSizeY, vSizeZ, vSizeT, vSizeB);
            }
            public Image(int vSizeX, int vSizeY, int vSizeZ, int vSizeT)
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX, vSizeY, vSizeZ, vSizeT);
            }
            public Image(int vSizeX, int vSizeY, int vSizeZ)
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX, vSizeY, vSizeZ);
            }
            public Image(int vSizeX, int vSizeY)
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX, vSizeY);
            }
            public Image(int vSizeX) // client-created
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();

                // create the image with the given attributes.
                Create(vSizeX);
            }
            /// <summary>
            /// Makes the native object but sets no size or pixel type; those come from a later
            /// Create or CreateLike call.
            /// </summary>
            public  Image() // client-created
            {
                // create a COM object, wrapped by a CIOImageWrapper.
                CreateCOMObject();
            }

            public event ImageChangeEventHandler OnImageChange;
            /// <summary>
            /// The null check skips the call when nobody has subscribed; the sender is whatever
            /// image the caller passes, not necessarily this one.
            /// </summary>
            protected void RaiseOnImageChange(Image image, ImageChangeEvents e)
            {
                if (OnImageChange != null)
                    OnImageChange(image, e);
            }

            /// <summary>
            /// A zero extras value is treated as a possible size change, so the pressure reported
            /// to the GC is recomputed; for example a 640 by 480 float image reports 1,228,800
            /// bytes, and recreating it as one byte per pixel removes those and adds 307,200. The
            /// event is raised for every value, with extras cast straight to ImageChangeEvents.
            /// </summary>
            public void NotifyImageChange(int extras)
            {
                if (extras == 0)
                {
                    // keep references as current as the extent of the Image
                    uint size = UnmanagedSizeInBytes();
                    // Only the amount previously added is removed, keeping the GC's total
                    // balanced.
                    if (m_unmanagedSize > 0)
                    {
                        System.GC.RemoveMemoryPressure(m_unmanagedSize);
                    }
                    m_unmanagedSize = size;
                    // GC.AddMemoryPressure rejects a size of zero, which is what an uncreated
                    // image or an unrecognised pixel type yields.
                    if (size > 0)
                    {
                        System.GC.AddMemoryPressure(size);
                    }
                }

                if (OnImageChange != null)
                    OnImageChange(this, (ImageChangeEvents)extras);
            }

            /// <summary>
            /// Convenience overload that passes zero for the three trailing Warp parameters.
            /// </summary>
            public unsafe void Warp(Image From, Points image, Points Map, int order, Point position, float stride, ResamplingTypes Resampling)
            {
                Warp(From, image, Map, order, position, stride, Resampling, 0,0,0);
            }

            /// <summary>
            /// Reads pixels starting at the given position into the array; the final argument 0
            /// selects reading and 1 selects writing, and every overload with fewer coordinates
            /// uses zero for the rest.
            /// </summary>
            public void GetPixels(int x, int y, int z, int t, int b, System.Array a)
            {
                GetSetPixels(x, y, z, t, b, a, 0);
            }
            public void GetPixels(int x, int y, int z, int t, System.Array a)
            {
                GetSetPixels(x, y, z, t, 0, a, 0);
            }
            public void GetPixels(int x, int y, int z, System.Array a)
            {
                GetSetPixels(x, y, z, 0,0, a, 0);
            }
            public void GetPixels(int x, int y, System.Array a)
            {
                GetSetPixels(x, y, 0, 0,0, a, 0);
            }
            public void GetPixels(int x, System.Array a)
            {
                GetSetPixels(x, 0, 0, 0,0, a, 0);
            }
            /// <summary>
            /// A null position means the origin; otherwise each float coordinate is truncated
            /// toward zero by the cast, so 2.7 becomes 2 and -0.5 becomes 0.
            /// </summary>
            public void GetPixels(Point position, System.Array a)
            {
                int x = 0, y = 0, z = 0, t = 0, b = 0;
                if (position != null)
                {
                    x = (int)position.x;
                    y = (int)position.y;
                    z = (int)position.z;
                    t = (int)position.t;
                    b = (int)position.b;
                }
                GetSetPixels(x, y, z, t, b, a, 0);
            }
            public void GetPixels(System.Array a)
            {
                GetSetPixels(0, 0, 0, 0, 0, a, 0);
            }

            /// <summary>
            /// Writes the array at the given position and only then raises ContentsChanged, so
            /// handlers see the new data; unlike the ContentsChanged method it does not call
            /// UpdateLastChangedAt.
            /// </summary>
            public void SetPixels(int x, int y, int z, int t, int b, System.Array a)
            {
                GetSetPixels(x, y, z, t, b, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            public void SetPixels(int x, int y, int z, int t, System.Array a)
            {
                GetSetPixels(x, y, z, t, 0, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            public void SetPixels(int x, int y, int z, System.Array a)
            {
                GetSetPixels(x, y, z, 0, 0, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            public void SetPixels(int x, int y, System.Array a)
            {
                GetSetPixels(x, y, 0, 0, 0, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            public void SetPixels(int x, System.Array a)
            {
                GetSetPixels(x, 0, 0, 0, 0, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            /// <summary>
            /// Same null-position and truncation handling as the matching GetPixels overload,
            /// followed by the change event.
            /// </summary>
            public void SetPixels(Point position, System.Array a)
            {
                int x = 0, y = 0, z = 0, t = 0, b = 0;
                if (position != null)
                {
                    x = (int)position.x;
                    y = (int)position.y;
                    z = (int)position.z;
                    t = (int)position.t;
                    b = (int)position.b;
                }
                GetSetPixels(x, y, z, t, b, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }
            public void SetPixels(System.Array a)
            {
                GetSetPixels(0, 0, 0, 0, 0, a, 1);
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }

            /// <summary>
            /// Each coordinate overload builds a five-component Point, with omitted coordinates set
            /// to zero, and hands it to the Point-based accessor.
            /// </summary>
            public double get_Pixel(int x, int y, int z, int t, int b)
            {
                return get_Pixel(new Point(x, y, z, t, b));
            }
            public void set_Pixel(int x, int y, int z, int t, int b, double v)
            {
                set_Pixel(new Point(x, y, z, t, b), v);
            }
            public double get_Pixel(int x, int y, int z, int t)
            {
                return get_Pixel(new Point(x, y, z, t,0f));
            }
            public void set_Pixel(int x, int y, int z, int t, double v)
            {
                set_Pixel(new Point(x, y, z, t, 0f), v);
            }
            public double get_Pixel(int x, int y, int z)
            {
                return get_Pixel(new Point(x, y, z,0f,0f));
            }
            public void set_Pixel(int x, int y, int z, double v)
            {
                set_Pixel(new Point(x, y, z,0f,0f), v);
            }
            public double get_Pixel(int x, int y)
            {
                return get_Pixel(new Point(x, y,0f,0f,0f));
            }
            public void set_Pixel(int x, int y, double v)
            {
                set_Pixel(new Point(x, y, 0f,0f,0f), v);
            }
            public double get_Pixel(int x)
            {
                return get_Pixel(new Point(x,0f,0f,0f,0f));
            }
            public void set_Pixel(int x, double v)
            {
                set_Pixel(new Point(x,0f,0f,0f,0f), v);
            }
            /// <summary>
            /// Item accessors are aliases for the Point-based Pixel accessors.
            /// </summary>
            public double get_Item(Point position)
            {
                return get_Pixel(position);
            }
            public void set_Item(Point position, double v)
            {
                set_Pixel(position, v);
            }
            /// <summary>
            /// Each Size property reads the axis indexer for one of the five axes.
            /// </summary>
            public int SizeX
            {
                get { return this[Axes.X]; }
            }
            public int SizeY
            {
                get { return this[Axes.Y]; }
            }
            public int SizeZ
            {
                get { return this[Axes.Z]; }
            }
            public int SizeT
            {
                get { return this[Axes.T]; }
            }
            public int SizeB
            {
                get { return this[Axes.B]; }
            }
            /// <summary>
            /// Draws the blob with the value 1.0 when none is given.
            /// </summary>
            public void DrawBlob(Blob blob, float value)
            {
                blob.Draw(this, value);
            }
            public void DrawBlob(Blob blob)
            {
                blob.Draw(this, 1.0f);
            }
            /// <summary>
            /// Throws ArgumentException if the image has not been created; each blob is drawn with
            /// startValue plus its zero-based position times incrementValue, so start 1 with
            /// increment 1 over three blobs draws 1, 2 and 3, and an increment of 0 draws them all
            /// with one value.
            /// </summary>
            public void DrawBlobs(Blobs blobs, float startValue, float incrementValue)
            {
                if (!IsCreated)
                    throw new ArgumentException();
                float value = startValue;
                foreach (Blob blob in blobs)
                {
                    blob.Draw(this, value);
                    value += incrementValue;
                }
            }
            public void DrawBlobs(Blobs blobs, float startValue)
            {
                DrawBlobs(blobs, startValue, 0.0f);
            }
            public void DrawBlobs(Blobs blobs)
            {
                DrawBlobs(blobs, 1.0f, 0.0f);
            }
            /// <summary>
            /// Gives each blob its one-based position as its value, which separates the blobs by
            /// label.
            /// </summary>
            public void LabelBlobs(Blobs blobs)
            {
                DrawBlobs(blobs, 1.0f, 1.0f);
            }
            /// <summary>
            /// Passes null for the final parameter of the full overload.
            /// </summary>
            public void ClassifyByMinimumDistance(Image From, int stride, System.Collections.Generic.List<ColorStatistics> colorStatistics)
            {
                ClassifyByMinimumDistance(From, stride, colorStatistics, null);
            }
            /// <summary>
            /// Passes null for the final parameter while keeping the caller's thresholds.
            /// </summary>
            public void ClassifyByMaximumLikelihood(Image From, int stride, System.Collections.Generic.List<ColorStatistics> colorStatistics, System.Collections.Generic.List<float> thresholds)
            {
                ClassifyByMaximumLikelihood(From, stride, colorStatistics, thresholds, null);
            }

            /// <summary>
            /// Passes null for both the thresholds and the final parameter.
            /// </summary>
            public void ClassifyByMaximumLikelihood(Image From, int stride, System.Collections.Generic.List<ColorStatistics> colorStatistics)
            {
                ClassifyByMaximumLikelihood(From, stride, colorStatistics, null, null);
            }

            /// <summary>
            /// A null name throws ArgumentException before a File is built; the File overload does
            /// the reading, and the file type comes from the name's extension unless set otherwise.
            /// </summary>
            public bool ReadFromFile(string fileName)
            {
                if (fileName == null)
                    throw new ArgumentException();
                File file = new File(fileName);
                return ReadFromFile(file);
            }

            /// <summary>
            /// Same null check and File wrapping as ReadFromFile, delegating to the File overload.
            /// </summary>
            public bool SaveToFile(string fileName)
            {
                if (fileName == null)
                    throw new ArgumentException();
                File file = new File(fileName);
                return SaveToFile(file);
            }

            /// <summary>
            /// Takes all five sizes from the prototype but uses the given pixel type; the prototype
            /// must not be null.
            /// </summary>
            public void CreateLike(Image prototype, PixelTypes newPixelType)
            {
                Create(prototype[Axes.X], prototype[Axes.Y], prototype[Axes.Z], prototype[Axes.T], prototype[Axes.B], newPixelType);
            }

            /// <summary>
            /// Takes both the five sizes and the pixel type from the prototype.
            /// </summary>
            public void CreateLike(Image prototype)
            {
                Create(prototype[Axes.X], prototype[Axes.Y], prototype[Axes.Z], prototype[Axes.T], prototype[Axes.B], prototype.PixelType);
            }

            /// <summary>
            /// The native change time is updated before the event is raised, so handlers that read
            /// it see the new value.
            /// </summary>
            public void ContentsChanged()
            {
                UpdateLastChangedAt();

                // send a message that this image has changed
                if (OnImageChange != null)
                    OnImageChange(this, ImageChangeEvents.ContentsChanged);
            }

            /// <summary>
            /// Returns the address of the interface embedded in the native image, or null when
            /// there is no native image.
            /// </summary>
            internal unsafe IIOImage* COMObject()
            {
                if (this == null) return null;
                // might be zero, but they can always do a 
                // Marshal.QueryInterface to get the IIOImage
                return m_pObject->m_pIOImage != null ? &m_pObject->m_pIOImage->_IIOImage : null;
            }

            internal unsafe void UpdateLastChangedAt()
            {
                m_pObject->m_pIOImage->UpdateLastChangedAt();
            }

            /// <summary>
            /// Returns null for a null list and throws ArgumentException when the count differs
            /// from requiredSize; otherwise copies each float by index into a new unmanaged block
            /// from Marshal.AllocHGlobal, which the caller must release.
            /// </summary>
            private unsafe Syn_LineOfFloats* NewLineOfFloats(List<float> floatList, int requiredSize)
            {
                if (null == floatList)
                    return null;
                if (requiredSize != floatList.Count)
                    throw new System.ArgumentException();

                Syn_LineOfFloats* pv_Floats = (Syn_LineOfFloats*)Marshal.AllocHGlobal(sizeof(Syn_LineOfFloats));
                *pv_Floats = new Syn_LineOfFloats(floatList.Count, 1);
                for (int i = 0; i < floatList.Count; ++i)
                {
                    *pv_Floats->ElementPtr(i) = floatList[i];
                }
                return pv_Floats;
            }

            /// <summary>
            /// Zero when the image is not created; otherwise the pixel count times bytes per pixel,
            /// so 512 by 512 by 10 by 1 by 3 with Pixel2Byte gives 7,864,320 pixels and 15,728,640
            /// bytes. Pixel types not listed leave the size at 0.
            /// </summary>
            private uint UnmanagedSizeInBytes()
            {
                if (!IsCreated) return 0;

                uint pixelSize = 0;
                switch (PixelType)
                {
                    case PixelTypes.Comp8:
                    case PixelTypes.PixelBoolean:
                    case PixelTypes.Pixel1Byte:
                        pixelSize = 1;
                        break;
                    case PixelTypes.Pixel2ByteSigned:
                    case PixelTypes.Pixel2Byte:
                        pixelSize = 2;
                        break;
                    case PixelTypes.PixelFloat:
                    case PixelTypes.Comp16:
                    case PixelTypes.RGBA8:
                    case PixelTypes.Pixel4Byte:
                        pixelSize = 4;
                        break;
                    case PixelTypes.PixelComplexFloat:
                    case PixelTypes.PixelDouble:
                        pixelSize = 8;
                        break;

                }
                // Sizes of all five axes are read through the indexer and multiplied as int before
                // the cast to uint.
                int sizeX = this[Axes.X], sizeY = this[Axes.Y], sizeZ = this[Axes.Z], sizeT = this[Axes.T], sizeB = this[Axes.B];
                return (uint)(sizeX * sizeY * sizeZ * sizeT * sizeB) * pixelSize;
            }

            /// <summary>
            /// Releases the native wrapper whether called from Dispose or from the finalizer; the
            /// flag does not change what is done.
            /// </summary>
            protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool disposing)
            {
                DeleteWrappedObject();
            }
            /// <summary>
            /// The finalizer is suppressed because the native wrapper has already been released.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Releases the native wrapper if Dispose was never called.
            /// </summary>
            ~Image()
            {
                Dispose(false);
            }

            /// <summary>
            /// Releases the same native state as Dispose but leaves the finalizer registered; it
            /// then finds the pointer null and does nothing.
            /// </summary>
            public void Destroy()
            {
                DeleteWrappedObject();
            }

            /// <summary>
            /// Gives back the reported memory pressure, disposes the wrapper and frees its block,
            /// in that order; because the pointer is nulled afterwards, any later call skips all of
            /// this.
            /// </summary>
            private unsafe void DeleteWrappedObject()
            {
                if (this!=null&&(void*)m_pObject != null)
                {
                    if (m_unmanagedSize > 0)
                    {
                        System.GC.RemoveMemoryPressure(m_unmanagedSize);
                    }

                    if (m_pObject != null)
                    {
                        m_pObject->Dispose();
                        Marshal.FreeHGlobal((IntPtr)m_pObject);
                    }
                    m_pObject = null;
                }
            }
            /// <summary>
            /// Returns the address of the native image's IUnknown interface, or IntPtr.Zero when no
            /// native image is attached.
            /// </summary>
            public unsafe IntPtr Punk()
            {
                if (this != null && m_pObject->m_pIOImage != null)
                    return (IntPtr)(&m_pObject->m_pIOImage->_Unknown);
                return IntPtr.Zero;
            }

            /// <summary>
            /// Follows the links that the private constructor sets up: native image, then its
            /// wrapper pointer, then the GCHandle in the wrapper, then the managed Image it
            /// targets. A missing link at any step returns null, and no new wrapper is created.
            /// </summary>
            internal unsafe static Image ObtainFor(IDispatch* existing)
            {
                if (existing != null)
                {
                    ATL.CIOImage* pImage = ATL.CIOImage.GetObjectRefOf(existing);
                    if (pImage != null)
                    {
                        CIOImageWrapper* pWrapper = pImage->_pIOImageWrapper;
                        if (pWrapper != null)
                        {
                            IntPtr managed = new IntPtr(pWrapper->_managedCSharpWrapper);
                            GCHandle gchandle = (GCHandle)managed;
                            return (Image)gchandle.Target;
                        }
                    }
                }
                return null;
            }
            /// <summary>
            /// Public form of the same lookup; IntPtr.Zero is treated as a null IDispatch pointer
            /// and yields null.
            /// </summary>
            unsafe public static Image ObtainFor(IntPtr existing)
            {
                IDispatch* pDispatch = (IDispatch*)(void*)existing;
                if (pDispatch != null)
                {
                    ATL.CIOImage* pImage = ATL.CIOImage.GetObjectRefOf(pDispatch);
                    if (pImage != null)
                    {
                        CIOImageWrapper* pWrapper = pImage->_pIOImageWrapper;
                        if (pWrapper != null)
                        {
                            IntPtr managed = new IntPtr(pWrapper->_managedCSharpWrapper);
                            GCHandle gchandle = (GCHandle)managed;
                            return (Image)gchandle.Target;
                        }
                    }
                }
                return null;
            }
        };
        /// <summary>
        /// Abstract class for Typed Interface image-grabbers.
        /// </summary>
        [Serializable]
        public abstract class GrabberBase : IGrabber
        {
            public abstract void Read(Image im);

            public abstract void Preview(Image im, System.Drawing.Graphics graphics, double rangeMinimum, double rangeMaximum, System.Drawing.Color[] colourMap);


            /// <summary>
            /// Source size along each axis, exposed under the indexer name Size.
            /// </summary>
            [System.Runtime.CompilerServices.IndexerName("Size")]
            public abstract uint this[Axes axis] { get; }
            public abstract PixelTypes PixelType { get; }

            public abstract void Open();
            public abstract void Close();

            public abstract double RangeMinimum { get; }
            public abstract double RangeMaximum { get; }

            public abstract GrabberInfoBase Info { get; }

            /// <summary>
            /// Serialization constructor that reads nothing, since this base class stores no state.
            /// </summary>
            protected GrabberBase(SerializationInfo info, ValueType context)
            { }

            /// <summary>
            /// Parameterless constructor, needed by GrabberInfo, which builds grabbers with
            /// Activator.CreateInstance.
            /// </summary>
            public GrabberBase() { }

            /// <summary>
            /// By default a grabber has no input, and the setter discards any value assigned.
            /// </summary>
            public virtual IGrabber Input
            {
                get { return null; }
                set { }
            }
            public virtual System.Windows.Forms.TabPage PropertyTab
            {
                // Builds a new empty tab on every read, titled with Info.Name; derived classes can
                // override it to supply real controls.
                get { TabPage fakeTab = new TabPage(); fakeTab.Text = Info.Name; return fakeTab; }
            }

            /// <summary>
            /// Returns this grabber when it is an instance of the requested type and null
            /// otherwise; the base class has no upstream grabber to search.
            /// </summary>
            public virtual Object FindType(Type typeRequested)
            {
                if (typeRequested.IsInstanceOfType(this))
                    return this;

                return null;
            }

            /// <summary>
            /// Writes nothing, matching the serialization constructor that reads nothing.
            /// </summary>
            public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {}

            /// <summary>
            /// XML writing, reading and schema are empty by default; GetSchema returns null.
            /// </summary>
            public virtual void WriteXml(System.Xml.XmlWriter writer)
            {
                
            }
            public virtual void ReadXml(System.Xml.XmlReader reader)
            {
                
            }
            public virtual System.Xml.Schema.XmlSchema GetSchema()
            {
                return null;
            }
        }

        /// <summary>
        /// Functional base class for GrabberBases which take an input.
        /// </summary>
        public abstract class GrabberInputBase : GrabberBase
        {
            /// <summary>
            /// Upstream grabber; the members below use it without a null check, so Input must be
            /// set before they are called.
            /// </summary>
            protected IGrabber m_input;
            public override IGrabber Input
            {
                get { return m_input; }
                set { m_input = value; }
            }

            [System.Runtime.CompilerServices.IndexerName("Size")]
            public override uint this[Axes axis]
            {
                // Sizes, pixel type and range all come straight from the upstream grabber, so a
                // chain reports the values of its first source.
                get { return m_input[axis]; }
            }
            public override PixelTypes PixelType
            {
                get { return m_input.PixelType; }
            }

            /// <summary>
            /// Opening or closing this grabber passes the call along, so one call reaches every
            /// grabber upstream.
            /// </summary>
            public override void Open()
            {
                m_input.Open();
            }
            public override void Close()
            {
                m_input.Close();
            }
            public override double RangeMinimum
            {
                get { return m_input.RangeMinimum; }
            }
            public override double RangeMaximum
            {
                get { return m_input.RangeMaximum; }
            }
            /// <summary>
            /// Checks this grabber first and then asks the upstream grabber, which repeats the
            /// check along the chain, so the match nearest the caller wins; in a chain A to B to C,
            /// asking for C's type passes A and B and returns C.
            /// </summary>
            public override Object FindType(Type typeRequested)
            {
                if (typeRequested.IsInstanceOfType(this))
                    return this;

                IGrabber oInput = m_input;
                if (oInput != null)
                    return oInput.FindType(typeRequested);

                return null;
            }
            /// <summary>
            /// Stores the upstream grabber under the key "input", declared as GrabberBase.
            /// </summary>
            public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                info.AddValue("input", m_input, typeof(GrabberBase));
            }

            /// <summary>
            /// Empty XML overrides; the input link is not written or read as XML.
            /// </summary>
            public override void WriteXml(System.Xml.XmlWriter writer)
            {

            }
            public override void ReadXml(System.Xml.XmlReader reader)
            {

            }
        }
        /// <summary>
        /// A 'typed' factory for IGrabber implementations.
        /// </summary>
        public class GrabberInfo : GrabberInfoBase
        {
            /// <summary>
            /// Type built by Create; it needs a public parameterless constructor and must implement
            /// IGrabber, or Activator throws or the cast fails with InvalidCastException.
            /// </summary>
            private Type m_type;

            public GrabberInfo(Type type, string name, string category, GrabberType grabberType, System.Drawing.Image icon)
                : base(name, category, grabberType, icon)
            {
                m_type = type;
            }

            /// <summary>
            /// Each call returns a new instance; nothing is cached.
            /// </summary>
            public override IGrabber Create()
            {
                return (IGrabber)Activator.CreateInstance(m_type);
            }
        }

        /// <summary>
        /// an 'untyped' factory for a COM implementation of IGrabber.
        /// </summary>
        internal class GrabberInfoCOM : GrabberInfoBase
        {
            /// <summary>
            /// Boxed class id, handed unchanged to every GrabberCOM that Create builds; this
            /// factory has no icon.
            /// </summary>
            private ValueType m_clsID;

            public GrabberInfoCOM(ValueType clsID, string name, string category, GrabberType grabberType)
                : base(name, category, grabberType, null)
            {
                m_clsID = clsID;
            }

            /// <summary>
            /// Each call builds a new GrabberCOM for the stored class id.
            /// </summary>
            public override IGrabber Create()
            {
                return new GrabberCOM(m_clsID);
            }
        }

        /// <summary>
        /// Describes an image file: its name, type, object index and compression.
        /// </summary>
        public partial class File
        {
            // input or output
            private string m_fileName;

            // indexedly-order multi in file.
            private int m_objectIndex = 1;

            /// <summary>
            /// Explicitly set type; while null, the getter derives one from the file name.
            /// </summary>
            private FileType m_fileType;
            public FileType FileType
            {
                // Text after the last dot is looked up in a newly built FileTypes each time, so
                // "scan.tif" looks up "tif" and "archive.tar.gz" looks up "gz"; a name with no dot
                // gives null, and the derived type is not stored.
                get
                {
                    if (m_fileType != null)
                        return m_fileType;

                    string fileName = m_fileName;
                    int index = fileName.LastIndexOf('.');
                    if (index >= 0)
                    {
                        string ext = fileName.Substring(index + 1);
                        FileTypes fileTypes = new FileTypes();
                        return fileTypes[ext];
                    }
                    return null;
                }
                set
                {
                    m_fileType = value;
                }
            }

            /// <summary>
            /// Compression settings are only stored here and are not interpreted by this class.
            /// </summary>
            private short m_compressionType = 0;
            private int m_compression = 0;

            public int Compression
            {
                set
                {
                    m_compression = value;
                }
                get
                {
                    return m_compression;
                }

            }
            public short CompressionType
            {
                set
                {
                    m_compressionType = value;
                }
                get
                {
                    return m_compressionType;
                }
            }

            /// <summary>
            /// Unmanaged block from Marshal.AllocHGlobal, made in each constructor; it holds the
            /// pixel type and the five sizes read after EnsureFileValuesCurrent succeeds.
            /// </summary>
            unsafe private CIOFileValues* m_pFileValues;

            /// <summary>
            /// Returns PixelTypes.None when the file values cannot be brought up to date.
            /// </summary>
            public unsafe PixelTypes get_PixelType(int band)
            {
                if (EnsureFileValuesCurrent())
                    return (PixelTypes)m_pFileValues->m_PixelType;
                return PixelTypes.None;
            }

            [System.Runtime.CompilerServices.IndexerName("Size")]
            public unsafe int this[Axes orient]
            {
                // The axis's numeric value must be 0 to 4 and indexes the size array, otherwise
                // ArgumentException; 0 is returned when the file values cannot be brought up to
                // date.
                get
                {
                    short at = (short)orient;
                    if (at >= 0 && at <= 4)
                    {
                        if (EnsureFileValuesCurrent())
                            return m_pFileValues->m_SizeValue[at];
                        return 0;
                    }
                    throw new System.ArgumentException();
                }
            }

            /// <summary>
            /// The native values block is built in place before the name is stored.
            /// </summary>
            public unsafe File(string fileName)
            {
                m_pFileValues = (CIOFileValues*)Marshal.AllocHGlobal(sizeof(CIOFileValues));
                *m_pFileValues = new CIOFileValues();
                m_fileName = fileName;
            }
            /// <summary>
            /// Same native values setup as the named constructor, with no file name yet.
            /// </summary>
            public unsafe File()
            {
                m_pFileValues = (CIOFileValues*)Marshal.AllocHGlobal(sizeof(CIOFileValues));
                *m_pFileValues = new CIOFileValues();
                m_fileName = null;
            }
            public string FileName
            {
                set
                {
                    m_fileName = value;
                }
                get
                {
                    return m_fileName;
                }
            }

            /// <summary>
            /// Always reports a single object.
            /// </summary>
            public int Count
            {
                get { return 1; }
            }
            /// <summary>
            /// Object index within the file, starting at 1 and stored without any range check.
            /// </summary>
            public int Index
            {
                set
                {
                    m_objectIndex = value;
                }
                get
                {
                    return m_objectIndex;
                }
            }
        }

        public partial class StructuringElement : IDisposable
        {
            /// <summary>
            /// Native structuring element; it starts null, and the members below use it without a
            /// null check.
            /// </summary>
            private unsafe ATL.DIOStructuringElement* m_pObject = null;

            /// <summary>
            /// Miss and hit setters share SetVectors, choosing the list with the Hit or Miss
            /// selector and taking points from either an image or a vector list.
            /// </summary>
            public void SetMisses(Image source) { SetVectors(Syn_HitOrMiss.Miss, source); }
            public void SetMisses(Vectors source) { SetVectors(Syn_HitOrMiss.Miss, source); }

            public void SetHits(Image source) { SetVectors(Syn_HitOrMiss.Hit, source); }
            public void SetHits(Vectors source) { SetVectors(Syn_HitOrMiss.Hit, source); }

            /// <summary>
            /// True only when both the hit list and the miss list have no entries.
            /// </summary>
            public unsafe bool IsEmpty
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    return (m_pObject->m_hits.Count() == 0 && m_pObject->m_misses.Count() == 0) ? true : false;
                }
            }

            /// <summary>
            /// A null pointer gives null rather than a wrapper around nothing.
            /// </summary>
            internal static unsafe StructuringElement Create(IDispatch* existing)
            {
                if (existing != null)
                    return new StructuringElement(existing);

                return null;
            }
            /// <summary>
            /// Address of the interface embedded in the native element, or null when none is
            /// attached.
            /// </summary>
            internal unsafe IIOStructuringElement* COMObject()
            {
                if (this == null) return null;
                // might be zero, but they can always do a 
                // Marshal.QueryInterface to get the IIOStructuringElement
                return m_pObject != null ? &m_pObject->_IIOStructuringElement : null;
            }

            /// <summary>
            /// Fills the caller's vectors through GetVectors with the matching selector.
            /// </summary>
            internal void GetMisses(Vectors vectors)
            {
                GetVectors(Syn_HitOrMiss.Miss, vectors);
            }
            internal void GetHits(Vectors vectors)
            {
                GetVectors(Syn_HitOrMiss.Hit, vectors);
            }
            /// <summary>
            /// The miss list is measured after the hit list with the same three pointers, so
            /// whatever the first call leaves in them is where the second call starts.
            /// </summary>
            internal unsafe void GetExtent(Syn_Vector* min, Syn_Vector* max, int* initialise)
            {
                m_pObject->m_hits.GetExtent(min, max, initialise);
                m_pObject->m_misses.GetExtent(min, max, initialise);
            }
            /// <summary>
            /// Passes the sequence and kernel index straight to the native element.
            /// </summary>
            internal unsafe void SetFromStructuringElement(Syn_StructuringElement* ses, int kernel)
            {
                m_pObject->SetFromStructuringElement(ses, kernel);
            }

            /// <summary>
            /// Standard dispose pattern; the finalizer is suppressed once Dispose(true) has run.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Runs Dispose(false) when Dispose was never called.
            /// </summary>
            ~StructuringElement()
            {
                this.Dispose(false);
            }
        };

        public partial class Histogram : IDisposable
        {
            /// <summary>
            /// Native histogram; it starts null, and the members below use it.
            /// </summary>
            unsafe private ATL.DIOHistogram* m_pObject = null;

            /// <summary>
            /// Indexer alias for reading and writing the count at an index.
            /// </summary>
            public int this[int index]
            {
                get { return get_Count(index); }
                set { set_Count(index, value); }
            }
            /// <summary>
            /// A null pointer gives null rather than a wrapper around nothing.
            /// </summary>
            internal static unsafe Histogram Create(IDispatch* existing)
            {
                if (existing != null)
                    return new Histogram(existing);

                return null;
            }
            /// <summary>
            /// Address of the interface embedded in the native histogram, or null when none is
            /// attached.
            /// </summary>
            internal unsafe IIOHistogram* COMObject()
            {
                if (this == null) return null;
                // might be zero, but they can always do a 
                // Marshal.QueryInterface to get the IIOHistogram
                return m_pObject != null ? &m_pObject->_IIOHistogram : null;
            }
            /// <summary>
            /// Standard dispose pattern; the finalizer is suppressed once Dispose(true) has run.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Runs Dispose(false) when Dispose was never called.
            /// </summary>
            ~Histogram()
            {
                this.Dispose(false);
            }
        }
        }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Altevan;

namespace Altevan.ImageObjects {
    #region Available willing and able to grab
    /// <summary>
    /// A collection of the grabbers installed and configured on this system
    /// </summary>
    
    public partial class GrabbersAvailable {

        /// <summary>
        /// Keyed by the symbolic name shown in the lists, so a name is also the handle for its
        /// type, icon and factory; duplicates cannot exist.
        /// </summary>
        private readonly Dictionary<string, GrabberInfoBase> m_grabbersAvailable =
            new Dictionary<string, GrabberInfoBase>();
            
        /// <summary>
        /// The set is fixed at construction; a grabber installed later is not seen until a new
        /// instance is made.
        /// </summary>
        public GrabbersAvailable() {
            Search();
        }

        /// <summary>
        /// An enumeration of symbolic names of the currently available grabbers
        /// </summary>

        public List<string> Names {
            // Returns a fresh copy each call, so callers may iterate it while the dialog rebuilds
            // lists.
            get {
                List<string> l = new List<string>();
                foreach(string k in m_grabbersAvailable.Keys) l.Add(k);
                return l;
            }
        }

        public string get_Category(string name) {
            GrabberInfoBase info = null;
            if(m_grabbersAvailable.TryGetValue(name, out info)) return info.Category;
            return null;
        }

        /// <summary>
        /// An unknown name reports Source rather than failing, so callers cannot tell a missing
        /// grabber from a source by this alone.
        /// </summary>
        public GrabberType get_Type(string name) {
            GrabberInfoBase info = null;
            if(m_grabbersAvailable.TryGetValue(name, out info)) return info.Type;
            return GrabberType.Source;
        }

        /// <summary>
        /// Exposed to other languages as an indexed property named Icon; unknown names give a null
        /// image.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Icon")]
        public System.Drawing.Image this[string name] {
            get { 
                GrabberInfoBase info = null;
                if(m_grabbersAvailable.TryGetValue(name, out info)) return info.Icon;
                return null;
            }            
        }

        /// <summary>
        /// Returns null for an unknown name; callers must check before wiring the result into a
        /// chain.
        /// </summary>
        public virtual IGrabber Create(string name) {
            GrabberInfoBase info = null;
            if(m_grabbersAvailable.TryGetValue(name, out info)) return info.Create();
            return null;
        }
    }
    #endregion

    #region Structure definitions for COM

    /// <summary>
    /// The CAUUID type as defined in the COM headers
    /// </summary>

    [System.Runtime.InteropServices.ComVisible(false)]
    unsafe public struct CAUUID {
        
        /// <summary>
        /// the count of elements in the block indicated
        /// by pElems
        /// </summary>
        
        public UInt32 cElems;
        
        /// <summary>
        /// a pointer to memory containing GUIDs
        /// </summary>
        
        public IntPtr pElems;

        /// <summary>
        /// The parameter exists only because a struct cannot declare a parameterless constructor;
        /// it starts the block empty.
        /// </summary>
        public CAUUID(UInt32 uDummy) {
            cElems = 0;
            pElems = IntPtr.Zero;
        }

        /// <summary>
        /// Method to unwind the array of GUIDs from unmanaged memory
        /// </summary>
        /// <returns>
        /// Null in thr error case, otherwise an array of System Guids
        /// </returns>
        public Guid[] GetPages() {
            // A null block means nothing was returned, so null is reported instead of an empty
            // array.
            if(pElems == IntPtr.Zero)
                return null;
            else {
                UInt32 i, cGuids;
                byte[] bytesRead;
                Guid[] guids;

                cGuids = cElems;
                // Each element is a 16 byte GUID laid end to end, so element i starts at byte i *
                // 16; for 3 pages the block is 48 bytes.
                guids = new Guid[cGuids];
                bytesRead = new byte[16];
                for(i = 0; i < cGuids; i++) {

                    /// Read the next guid off unmanaged memory and make a
                    /// System.GUID out of it.

                    for(int j = 0; j < 16; j++) bytesRead[j] = 
                        System.Runtime.InteropServices.Marshal.ReadByte(pElems, (int)(i * 16 + j));
                    // The Guid byte constructor reads the same field layout that ToByteArray
                    // writes, so SetPages and GetPages round trip.
                    guids[i] = new Guid(bytesRead);
                }
                /// Having read the pages we don't need pElems as a pointer any more,
                /// so re-initialise and free the block.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pElems);
                // The block belongs to this struct once read; clearing the pointer makes a second
                // call return null rather than free it twice.
                pElems = IntPtr.Zero;
                return guids;
            }
        }

        public void SetPages(Guid[] thePages) {
            UInt32 j;
            int nElements = thePages.Length;
            // The caller owns the allocated block and must free it with FreeCoTaskMem, as GetPages
            // does.
            cElems = (UInt32)nElements;
            pElems = System.Runtime.InteropServices.Marshal.
                AllocCoTaskMem(nElements * 16);
            for(j = 0; j < cElems; j++) {
                int i;
                byte[] bytesWritten = thePages[j].ToByteArray();
                for(i = 0; i < 16; i++) {
                    // Element j starts at byte j * 16; with two pages the second GUID occupies
                    // bytes 16 to 31.
                    int offsetOfElement = (int)(j * 16);
                    System.Runtime.InteropServices.Marshal.WriteByte(pElems, offsetOfElement + i, 
                        bytesWritten[i]);
                }
            }
        }
    }
    #endregion
}

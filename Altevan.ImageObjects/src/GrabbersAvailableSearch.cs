using System;
using System.Reflection;
using Microsoft.Win32;

namespace Altevan.ImageObjects {
    public partial class GrabbersAvailable {

        /// <summary>
        /// Component category that COM grabbers list under their CLSID's Implemented Categories.
        /// </summary>
        private const string CATID_IOGrabber = "{3C1939FB-2860-4368-996F-45186F57F0F0}";

        /// <summary>
        /// Lists the creatable IGrabber classes of the loaded assemblies that use this library
        /// (not GrabberConnection, which only heads a chain) and, where the platform has COM, the
        /// registered COM grabbers; each is made once to read its Info.
        /// </summary>
        private void Search() {
            string library = typeof(IGrabber).Assembly.GetName().Name;
            foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if(assembly.IsDynamic || (assembly != typeof(IGrabber).Assembly &&
                    !Array.Exists(assembly.GetReferencedAssemblies(), n => n.Name == library))) continue;
                foreach(Type type in assembly.GetTypes()) {
                    if(type.IsAbstract || !typeof(IGrabber).IsAssignableFrom(type) ||
                        typeof(GrabberConnection).IsAssignableFrom(type) || null == type.GetConstructor(Type.EmptyTypes)) continue;
                    GrabberInfoBase info = ((IGrabber)Activator.CreateInstance(type)).Info;
                    m_grabbersAvailable[info.Name] = info;
                }
            }
            if(Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            using(RegistryKey clsids = Registry.ClassesRoot.OpenSubKey("CLSID")) {
                if(null == clsids) return;
                foreach(string clsid in clsids.GetSubKeyNames()) {
                    using(RegistryKey category = clsids.OpenSubKey(clsid + @"\Implemented Categories\" + CATID_IOGrabber)) {
                        if(null == category) continue;
                        GrabberInfoBase info = new GrabberCOM(new Guid(clsid)).Info;
                        m_grabbersAvailable[info.Name] = info;
                    }
                }
            }
        }
    }
}

/*
 * Wraps one object so that a FileType can be asked whether that object is writable or readable;
 * each negated method inverts the same check.
 */
namespace Altevan.ImageObjects
{
    internal class FileTypeHelper
    {
        public object m_object;

        public FileTypeHelper(object ob)
        {
            this.m_object = ob;
        }

        public bool canWrite(FileType type)
        {
            return type.get_CanWrite(this.m_object);
        }

        public bool cannotWrite(FileType type)
        {
            return !type.get_CanWrite(this.m_object);
        }

        /// <summary>
        /// Readability comes from the FileType indexer, keyed by the stored object.
        /// </summary>
        public bool canRead(FileType type)
        {
            return type[this.m_object];
        }

        public bool cannotRead(FileType type)
        {
            return !type[this.m_object];
        }
    }
}

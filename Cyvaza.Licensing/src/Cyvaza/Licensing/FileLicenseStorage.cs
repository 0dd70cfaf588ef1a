using System;
using System.IO;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Keeps the serialized licence in one file.
    /// </summary>
    public class FileLicenseStorage : LicenseStorage
    {
        private readonly string path;

        public FileLicenseStorage(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            this.path = path;
        }

        protected override string StorageTypeName => "File Storage (" + path + ")";

        protected override byte[] LoadBytes()
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        protected override void StoreBytes(byte[] data)
        {
            if (data == null)
            {
                ClearBytes();
                return;
            }
            File.WriteAllBytes(path, data);
        }

        protected override bool ClearBytes()
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
    }
}

/*
 * A base for directory locations. Subclasses supply Path, and this class adds existence checks,
 * creation, subdirectory paths and handling of the AppDomain "DataDirectory" slot that
 * ApplicationPaths reads back. Every member uses the value Path returns at the time of the call.
 */
namespace Cyvaza.Core.Paths
{
    using System;
    using System.IO;

    public abstract class ApplicationPathBase : IApplicationPath
    {
        internal const string DataDirectoryMacro = "DataDirectory";

        public abstract string Path { get; }

        public bool Exists
        {
            get
            {
                return Directory.Exists(this.Path);
            }
        }

        public bool Create()
        {
            if (this.Exists) return false;

            // Directory.CreateDirectory also creates any missing parent folders; when the
            // directory already exists, the method has returned false above without touching the
            // disk.
            Directory.CreateDirectory(this.Path);

            return true;
        }

        public bool IsDataDirectory
        {
            get
            {
                // If the slot holds a non-string, the as-cast turns it into null and the answer is
                // false.
                var dataDirectory = AppDomain.CurrentDomain.GetData(DataDirectoryMacro) as string;
                if (dataDirectory != null)
                {
                    var dataDirectoryInfo = new DirectoryInfo(dataDirectory);
                    var thisDirectoryInfo = new DirectoryInfo(this.Path);

                    // DirectoryInfo resolves relative forms to full paths, but == is an ordinal,
                    // case-sensitive string comparison.
                    return dataDirectoryInfo.FullName == thisDirectoryInfo.FullName;
                }

                return false;
            }
        }

        public void SetAsDataDirectory()
        {
            AppDomain.CurrentDomain.SetData(DataDirectoryMacro, this.Path);
        }

        public IApplicationPath PathTo(string path)
        {
            // Blank paths are rejected with ArgumentNullException, the same check that
            // SubdirApplicationPath makes.
            if (String.IsNullOrWhiteSpace(path)) { throw new ArgumentNullException("path"); }

            return new SubdirApplicationPath(this, path);
        }

        public IApplicationPath Ensure()
        {
            if (!this.Exists) { this.Create(); }

            return this;
        }

        public override string ToString()
        {
            return this.Path;
        }

        protected void SetAsDataDirectoryIfNoneSet()
        {
            // Any existing slot value, of any type, is left as it is; only an unset slot is
            // filled.
            var dataDirectory = AppDomain.CurrentDomain.GetData(DataDirectoryMacro);
            if (dataDirectory == null)
            {
                this.SetAsDataDirectory();
            }
        }
    }
}

namespace Cyvaza.Core.Paths
{
    using System.IO;

    public sealed class AbsoluteApplicationPath : ApplicationPathBase
    {
        private readonly string _absolutePath;

        /// <summary>
        /// Reifies an IApplicationPath from the given <paramref name="path"/>.
        /// </summary>
        /// <param name="path">An absolute path to file or folder.</param>
        public AbsoluteApplicationPath(string path)
        {
            // NOTE: Path.GetFullPath respects UNC paths.
            _absolutePath = System.IO.Path.GetFullPath(path);
        }

        public override string Path
        {
            get { return _absolutePath; }
        }
    }
}

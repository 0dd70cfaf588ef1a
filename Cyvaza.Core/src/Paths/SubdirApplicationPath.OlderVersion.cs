/*
 * A path object for a folder below another IApplicationPath, validated and combined with its
 * parent once at construction.
 */
namespace Cyvaza.Core.Paths
{
    using System;
    using System.IO;

    /// <summary>
    /// Reifies an IApplicationPath that is a subdirectory of the parent IApplicationPath.
    /// </summary>
    public sealed class SubdirApplicationPath : ApplicationPathBase
    {
        private readonly string _absolutePath;
        private readonly IApplicationPath _parent;

        public SubdirApplicationPath(IApplicationPath parent, string path)
        {
            if (parent == null) { throw new ArgumentNullException("parent"); }
            if (String.IsNullOrWhiteSpace(path)) { throw new ArgumentNullException("path"); }

            _parent = parent;
            // The combined string is computed here and kept, so a later change in the parent's
            // Path does not reach this instance.
            _absolutePath = _parent.CombineWith(path);
        }

        public override string Path
        {
            get { return _absolutePath; }
        }
    }
}

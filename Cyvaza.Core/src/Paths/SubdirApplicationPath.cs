/*
 * Represents a directory below another application path, identified by a fixed subdirectory name.
 */
using System;
using System.IO;

namespace Cyvaza.Core.Paths
{
	public sealed class SubdirApplicationPath : ApplicationPathBase
	{
		private readonly IApplicationPath _basePath;
		private readonly string _subDir;

		public SubdirApplicationPath(IApplicationPath basePath, string subDir)
		{
			if (basePath == null) throw new ArgumentNullException("basePath");
			if (subDir == null) throw new ArgumentNullException("subDir");
			_basePath = basePath;
			_subDir = subDir;
			SetAsDataDirectoryIfNoneSet();
		}

		public override string Path
		{
			// Recomputed on every read, so a change in the base path shows through; a rooted
			// subDir replaces the base path in Combine.
			get { return System.IO.Path.Combine(_basePath.Path, _subDir); }
		}
	}
}

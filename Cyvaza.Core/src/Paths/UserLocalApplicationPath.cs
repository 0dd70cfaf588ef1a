/*
 * Local application data folder, resolved once in the constructor and returned unchanged
 * afterwards.
 */
using System;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Paths
{
	public sealed class UserLocalApplicationPath : ApplicationPathBase
	{
		private readonly string _appDataPath;

		public UserLocalApplicationPath()
		{
			// GetFolderPath gives an empty string when the platform has no such folder.
			_appDataPath = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData);
		}

		public override string Path
		{
			get { return _appDataPath; }
		}
	}
}

/*
 * A sealed LicenseException subtype whose two constructors pass a message, and optionally an inner
 * exception, to the base.
 */
using System;
using AntiDebugging;

namespace Cyvaza.Licensing
{
	public sealed class LicenseStorageException : LicenseException
	{
		public LicenseStorageException(string message) : base(message)
		{
		}
		public LicenseStorageException(string message, Exception exception) : base(message, exception)
		{
		}
	}
}

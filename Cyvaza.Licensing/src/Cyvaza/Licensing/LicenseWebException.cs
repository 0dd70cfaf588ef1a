/*
 * Exception that carries a status text and an HTTP status code. Both values survive serialization
 * because they are written under resource-string keys and read back in the protected constructor.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Cyvaza.Licensing
{
	using AntiDebugging;

	[Serializable()]
	// Define our Exception
	public class LicenseWebException : Exception
	{
		public LicenseWebException(string status, HttpStatusCode httpStatus) : base(status)
		{
			Status = status;
			HttpStatus = httpStatus;
		}
		/// <summary>
		/// Reads the same two keys that GetObjectData writes. The status code is stored as an int,
		/// so it is cast back to HttpStatusCode.
		/// </summary>
		protected LicenseWebException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
			Status = info.GetString(StringResources.GetString(3657));
			HttpStatus = (HttpStatusCode)info.GetInt32(StringResources.GetString(3670));
		}

		public string Status { get; }
		public HttpStatusCode HttpStatus { get; }

		// So that we can do some custom serialization (since exceptions aren't easily
		// serializable)
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			// The base data is written first so the message and stack trace are kept along with
			// the two extra values.
			base.GetObjectData(info, context);
			info.AddValue(StringResources.GetString(3657), Status);
			info.AddValue(StringResources.GetString(3670), (int)HttpStatus);
		}
	}
}

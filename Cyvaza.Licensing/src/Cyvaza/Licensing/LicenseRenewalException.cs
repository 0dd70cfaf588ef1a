/*
 * Reports a failed license renewal as a web exception that carries the HTTP status code.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace Cyvaza.Licensing
{
    [Serializable]
    public class LicenseRenewalException : LicenseWebException
    {
        /// <summary>
        /// Puts a fixed renewal-failure prefix before the status text to form the message.
        /// </summary>
        internal LicenseRenewalException(string statusMsg, HttpStatusCode httpCode) : base("Failed to renew license: " + statusMsg, httpCode)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data.
        /// </summary>
        protected LicenseRenewalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

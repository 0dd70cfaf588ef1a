using System;
using System.Collections;

namespace AntiDebugging
{
    /// <summary>
    /// Holds the license identifier, issue date, expiration date and custom licensing data.
    /// </summary>
    internal class LicenseRecord
    {
        /// <summary>
        /// Comment attached to the license.
        /// </summary>
        internal string comment; 
        /// <summary>
        /// Date the license was issued.
        /// </summary>
        internal DateTime issuedOn;
        /// <summary>
        /// Date the license expires.
        /// </summary>
        internal DateTime expiresOn;
        /// <summary>
        /// License identifier.
        /// </summary>
        internal string identifier;
        /// <summary>
        /// Custom data holder for storing license extensions.
        /// </summary>
        internal Hashtable extras;

        /// <summary>
        /// Initializes <see cref="LicenseRecord"/>.
        /// </summary>
        /// <param name="identifier">License identifier.</param>
        /// <param name="issuedOn">Date the license was issued.</param>
        /// <param name="expiresOn">Date the license expires.</param>
        internal LicenseRecord(string identifier, DateTime issuedOn, DateTime expiresOn)
        {
            // The comment and extras are left null. Extras is allocated on first access to the
            // Extras property.
            this.identifier = identifier;
            this.issuedOn = issuedOn;
            this.expiresOn = expiresOn;
        }

        /// <summary>
        /// Comment attached to the license.
        /// </summary>
        public string Comment => comment;

        /// <summary>
        /// Date the license was issued.
        /// </summary>
        public DateTime IssuedOn => issuedOn;

        /// <summary>
        /// Date the license expires.
        /// </summary>
        public DateTime ExpiresOn => expiresOn;

        /// <summary>
        /// License identifier.
        /// </summary>
        public string Identifier => identifier;

        /// <summary>
        /// Custom data holder.
        /// </summary>
        public IDictionary Extras
        {
            // The same Hashtable is returned on every call, so changes made through the returned
            // dictionary stay on this record.
            get
            {
                // lazy initialize
                if (extras == null)
                    extras = new Hashtable();
                // Reading Extras always allocates a table, even when only checking for data.
                // HasExtras reads the field and avoids that.
                return extras;
            }
        }

        /// <summary>
        /// True if the license has any custom data that was set.
        /// </summary>
        internal bool HasExtras => extras != null && extras.Count > 0;
    }
}

/*
 * Defines the data shapes exchanged with the license web service, all nested in LicenseWebClient:
 * orders and their license items, serial, product and activation records, response wrappers that
 * share ResponseBase, and the order request sent out. Most types are property bags whose public
 * properties carry JsonProperty for Newtonsoft.Json. LicenseValues is the one type with real
 * behaviour: its constructor requires license text and a serial, GetLicense turns those into a
 * License checked against a ValidationKey, and it defines value equality over text, serial and
 * customer number. LicenseOrderRequest hands back an empty feature sequence when none was set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Cyvaza.Licensing;

using Newtonsoft.Json;


namespace Cyvaza.Licensing
{
    public partial class LicenseWebClient
    {
        /// <summary>
        /// One purchase as returned by the service, holding its license items, whether it renews
        /// automatically and an optional StartsOnChargeDate.
        /// </summary>
        public class Order
        {
            [JsonProperty]
            public Guid Id { get; set; }

            [JsonProperty]
            public string CustomerNumber { get; set; }

            [JsonProperty]
            public DateTimeOffset PurchasedDate { get; set; }

            [JsonProperty]
            public ICollection<LicenseOrderItem> Licenses { get; set; }

            [JsonProperty]
            public bool IsAutoRenewedSubscription { get; set; }

            [JsonProperty]
            public DateTimeOffset? StartsOnChargeDate { get; set; }
        }

        /// <summary>
        /// Base of the service responses, so each one carries a status string and an HTTP status
        /// code in its body as well as its own payload.
        /// </summary>
        public abstract class ResponseBase
        {
            [JsonProperty]
            public string Status { get; set; }

            [JsonProperty]
            public HttpStatusCode HttpStatusCode { get; set; }
        }

        internal class LicenseOrderResponse : ResponseBase
        {
            [JsonProperty]
            public IEnumerable<Order> Orders { get; set; }
        }

        /// <summary>
        /// Gathers a customer's orders with serial, product and activation records; each of those
        /// three record types carries a LicenseId, so they can be matched to one another on that
        /// value.
        /// </summary>
        public class CustomerLicenseQueryResponse : ResponseBase
        {
            [JsonProperty]
            public IEnumerable<Order> Orders { get; set; }

            [JsonProperty]
            public IEnumerable<SerialIdentifier> Serials { get; set; }

            [JsonProperty]
            public IEnumerable<ProductIdentifier> Products { get; set; }

            [JsonProperty]
            public IEnumerable<ActivationRecord> Activations { get; set; }

            [JsonProperty]
            public IEnumerable<LicenseOrderItem> Licenses { get; set; }
        }

        public sealed class ActivationRecord
        {
            [JsonProperty]
            public long LicenseId { get; set; }

            [JsonProperty]
            public string MachineUniqueId { get; set; }

            [JsonProperty]
            public string MachineName { get; set; }

            [JsonProperty]
            public DateTimeOffset WhenActivated { get; set; }

            [JsonProperty]
            public bool IsLicenseDisabled { get; set; }
        }

        public sealed class SerialIdentifier
        {
            [JsonProperty]
            public long LicenseId { get; set; }

            [JsonProperty]
            public string Serial { get; set; }

            /// <summary>
            /// A nullable DateTime, unlike the DateTimeOffset values used for order dates, so it
            /// holds no offset.
            /// </summary>
            [JsonProperty]
            public DateTime? LicenseExpiry { get; set; }
        }

        public sealed class ProductIdentifier
        {
            [JsonProperty]
            public long LicenseId { get; set; }

            [JsonProperty]
            public LicensedProducts Product { get; set; }
        }

        /// <summary>
        /// Marked both [Serializable] and with JsonProperty members, so it can go through
        /// binary-style serialization as well as JSON.
        /// </summary>
        [Serializable]
        public sealed class LicenseValues : IEquatable<LicenseValues>
        {
            /// <param name="licenseText">The text (returned from the purchase process)
            /// ultimately used to verify that a product is properly licensed.</param>
            /// <param name="serial">The serial number for this license.</param>
            public LicenseValues(
                long licenseId,
                LicensedProducts forProduct,
                string licenseText,
                string serial,
                string customerNumber = null,
                Version minVersion = null,
                Version maxVersion = null)
            {
                // Only licenseText and serial are required; customerNumber and the version bounds
                // may be null, and MaxActivations is not set here, so it stays 0.
                if (licenseText == null)
                    throw new ArgumentNullException(nameof(licenseText));

                if (serial == null)
                    throw new ArgumentNullException(nameof(serial));

                this.ForProduct = forProduct;
                this.LicenseId = licenseId;
                this.LicenseText = licenseText;
                this.Serial = serial;

                this.CustomerNumber = customerNumber;

                this.MinVersion = minVersion;
                this.MaxVersion = maxVersion;
            }

            /// <summary>
            /// Leaves every property at its default, so LicenseText and Serial can be null on
            /// objects built this way, unlike those built by the constructor above.
            /// </summary>
            public LicenseValues()
            {

            }

            [JsonProperty]
            public long LicenseId { get; set; }

            [JsonProperty]
            public LicensedProducts ForProduct { get; set; }

            [JsonProperty]
            public string LicenseText { get; set; }

            [JsonProperty]
            public string Serial { get; set; }

            [JsonProperty]
            public string CustomerNumber { get; set; }

            [JsonProperty]
            public Version MinVersion { get; set; }

            [JsonProperty]
            public Version MaxVersion { get; set; }

            [JsonProperty]
            public short MaxActivations { get; set; }

            /// <summary>
            /// Builds a License from LicenseText and Serial with the given key; the null check here
            /// covers only the key.
            /// </summary>
            public License GetLicense(ValidationKey validationKey)
            {
                if (validationKey == null)
                    throw new ArgumentNullException(nameof(validationKey));

                return new License(this.LicenseText, this.Serial, validationKey);
            }

            /// <summary>
            /// Equality uses only LicenseText, Serial and CustomerNumber, so records that differ
            /// only in LicenseId, ForProduct, version bounds or MaxActivations compare equal;
            /// string.Equals treats two nulls as equal.
            /// </summary>
            public bool Equals(LicenseValues other)
            {
                // The cast to object bypasses the overloaded == operator below and does a plain
                // reference null check.
                if ((object)other == null)
                    return false;

                if (object.ReferenceEquals(this, other))
                    return true;

                return string.Equals(this.LicenseText, other.LicenseText) &&
                    string.Equals(this.Serial, other.Serial) &&
                    string.Equals(this.CustomerNumber, other.CustomerNumber);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (object.ReferenceEquals(this, obj))
                    return true;

                // The as cast yields null for any other type, which the typed Equals turns into
                // false.
                return this.Equals(obj as LicenseValues);
            }

            /// <summary>
            /// Hashes the same three fields Equals compares, keeping equal objects' hashes equal; a
            /// null field counts as 0. With field hashes a, b and c the result is
            /// ((a*397)^b)*397^c, and unchecked lets the multiplications wrap on overflow instead
            /// of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = (this.LicenseText?.GetHashCode() ?? 0);
                    hash = (hash * 397) ^ (this.Serial?.GetHashCode() ?? 0);
                    hash = (hash * 397) ^ (this.CustomerNumber?.GetHashCode() ?? 0);

                    return hash;
                }
            }

            /// <summary>
            /// object.Equals returns true when both are null, false when only one is, and otherwise
            /// calls Equals(object).
            /// </summary>
            public static bool operator ==(LicenseValues left, LicenseValues right)
            {
                return object.Equals(left, right);
            }

            public static bool operator !=(LicenseValues left, LicenseValues right)
            {
                return !object.Equals(left, right);
            }
        }

        [DataContract]
        public class LicenseOrderedResponse : ResponseBase
        {
            [JsonProperty]
            public Order Order { get; set; }
        }

        [DataContract]
        internal class LicensesPricedResponse : ResponseBase
        {
            [JsonProperty]
            public decimal Cost { get; set; }
        }

        public class ProductFeature
        {
            public ProductFeature()
            {
            }

            /// <summary>
            /// Copies the descriptor's Name and Domain as strings via ToString; a null feature
            /// throws NullReferenceException on the first access.
            /// </summary>
            public ProductFeature(FeatureDescriptor feature)
            {
                Name = feature.Name.ToString();
                Domain = feature.Domain.ToString();
            }

            [JsonProperty]
            public string Name { get; set; }

            [JsonProperty]
            public string Domain { get; set; }
        }

        public class ProductVersion
        {
            [JsonProperty]
            public int FromMajor { get; set; }
            [JsonProperty]
            public int FromMinor { get; set; }
            [JsonProperty]
            public int ToMajor { get; set; }
            [JsonProperty]
            public int ToMinor { get; set; }

            /// <summary>
            /// Shows the range as "from - to"; FromMajor 1, FromMinor 2, ToMajor 3, ToMinor 0 gives
            /// "1.2 - 3.0".
            /// </summary>
            public override string ToString()
            {
                return $"{this.FromMajor}.{this.FromMinor} - {this.ToMajor}.{this.ToMinor}";
            }
        }

        /// <summary>
        /// Links a charge Transaction to one license by its LicenseId; unlike most types here its
        /// properties carry no JsonProperty attribute.
        /// </summary>
        internal class ChargeRecord
        {
            public long LicenseId { get; set; }

            public Transaction Charge { get; set; }
        }

        /// <summary>
        /// Describes the order sent to the service; none of its properties carry JsonProperty, and
        /// its nullable fields are left null unless the caller sets them.
        /// </summary>
        internal class LicenseOrderRequest
        {
            private IEnumerable<ProductFeature> featureItems;

            public LicenseOrderRequest()
            {
            }

            /// <summary>
            /// Requires a reference number; the parameterless constructor leaves ReferenceNumber
            /// null instead.
            /// </summary>
            public LicenseOrderRequest(string referenceNumber)
            {
                if (referenceNumber == null)
                    throw new ArgumentNullException(nameof(referenceNumber));

                this.ReferenceNumber = referenceNumber;
            }

            /// <summary>
            /// The getter never returns null: when nothing or null was assigned it yields an empty
            /// sequence, so callers can enumerate without a check, while the setter stores whatever
            /// it is given.
            /// </summary>
            public IEnumerable<ProductFeature> ProductFeatures
            {
                get { return this.featureItems ?? Enumerable.Empty<ProductFeature>(); }
                set { this.featureItems = value; }
            }

            public string ReferenceNumber { get; set; }

            public string SelectedLicenseType { get; set; }
            public string SelectedProduct { get; set; }

            public ProductVersion SelectedVersion { get; set; }

            public string CustomerNumber { get; set; }

            public DateTimeOffset? Expiration { get; set; }

            public SubscriptionDuration? AutoRenewalDuration { get; set; }

            public Transaction Charge { get; set; }

            public short? MaxActivationCount { get; set; }

            /// <summary>
            /// A plain int, so an unset count is 0 rather than null like the optional counts around
            /// it.
            /// </summary>
            public int LicenseCount { get; set; }

            public string MachineUniqueId { get; set; }

            public short? UserCount { get; set; }

            public long? LicenseId { get; set; }

            public bool EnableDownloads { get; set; }

            public DateTimeOffset? StartsOnChargeDate { get; set; }
        }
    }
}

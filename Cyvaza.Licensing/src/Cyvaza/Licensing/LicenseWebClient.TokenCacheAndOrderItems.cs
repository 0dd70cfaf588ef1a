/*
 * Hands out one shared HttpClient authorized with an OAuth2 token cached under a reader-writer
 * lock, and defines the JSON-mapped order item types that turn into LicenseOrder objects.
 * AcquireHttpClient takes the read lock, drops an expired token under the write lock, authorizes
 * the client, and stores a newly obtained token along with its store time, text and parsed JWT.
 * Every lock wait is bounded, and the finally block releases whichever lock mode is still held.
 * LicenseOrderItem.ToLicenseOrder pulls in its Product, Version and OrderedFeatures, so all three
 * must be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using AntiDebugging;

using Newtonsoft.Json;

namespace Cyvaza.Licensing
{
    public partial class LicenseWebClient
    {
        private HttpClient AcquireHttpClient()
        {
            // The same 30-second bound applies to each lock acquisition below, and a wait that
            // runs out throws a TimeoutException.
            TimeSpan timeout = TimeSpan.FromSeconds(30);
            try
            {
                if (!cacheLock.TryEnterReadLock(timeout))
                    throw CreateLockTimeoutException();

                // A token expires ExpiresIn seconds after it was stored: stored at 10:00:00 with
                // ExpiresIn 3600, it counts as expired once UtcNow passes 11:00:00.
                if (cachedToken != null &&
                    (cachedTokenStoredAt.AddSeconds(cachedToken.ExpiresIn) < DateTime.UtcNow))
                {
                    cacheLock.ExitReadLock();

                    // The read lock is released before the write lock is requested, so another
                    // thread may store a fresh token in between; the check below is repeated for
                    // that reason.
                    if (!cacheLock.TryEnterWriteLock(timeout))
                        throw CreateLockTimeoutException();

                    if (cachedToken == null || (cachedTokenStoredAt.AddSeconds(cachedToken.ExpiresIn) < DateTime.UtcNow))
                        cachedToken = null;
                }

                var oauth2Response = cachedToken;

                if (httpClient == null)
                    httpClient = new HttpClient();

                // oauth2Response is passed by reference, so the value stored in the cache further
                // down is whatever this call leaves in it.
                OAuth2Credentials.AuthorizeHttpClient(credential, httpClient, ref oauth2Response);

                // A token that is still cached is reused, and the finally block releases the lock
                // that is held.
                if (cachedToken != null)
                    return httpClient;

                // Storing a new token needs exclusive access; the write lock is already held only
                // when the expiry branch above ran.
                if (!cacheLock.IsWriteLockHeld)
                {
                    cacheLock.ExitReadLock();

                    if (!cacheLock.TryEnterWriteLock(timeout))
                        throw CreateLockTimeoutException();
                }

                cachedToken = oauth2Response;
                cachedTokenStoredAt = DateTime.UtcNow;
                cachedTokenText = oauth2Response.AccessToken;
                // The access token text is parsed as a JWT here, so a token that cannot be parsed
                // throws and reaches the catch block.
                cachedJwtToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(cachedTokenText);
                return httpClient;
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown unchanged, so callers still see the
                // original exception.
                if (logger.IsErrorEnabled)
                    logger.Error(ex, ErrorStrings.CannotAuthenticateWebClient);
                throw;
            }
            finally
            {
                // The write lock is checked first because the method may end holding either lock
                // mode, and each one must be exited to match how it was entered.
                if (cacheLock.IsWriteLockHeld)
                    cacheLock.ExitWriteLock();
                else if (cacheLock.IsReadLockHeld)
                    cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gives all three lock waits the same timeout exception.
        /// </summary>
        private static TimeoutException CreateLockTimeoutException()
        {
            return new TimeoutException(ErrorStrings.TimeoutWaitingForLocks);
        }

        #region Helper Classes
        public class LicenseOrderItem
        {
            [JsonProperty]
            public long LicenseId { get; set; }

            [JsonProperty]
            public string LicenseText { get; set; }

            [JsonProperty]
            public string Serial { get; set; }

            [JsonProperty]
            public int UserCount { get; set; }

            [JsonProperty]
            public string UserName { get; set; }

            [JsonProperty]
            public LicenseTypes Type { get; set; }

            [JsonProperty]
            public Product Product { get; set; }

            [JsonProperty]
            public ProductVersion Version { get; set; }

            /// <summary>
            /// Null means the licence never expires; see IsActive.
            /// </summary>
            [JsonProperty]
            public DateTime? ExpiryDate { get; set; }

            [JsonProperty]
            public DateTime? SupportEndDate { get; set; }

            [JsonProperty]
            public short? MaxActivations { get; set; }

            [JsonProperty]
            public DateTimeOffset LastModified { get; set; }

            [JsonProperty]
            public ICollection<ProductFeatureOrder> OrderedFeatures { get; set; }

            /// <summary>
            /// Active while it has no expiry date or the date has not passed.
            /// </summary>
            public bool IsActive => ExpiryDate == null || ExpiryDate.Value >= DateTime.UtcNow;

            /// <summary>
            /// True when this licence is for the product (by its description) and its version range
            /// covers the requested one.
            /// </summary>
            public bool IsMatchForProduct(string productDescription, ProductVersion version)
            {
                // The product name comparison is exact and case-sensitive, and a missing version
                // on either side never matches.
                if (Product?.Name != productDescription || Version == null || version == null)
                    return false;
                // The licence range must contain the requested range: licence 2.0–3.5 matches a
                // request for 2.1–3.0, but not 1.9–3.0, because 2.0 is above 1.9.
                return new System.Version(Version.FromMajor, Version.FromMinor) <= new System.Version(version.FromMajor, version.FromMinor)
                    && new System.Version(Version.ToMajor, Version.ToMinor) >= new System.Version(version.ToMajor, version.ToMinor);
            }

            /// <summary>
            /// Throws if Product, Version or OrderedFeatures is null; only the major and minor
            /// parts of each version bound are carried over.
            /// </summary>
            public LicenseOrder ToLicenseOrder(Order order)
            {
                var productFromName = ProductRegistry.GetProductFromName(Product.Name);
                var type = Type;
                var userCount = UserCount;
                var licensedProducts = productFromName.Value;
                var featureSet = ToFeatureSet(OrderedFeatures);
                System.Version fromVersion = new System.Version(Version.FromMajor, Version.FromMinor);
                System.Version toVersion = new System.Version(Version.ToMajor, Version.ToMinor);
                var expiryDate = ExpiryDate;
                var customerNumber = order.CustomerNumber;

                return new LicenseOrder(type, userCount, licensedProducts, featureSet, fromVersion, toVersion, expiryDate, 
                    customerNumber, orderDate: order.PurchasedDate, licenseId: LicenseId,
                    referenceNumber: order.Id.ToString(StringResources.GetString(3654)), startsOnChargeDate: order.StartsOnChargeDate);

            }

            /// <summary>
            /// Converts each ordered feature's domain and name through EnumRegistry into a
            /// FeatureDescriptor.
            /// </summary>
            private static FeatureSet ToFeatureSet(IEnumerable<ProductFeatureOrder> orderedFeatures)
            {
                if(orderedFeatures is null)
                {
                    throw new ArgumentNullException(nameof(orderedFeatures));
                }
                return new FeatureSet(orderedFeatures.Select(feature => new FeatureDescriptor(
                    EnumRegistry.GetValue<FeatureDomain>(feature.ProductFeature.Domain),
                    EnumRegistry.GetValue<FeatureName>(feature.ProductFeature.Name))));
            }
        }

		public class Product
        {
            [JsonProperty]
            public string Name { get; set; }

            [JsonProperty]
            public IEnumerable<ProductVersion> Versions { get; set; }

            [JsonProperty]
            public IEnumerable<ProductFeature> Features { get; set; }
        }

		public class ProductFeatureOrder
        {
            [JsonProperty]
            public ProductFeature ProductFeature { get; set; }
        }
#endregion
    }
}

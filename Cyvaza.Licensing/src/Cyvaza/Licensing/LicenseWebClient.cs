/*
 * Wraps the licensing web service's JSON endpoints for renewing, updating, ordering and querying
 * licenses, and for appending a temporary service token to a URL. Each public call follows the
 * same path. CreateRequestAsync builds a request for a path relative to the service, and a Build
 * helper turns the order or charge into a request model that CreateJsonContent serializes.
 * SendAsync then sends it, and ReadJsonContentAsync turns the reply into a typed result. The
 * static token-cache fields, the lock and HttpClientFactory are shared by every instance in the
 * process, while the base URI, credential and logger belong to one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cyvaza.Licensing;
using NLog;
using NetworkCredential = System.Net.NetworkCredential;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.IdentityModel.Tokens.Jwt;
using Cyvaza.Licensing.Config;
using AntiDebugging;

namespace Cyvaza.Licensing
{
    public partial class LicenseWebClient
    {
        /// <summary>
        /// These fields are static, so a single set is shared by every LicenseWebClient in the
        /// process rather than one set per instance.
        /// </summary>
        static TokenResponse cachedToken;
        static DateTime cachedTokenStoredAt;
        static JwtSecurityToken cachedJwtToken;
        static string cachedTokenText;
        static string cachedAccessTokenHeaders;
        static string cachedAccessTokenText;

        readonly Uri serviceBaseUri;
        readonly Logger logger;
        readonly NetworkCredential credential;
        HttpClient httpClient;
        /// <summary>
        /// One lock for the whole process, created once. A ReaderWriterLockSlim admits many readers
        /// at once but a writer only alone.
        /// </summary>
        static readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Being static, a factory set here changes the client source for all instances at once.
        /// </summary>
        internal static Func<HttpClient> HttpClientFactory { get; set; }

        /// <summary>
        /// This is evaluated on every read. It invokes HttpClientFactory if one is set, otherwise
        /// AcquireHttpClient, and returns whatever client that call yields.
        /// </summary>
        HttpClient CurrentHttpClient => (HttpClientFactory ?? new Func<HttpClient>(AcquireHttpClient)).Invoke();

        public LicenseWebClient(ICredentialSource credentialSource, Uri baseUri = null)
        {
            // Defaulting happens before the credential lookup so the credential is fetched for the
            // URI actually used.
            if (baseUri == null)
                baseUri = LicensingConfig.Current().LicenseWebUrl;
            // Without a credential source, the credential field stays null.
            if (credentialSource != null)
                credential = credentialSource.GetCredential(baseUri);

            logger = LogManager.GetCurrentClassLogger();
            this.serviceBaseUri = baseUri;
        }

        public async Task<LicenseOrderedResponse> RenewSubscriptionAsync(ILicense license, Transaction charge, CancellationToken cancellationToken)
        {
            // The request and response are both disposed by using blocks, and the JSON is read
            // before the response block ends because disposing the response also disposes its
            // content. ConfigureAwait(false) keeps continuations off any captured synchronization
            // context.
            using (var request = await CreateRequestAsync(HttpMethod.Put, "api/licenses/renew", cancellationToken).ConfigureAwait(false))
            {
                // The body carries only the license id and the charge, packed as a ChargeRecord.
                request.Content = CreateJsonContent(BuildChargeRequest(license.Id, charge));

                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return await ReadJsonContentAsync<LicenseOrderedResponse>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<LicenseOrderedResponse> UpdateOrderAsync(LicenseOrder licenseOrder, Transaction charge, CancellationToken cancellationToken)
        {
            using (var request = await CreateRequestAsync(HttpMethod.Put, "api/licenses/update", cancellationToken).ConfigureAwait(false))
            {
                request.Method = HttpMethod.Put;

                // Unlike a new order, this model carries the existing LicenseId and no customer
                // number, product or license type.
                request.Content = CreateJsonContent(BuildOrderRequest(licenseOrder, charge));
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return await ReadJsonContentAsync<LicenseOrderedResponse>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<LicenseOrderedResponse> OrderNewAsync(LicenseOrder licenseOrder, Transaction charge, CancellationToken cancellationToken)
        {
            using (var request = await CreateRequestAsync(HttpMethod.Post, "api/licenses/new", cancellationToken).ConfigureAwait(false))
            {
                // The new-order model adds the customer number, product, license type, a license
                // count of one and an optional machine id.
                request.Content = CreateJsonContent(BuildNewOrderRequest(licenseOrder, charge));
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return await ReadJsonContentAsync<LicenseOrderedResponse>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<CustomerLicenseQueryResponse> QueryLicenseAsync(string customerNumber, CancellationToken cancellationToken)
        {
            // The customer number is placed in the query string exactly as given.
            using (var request = await CreateRequestAsync(HttpMethod.Get, $"api/licenses?customerNumber={customerNumber}", cancellationToken).ConfigureAwait(false))
            {
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return await ReadJsonContentAsync<CustomerLicenseQueryResponse>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<bool> IsSerialValidForCustomerAsync(string customerNumber, LicensedProducts forProduct, ProductVersion version, string serial, CancellationToken cancellationToken)
        {
            using (var request = await CreateRequestAsync(HttpMethod.Get, $"api/licenses/forserial?customerNumber={customerNumber}&serial={serial}", cancellationToken).ConfigureAwait(false))
            {
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var licenses = await ReadJsonContentAsync<CustomerLicenseQueryResponse>(response, cancellationToken).ConfigureAwait(false);
                    // A null reply or a null Licenses list is reported as not valid rather than
                    // raised as an error.
                    if (licenses?.Licenses == null)
                        return false;

                    // This is true only if at least one returned license is active and matches
                    // both the product, compared by its description text, and the version range.
                    // An empty list yields false.
                    return licenses.Licenses.Any(l => l.IsActive && l.IsMatchForProduct(EnumRegistry.ToDescription(forProduct), version));
                }
            }
        }

        public async Task<LicenseOrder> GetLicenseOrderAsync(long licenseId, CancellationToken cancellationToken)
        {
            using (var request = await CreateRequestAsync(HttpMethod.Get, $"api/licenses/order/{licenseId}", cancellationToken).ConfigureAwait(false))
            {
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return await ReadJsonContentAsync<LicenseOrder>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Fetches a temporary token from the service and returns the given URL with that token
        /// added as the tempToken query parameter.
        /// </summary>
        public async Task<Uri> AddWebSsoTokenAsync(Uri url, CancellationToken cancellationToken)
        {
            using (var request = await CreateRequestAsync(HttpMethod.Get, "api/licenses/accesstoken", cancellationToken).ConfigureAwait(false))
            {
                using (var response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var model = await ReadJsonContentAsync<AccessTokenModel>(response, cancellationToken).ConfigureAwait(false);
                    // A URL with no query gets ?tempToken=… appended, while one already holding
                    // ?a=1 gets &tempToken=…, so existing parameters are kept.
                    var nameValueSeparator = string.IsNullOrWhiteSpace(url.Query) ? "?" : "&";
                    // The URL's string form is concatenated with the token and reparsed by
                    // UriBuilder.
                    UriBuilder builder = new UriBuilder(url + $"{nameValueSeparator}tempToken={model.TempToken}");
                    return builder.Uri;
                }
            }
        }

        /// <summary>
        /// Builds a fresh serializer on each call, writing dates in ISO 8601 form and Version
        /// values as strings through VersionConverter.
        /// </summary>
        internal static JsonSerializer CreateJsonSerializer()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            settings.Converters = new JsonConverter[]
            {
                new VersionConverter()

            };

            return JsonSerializer.Create(settings);
        }

        static string JoinHeaderValues(HttpResponseMessage response)
        {
            // Flattens every value of every response header, in header order.
            IEnumerable<string> headers = response.Headers.SelectMany(h => h.Value);
            // Values are appended with no separator, so headers holding "a" and "bc" give "abc".
            StringBuilder stringBuilder = headers.Aggregate(new StringBuilder(), (builder, value) => builder.Append(value));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Wraps a single id in a one-element LicenseIds list.
        /// </summary>
        static LicenseIdList CreateLicenseIdsRequest(long licenseId)
        {
            return new LicenseIdList
            {
                LicenseIds = new List<long> { licenseId }
            };
        }

        /// <summary>
        /// Builds the options model for an existing license. Product and license type become
        /// description strings, features are wrapped as ProductFeature, and the version range is
        /// reduced by ToProductVersion.
        /// </summary>
        static LicenseOptions BuildUpdateRequest(LicenseOrder licenseOrder)
        {
            return new LicenseOptions
            {
                ExistingLicenseId = licenseOrder.LicenseId,
                CustomerNumber = licenseOrder.CustomerNumber,
                Features2 = licenseOrder.Features.Select(p => new ProductFeature(p)).ToList(),
                SelectedLicenseType = EnumRegistry.ToDescription(licenseOrder.LicenseType),
                SelectedProduct = EnumRegistry.ToDescription(licenseOrder.Product),
                SelectedVersion = ToProductVersion(licenseOrder),
                Expiration = licenseOrder.Expiration,
                UserCount = licenseOrder.UserCount
            };
        }

        /// <summary>
        /// Pairs the charge with the license it pays for.
        /// </summary>
        static ChargeRecord BuildChargeRequest(long licenseId, Transaction charge)
        {
            return new ChargeRecord
            {
                Charge = charge,
                LicenseId = licenseId
            };
        }

        /// <summary>
        /// UserCount and ActivationsTotal are cast to short; in an unchecked context, a value such
        /// as 40000 wraps to -25536.
        /// </summary>
        static LicenseOrderRequest BuildOrderRequest(LicenseOrder licenseOrder, Transaction charge)
        {
            // The reference number goes through the constructor and the remaining fields through
            // the initializer.
            return new LicenseOrderRequest(licenseOrder.ReferenceNumber)
            {
                Charge = charge,
                ProductFeatures = licenseOrder.Features.Select(p => new ProductFeature(p)).ToList(),
                SelectedVersion = ToProductVersion(licenseOrder),
                Expiration = licenseOrder.Expiration,
                AutoRenewalDuration = licenseOrder.AutoRenewalDuration,
                UserCount = (short)licenseOrder.UserCount,
                MaxActivationCount = (short)licenseOrder.ActivationsTotal,
                LicenseId = licenseOrder.LicenseId,
                EnableDownloads = licenseOrder.EnableDownloads,
                StartsOnChargeDate = licenseOrder.StartsOnChargeDate
            };
        }

        /// <summary>
        /// Has the same shape as BuildOrderRequest plus customer, product, type, a LicenseCount
        /// fixed at 1 and MachineUniqueId. ForMachineId becomes text only when present and is null
        /// otherwise. MaxActivationCount is assigned without a short cast here.
        /// </summary>
        static LicenseOrderRequest BuildNewOrderRequest(LicenseOrder licenseOrder, Transaction charge)
        {
            return new LicenseOrderRequest(licenseOrder.ReferenceNumber)
            {
                CustomerNumber = licenseOrder.CustomerNumber,
                Charge = charge,
                ProductFeatures = licenseOrder.Features.Select(p => new ProductFeature(p)).ToList(),
                SelectedLicenseType = EnumRegistry.ToDescription(licenseOrder.LicenseType),
                SelectedProduct = EnumRegistry.ToDescription(licenseOrder.Product),
                SelectedVersion = ToProductVersion(licenseOrder),
                Expiration = licenseOrder.Expiration,
                AutoRenewalDuration = licenseOrder.AutoRenewalDuration,
                UserCount = (short)licenseOrder.UserCount,
                MaxActivationCount = licenseOrder.ActivationsTotal,
                LicenseCount = 1,
                MachineUniqueId = licenseOrder.ForMachineId?.ToString(),
                EnableDownloads = licenseOrder.EnableDownloads,
                StartsOnChargeDate = licenseOrder.StartsOnChargeDate
            };
        }

        /// <summary>
        /// Serializes through CreateJsonSerializer so request bodies use the same date and Version
        /// format, then labels the text as UTF-8 application/json.
        /// </summary>
        static StringContent CreateJsonContent(object payload)
        {
            var serializer = LicenseWebClient.CreateJsonSerializer();
            var writer = new StringWriter();
            serializer.Serialize(writer, payload);
            return new StringContent(writer.ToString(), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Keeps only Major and Minor of each bound, so a FromVersion of 3.1.4 gives FromMajor 3
        /// and FromMinor 1, and anything past minor is dropped.
        /// </summary>
        static ProductVersion ToProductVersion(LicenseOrder license)
        {
            return new ProductVersion
            {
                FromMajor = license.FromVersion.Major,
                FromMinor = license.FromVersion.Minor,
                ToMajor = license.ToVersion.Major,
                ToMinor = license.ToVersion.Minor
            };
        }
    }
}

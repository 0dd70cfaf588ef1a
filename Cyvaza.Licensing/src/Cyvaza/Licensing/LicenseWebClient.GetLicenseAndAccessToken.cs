/*
 * Fetches a license order from the licensing web service and handles the access-token text that is
 * added to license URIs. GetLicenseAsync posts an order number, reads the JSON reply and returns
 * the most recently modified license of the single returned order. Three small wrappers each pass
 * PostWithPayloadAsync a different resource string. The token text comes from cached instance
 * fields while its lifetime lasts; otherwise it is requested again.
 */
using AntiDebugging;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    public partial class LicenseWebClient
    {
        public async Task<LicenseOrder> GetLicenseAsync(long orderNumber, CancellationToken cancellationToken)
        {
            var response = await SendRequestWithBodyAsync(orderNumber, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The body is read before the status check so that a failure can report the service's
            // Status text, falling back to the reason phrase.
            var orderResponse = await ReadJsonContentAsync<LicenseOrderResponse>(response, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseWebException(orderResponse.Status ?? response.ReasonPhrase, response.StatusCode);
            }

            // Single throws unless exactly one order came back.
            var order = orderResponse.Orders.Single();
            var lastModified = order.Licenses.Max(item => item.LastModified);
            // Max throws on an empty license list, and Single throws if two licenses share the
            // latest timestamp.
            return order.Licenses.Single(item => item.LastModified == lastModified).ToLicenseOrder(order);
        }

        private async Task<Uri> AppendAccessTokenAsync(Uri licensesUri, CancellationToken cancellationToken)
        {
            var accessToken = await GetAccessTokenTextAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var query = licensesUri.Query;
            // The token is escaped so its characters cannot break the query string.
            var escapedToken = Uri.EscapeDataString(accessToken);
            var newQuery = string.Format(
                StringResources.GetString(32440),
                escapedToken,
                string.IsNullOrEmpty(query) ? string.Empty : StringResources.GetString(32471),
                query);
            return new UriBuilder(licensesUri) { Query = newQuery }.Uri;
        }

        private static async Task<T> ReadJsonContentAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var content = await response.Content.ReadAsStringAsync();
            // ReadAsStringAsync takes no token, so cancellation is checked only after the whole
            // body has been read.
            cancellationToken.ThrowIfCancellationRequested();
            return (T)CreateJsonSerializer().Deserialize(new StringReader(content), typeof(T));
        }

        private async Task<HttpResponseMessage> SendRequestWithBodyAsync(object uploadData, CancellationToken cancellationToken)
        {
            return await PostWithPayloadAsync(uploadData, StringResources.GetString(32474), StringResources.GetString(32511), cancellationToken);
        }

        private async Task<HttpResponseMessage> PostAsync(object uploadData, string resource, CancellationToken cancellationToken)
        {
            return await PostWithPayloadAsync(uploadData, StringResources.GetString(32520), resource, cancellationToken);
        }

        private async Task<HttpResponseMessage> PostAuthorizedAsync(object uploadData, string resource, CancellationToken cancellationToken)
        {
            return await PostWithPayloadAsync(uploadData, StringResources.GetString(32551), resource, cancellationToken);
        }

        private async Task<string> GetAccessTokenTextAsync(CancellationToken cancellationToken)
        {
            var now = DateTime.UtcNow;
            // The cache is used only if all three cached values exist and it has not expired. For
            // example, a token stored at 12:00:00 with ExpiresIn 3600 is reused until 13:00:00.
            if (cachedAccessTokenText != null && cachedAccessTokenHeaders != null && cachedToken != null
                && cachedTokenStoredAt.AddSeconds(cachedToken.ExpiresIn) > now)
            {
                return cachedAccessTokenText;
            }

            var response = await RequestAccessTokenAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseWebException(response.ReasonPhrase, response.StatusCode);
            }

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The body is decoded as UTF-8 and kept unchanged as the token text.
            var text = Encoding.UTF8.GetString(bytes);
            cachedAccessTokenText = text;
            cachedAccessTokenHeaders = JoinHeaderValues(response);
            return text;
        }
    }
}

/*
 * Wraps the shared HTTP client in small GET and POST helpers for the licensing service. The four
 * short helpers each take fixed path text from StringResources and hand it to one of two workers.
 * Those workers build an absolute URI under serviceBaseUri and send the request through
 * CurrentHttpClient with the caller's cancellation token.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AntiDebugging;
using Newtonsoft.Json;
using NLog;

namespace Cyvaza.Licensing {
    public partial class LicenseWebClient {
        private async Task<HttpResponseMessage> GetAsync(object id, CancellationToken cancellationToken) {
            return await GetWithPathAsync(StringResources.GetString(32586), id, cancellationToken);
        }

        /// <summary>
        /// Uses the same path text as GetAsync, plus a second resource string, and sends
        /// requestBody as JSON.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsync(object requestBody, CancellationToken cancellationToken) {
            return await PostWithPayloadAsync(requestBody, StringResources.GetString(32586), StringResources.GetString(32633), cancellationToken);
        }

        private async Task<HttpResponseMessage> GetSecondaryAsync(object id, CancellationToken cancellationToken) {
            return await GetWithPathAsync(StringResources.GetString(32520), id, cancellationToken);
        }

        private async Task<HttpResponseMessage> GetAllAsync(CancellationToken cancellationToken) {
            return await GetWithPathAsync(StringResources.GetString(32662), null, cancellationToken);
        }

        private async Task<HttpResponseMessage> PostWithPayloadAsync(object requestBody, string path, string resource, CancellationToken cancellationToken) {
            StringContent content = CreateJsonContent(requestBody);
            // Every trailing slash is trimmed before the suffix is appended, so a path given with
            // or without them yields the same base URI.
            Uri baseUri = new Uri(serviceBaseUri, path.TrimEnd('/') + StringResources.GetString(29251));
            Uri requestUri = new Uri(baseUri, resource);
            if (logger.IsDebugEnabled) {
                // StringContent holds its body in memory, so reading it here for the log still
                // leaves it ready to send.
                string requestText = await content.ReadAsStringAsync();
                logger.Debug(string.Format(StringResources.GetString(32685), requestUri, requestText));
            }
            // No status check is made, so non-success responses reach callers unchanged.
            HttpResponseMessage response = await CurrentHttpClient.PostAsync(requestUri, content, cancellationToken);
            if (logger.IsDebugEnabled) {
                string responseText = await response.Content.ReadAsStringAsync();
                logger.Debug(string.Format(StringResources.GetString(32788), requestUri, response.StatusCode, responseText));
            }
            return response;
        }

        private async Task<HttpResponseMessage> GetWithPathAsync(string path, object id, CancellationToken cancellationToken) {
            Uri requestUri;
            // A null id, as GetAllAsync passes, requests the bare path; otherwise id.ToString() is
            // resolved relative to the path plus suffix.
            if (id == null) {
                requestUri = new Uri(serviceBaseUri, path.TrimEnd('/'));
            } else {
                requestUri = new Uri(new Uri(serviceBaseUri, path.TrimEnd('/') + StringResources.GetString(32837)), id.ToString());
            }
            return await CurrentHttpClient.GetAsync(requestUri, cancellationToken);
        }
    }
}

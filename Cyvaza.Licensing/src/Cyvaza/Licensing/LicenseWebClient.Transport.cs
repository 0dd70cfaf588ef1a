using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// The web client's transport: requests are made relative to the service base address and
    /// sent through the authorized HttpClient.
    /// </summary>
    public partial class LicenseWebClient
    {
        private static readonly HttpMethod PatchMethod = new HttpMethod("PATCH");

        /// <summary>
        /// The reply of the access-token endpoint.
        /// </summary>
        internal class AccessTokenModel
        {
            [JsonProperty]
            public string TempToken { get; set; }
        }

        private Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string relativeUri, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new HttpRequestMessage(method, new Uri(serviceBaseUri, relativeUri)));
        }

        private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return CurrentHttpClient.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Asks the access-token endpoint for a token.
        /// </summary>
        private async Task<HttpResponseMessage> RequestAccessTokenAsync(CancellationToken cancellationToken)
        {
            var request = await CreateRequestAsync(HttpMethod.Get, "api/licenses/accesstoken", cancellationToken).ConfigureAwait(false);
            return await SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> SendPatchAsync(object body, CancellationToken cancellationToken)
        {
            var request = await CreateRequestAsync(PatchMethod, "api/licenses", cancellationToken).ConfigureAwait(false);
            request.Content = CreateJsonContent(body);
            return await SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a licence-id list to the disable endpoint.
        /// </summary>
        private async Task<HttpResponseMessage> SendDisableAsync(object body, CancellationToken cancellationToken)
        {
            var request = await CreateRequestAsync(HttpMethod.Delete, "api/licenses/disable", cancellationToken).ConfigureAwait(false);
            request.Content = CreateJsonContent(body);
            return await SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}

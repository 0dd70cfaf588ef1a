/*
 * Wraps four licence-server calls: pricing an order, checking licence-manager access, reading a
 * customer licence and disabling an order's licences. Each one sends through helpers of the wider
 * class and reads the JSON body into a typed response. A non-success status then becomes a
 * LicenseWebException carrying the body's Status text, or the HTTP reason phrase when Status is
 * null. Cancellation is checked between awaited steps, so a token cancelled mid-flight stops the
 * method before the next stage starts.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    public partial class LicenseWebClient
    {
        /// <summary>
        /// Posts the request built from the order, with authorization, to an endpoint chosen by a
        /// resource string id, and returns the Cost field of the priced response.
        /// </summary>
        public async Task<decimal> GetLicenseCostAsync(LicenseOrder order, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var request = BuildUpdateRequest(order);

            cancellationToken.ThrowIfCancellationRequested();

            var response = await PostAuthorizedAsync(request, AntiDebugging.StringResources.GetString(31782), cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // The body is parsed before the status check so that, on failure, its Status text can
            // become the exception message.
            var responseData = await ReadJsonContentAsync<LicensesPricedResponse>(response, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!response.IsSuccessStatusCode)
                throw new LicenseWebException(responseData.Status ?? response.ReasonPhrase, response.StatusCode);

            return responseData.Cost;
        }

        /// <summary>
        /// Sends the registration through SendPatchAsync and returns the server's IsValid flag.
        /// </summary>
        public async Task<bool> ValidateLicenseManagerAccessAsync(string licenseId, LicensedProducts product, ProductVersion version, string serialKey, CancellationToken cancellationToken = default(CancellationToken))
        {
            LicenseValidationResult responseData;
            try
            {
                LicenseRegistration registration = new LicenseRegistration(licenseId, product, version, serialKey);

                HttpResponseMessage response = await SendPatchAsync(registration, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                responseData = await ReadJsonContentAsync<LicenseValidationResult>(response, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                if (!response.IsSuccessStatusCode)
                    throw new LicenseWebException(responseData.Status ?? response.ReasonPhrase, response.StatusCode);
            }
            catch (HttpRequestException rex)
            {
                // A transport failure has no HTTP status, so BadRequest is used as a fixed code,
                // letting callers handle network errors as LicenseWebException too.
                throw new LicenseWebException(rex.Message, HttpStatusCode.BadRequest);
            }

            // responseData is assigned on every path that reaches here, because each other path
            // throws.
            return responseData.IsValid;
        }

        public async Task<CustomerLicenseQueryResponse> GetCustomerLicenseAsync(string licenseId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The guard skips building the message string when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug(string.Format("GetCustomerLicenseAsync for licenseId '{0}'.", licenseId));
            }

            // Reads the licence by its id.
            HttpResponseMessage response = await GetAsync(licenseId, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (logger.IsDebugEnabled)
            {
                logger.Debug(string.Format("GetCustomerLicenseRequestMessageAsync for licenseId '{0}' returned {1}.", licenseId, response.StatusCode));
            }

            CustomerLicenseQueryResponse responseData = await ReadJsonContentAsync<CustomerLicenseQueryResponse>(response, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!response.IsSuccessStatusCode)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error(string.Format("GetCustomerLicenseAsync error for licenseId '{0}'; status Code {1}.", licenseId, response.StatusCode));
                }
                throw new LicenseWebException(responseData.Status ?? response.ReasonPhrase, response.StatusCode);
            }

            if (logger.IsDebugEnabled)
            {
                // The ?. counts print as empty text when a collection is null, so a missing list
                // reads differently from an empty one, which prints 0.
                logger.Debug($"GetCustomerLicenseAsync returning response for licenseId '{licenseId}'.  {responseData.Activations?.Count()} Activations; {responseData.Orders?.Count()} Orders; {responseData.Products?.Count()} Products; {responseData.Serials?.Count()} Serials");
            }

            return responseData;
        }

        /// <summary>
        /// Completes without a value, so the exception on a non-success status is its only failure
        /// signal; the ActionResponse is read just to supply that exception's text.
        /// </summary>
        public async Task DisableLicenseAsync(long orderId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = CreateLicenseIdsRequest(orderId);

            cancellationToken.ThrowIfCancellationRequested();

            var response = await SendDisableAsync(request, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var responseData = await ReadJsonContentAsync<ActionResponse>(response, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!response.IsSuccessStatusCode)
                throw new LicenseWebException(responseData.Status ?? response.ReasonPhrase, response.StatusCode);
        }
    }
}

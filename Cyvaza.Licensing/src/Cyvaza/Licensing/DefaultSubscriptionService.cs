using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// Renews licences through the licensing web portal, priced by <see cref="LicenseWebPricingService"/>.
    /// </summary>
    public sealed class DefaultSubscriptionService : ISubscriptionService
    {
        private readonly ICredentialSource credentialSource;

        public DefaultSubscriptionService(ICredentialSource credentialSource)
        {
            if (credentialSource == null)
                throw new ArgumentNullException(nameof(credentialSource));
            this.credentialSource = credentialSource;
        }

        public Task<decimal> GetRenewalCostAsync(ILicense license, TimeSpan? renewalDuration = null, CancellationToken? cancellation = null)
        {
            return new LicenseWebPricingService(credentialSource).PriceRenewalAsync(license, renewalDuration, cancellation);
        }

        /// <summary>
        /// Prices the renewal, charges it through the payment processor if one is given and has
        /// the portal renew the licence; with none, no charge is sent and the portal decides. The
        /// renewed licence text is loaded into the licence.
        /// </summary>
        public async Task<LicenseOrder> RenewAsync(ILicense license, IPaymentProcessor paymentProcessor = null, CancellationToken? cancellation = null)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            var token = cancellation ?? CancellationToken.None;
            var order = await new LicenseWebPricingService(credentialSource).CreateRenewalOrderAsync(license, null, token).ConfigureAwait(false);
            var charge = paymentProcessor?.Charge(order);
            var response = await new LicenseWebClient(credentialSource).RenewSubscriptionAsync(license, charge, token).ConfigureAwait(false);

            if (response?.Order == null)
                throw new LicenseRenewalException(response?.Status ?? "no order came back", response?.HttpStatusCode ?? HttpStatusCode.OK);

            var renewed = response.Order.Licenses?.FirstOrDefault(l => l.LicenseId == license.Id);
            if (!string.IsNullOrWhiteSpace(renewed?.LicenseText))
                license.SetLicenseTextOrSerial(renewed.LicenseText);

            return order;
        }
    }
}

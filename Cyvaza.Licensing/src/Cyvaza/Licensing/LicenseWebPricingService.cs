/*
 * Implements the pricing step of LicensePricingServiceBase by asking a LicenseWebClient, built
 * from the stored credential source, for the cost of the order.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
	using AntiDebugging;

	/// <summary>
	/// Used to access the licensing web client
	/// </summary>
	public sealed class LicenseWebPricingService : LicensePricingServiceBase
	{
		private readonly ICredentialSource _credentialSource;

		public LicenseWebPricingService(ICredentialSource credentialSource)
		{
			// A null source is rejected up front, so PriceOrder can always build a client from it.
			if (credentialSource == null) throw new ArgumentNullException(StringResources.GetString(2313));
			_credentialSource = credentialSource;
		}

		protected override async Task<decimal> PriceOrder(LicenseOrder order, CancellationToken? cancellation = null)
		{
			// A new client is created for each order, with null as its second argument.
			var client = new LicenseWebClient(_credentialSource, null);
			// A missing token becomes CancellationToken.None. ConfigureAwait(false) lets the
			// continuation run without the caller's synchronization context.
			return await client.GetLicenseCostAsync(order, cancellation ?? CancellationToken.None).ConfigureAwait(false);
		}
	}
}

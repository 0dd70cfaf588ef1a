/*
 * Builds LicenseOrder values for renewals, updates and new licences, and passes each to the
 * abstract PriceOrder, which a subclass implements to produce the price. Renewal and update
 * methods copy their order fields from an existing ILicense. New-licence requests are routed by
 * licence type through private helpers that check required inputs and look up the product's
 * highest major version in ProductRegistry. Those helpers then call a private PriceNewAsync
 * overload that sets both ends of the version range to that version. The class keeps no fields, so
 * calls share no state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
    public abstract class LicensePricingServiceBase : ILicensePricingService
    {
        /// <summary>
        /// Every pricing path ends here, and the optional cancellation token is passed through
        /// unchanged.
        /// </summary>
        protected abstract Task<decimal> PriceOrder(LicenseOrder order, CancellationToken? cancellation = null);

        /// <summary>
        /// Copies the licence's type, user count, product, features, version range and customer
        /// into a fresh order and returns only its price.
        /// </summary>
        public async Task<decimal> PriceRenewalAsync(
            ILicense license,
            TimeSpan? renewalDuration = null,
            CancellationToken? cancellation = null
        )
        {
            var order = new LicenseOrder(
                licenseType: license.LicenseType,
                userCount: license.UserCount,
                product: license.ForProduct,
                features: license.Features,
                fromVersion: license.MinVersion,
                toVersion: license.MaxVersion,
                customerNumber: license.CustomerNumber
            );

            return await PriceOrder(order, cancellation);
        }

        /// <summary>
        /// Builds the same order as PriceRenewalAsync, but stores the price in Total and returns
        /// the order itself.
        /// </summary>
        public async Task<LicenseOrder> CreateRenewalOrderAsync(
            ILicense license,
            TimeSpan? renewalDuration = null,
            CancellationToken? cancellation = null
        )
        {
            var order = new LicenseOrder(
                licenseType: license.LicenseType,
                userCount: license.UserCount,
                product: license.ForProduct,
                features: license.Features,
                fromVersion: license.MinVersion,
                toVersion: license.MaxVersion,
                customerNumber: license.CustomerNumber
            );

            order.Total = await PriceOrder(order, cancellation);
            return order;
        }

        public async Task<decimal> MonthlySubscriptionPriceAsync(
            LicensedProducts product, FeatureSet features, DateTime start, string? customerNumber = null,
            CancellationToken? cancellation = null
        )
        {
            // AddMonths keeps the day of month unless the next month is shorter, in which case it
            // uses that month's last day.
            var expiration = start.AddMonths(1);
            return await SubscriptionPriceAsync(product, features, customerNumber, expiration, cancellation);
        }

        public async Task<decimal> YearlySubscriptionPriceAsync(
            LicensedProducts product, FeatureSet features, DateTime start, string? customerNumber = null,
            CancellationToken? cancellation = null
        )
        {
            // AddYears moves a start on 29 February to 28 February in a non-leap year.
            var expiration = start.AddYears(1);
            return await SubscriptionPriceAsync(product, features, customerNumber, expiration, cancellation);
        }

        public async Task<decimal> PriceNewAsync(
            LicenseTypes type, LicensedProducts product, FeatureSet features,
            string? customerNumber = null, int? userCount = null, DateTime? expiration = null,
            CancellationToken? cancellation = null
        )
        {
            // Each case hands off to a helper that validates its own required argument, so a
            // missing user count or expiration fails there rather than here.
            switch (type)
            {
                case LicenseTypes.Online:
                // Installment shares the online path, and that path builds its order with type
                // Online, so both types get the same price.
                case LicenseTypes.Installment:
                    return await OnlinePriceAsync(userCount, product, features, customerNumber, cancellation);

                case LicenseTypes.Offline:
                    return await OfflinePriceAsync(userCount, product, features, customerNumber, cancellation);

                case LicenseTypes.Subscription:
                    // The user count argument is ignored on this path; subscriptions are priced
                    // for exactly one user.
                    return await SubscriptionPriceAsync(product, features, customerNumber, expiration,
                        cancellation);

                default:
                    // Reached by any LicenseTypes value not listed above, including integers cast
                    // to the enum.
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// Prices changing a licence to the given features and user count (its own count when none
        /// is given), keeping its type, product, version range and customer.
        /// </summary>
        public async Task<decimal> PriceUpdateAsync(
            ILicense license, FeatureSet features, int? userCount = null,
            CancellationToken? cancellation = null
        )
        {
            // Passing licenseId ties the order to the existing licence; when userCount is null,
            // the licence's own count is used.
            var order = new LicenseOrder(license.LicenseType, userCount ?? license.UserCount, license.ForProduct, features,
                license.MinVersion, license.MaxVersion, customerNumber: license.CustomerNumber, licenseId: license.Id);
            return await PriceOrder(order, cancellation);
        }

        #region Private methods

        private async Task<decimal> OnlinePriceAsync(
            int? userCount, LicensedProducts product, FeatureSet features, string? customerNumber,
            CancellationToken? cancellation = null
        )
        {
            // Throws before the registry lookup, so a missing count never reaches PriceOrder.
            if (!userCount.HasValue)
                throw new ArgumentNullException(nameof(userCount), "required");

            // The version comes from the registry, not from the caller, so new licences always
            // start at the product's highest major version.
            var maxVersion = ProductRegistry.GetHighestMajorVersionForProduct(product);

            // The positional int and the named productVersion argument make this call resolve to
            // the private overload below, not the public one.
            return await PriceNewAsync(type: LicenseTypes.Online,
                userCount.Value,
                product: product, features: features,
                productVersion: maxVersion,
                customerNumber: customerNumber, expiration: null,
                cancellation: cancellation);
        }

        private async Task<decimal> OfflinePriceAsync(
            int? userCount, LicensedProducts product, FeatureSet features, string? customerNumber,
            CancellationToken? cancellation = null
        )
        {
            if (!userCount.HasValue)
                throw new ArgumentNullException(nameof(userCount), "required");

            var maxVersion = ProductRegistry.GetHighestMajorVersionForProduct(product);

            return await PriceNewAsync(type: LicenseTypes.Offline,
                userCount.Value,
                product: product, features: features,
                productVersion: maxVersion,
                customerNumber: customerNumber, expiration: null,
                cancellation: cancellation);
        }

        private async Task<decimal> SubscriptionPriceAsync(
            LicensedProducts product, FeatureSet features, string? customerNumber,
            DateTime? expiration,
            CancellationToken? cancellation = null
        )
        {
            // Monthly and yearly pricing always supply an expiration; a null here can only come
            // from PriceNewAsync with type Subscription.
            if (!expiration.HasValue)
                throw new ArgumentNullException(nameof(expiration), "required");

            var maxVersion = ProductRegistry.GetHighestMajorVersionForProduct(product);

            // The user count is fixed at 1 here, whatever the caller supplied.
            return await PriceNewAsync(type: LicenseTypes.Subscription, 1,
                product: product, features: features,
                productVersion: maxVersion,
                customerNumber: customerNumber, expiration: expiration.Value,
                cancellation: cancellation);
        }

        private async Task<decimal> PriceNewAsync(
            LicenseTypes type, int userCount, LicensedProducts product, FeatureSet features,
            Version productVersion, string? customerNumber,
            DateTime? expiration,
            CancellationToken? cancellation = null
        )
        {
            // The same version is used as both lower and upper bound, so the order covers a single
            // major version; expiration is null on the online and offline paths.
            var order = new LicenseOrder(type, userCount, product, features, productVersion, productVersion,
                expiration, customerNumber);
            return await PriceOrder(order, cancellation);
        }

        #endregion
    }
}

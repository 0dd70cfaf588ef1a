using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Licensing
{
    /// <summary>
    /// An implementation of <see cref="IPaymentProcessor"/> that just accepts transactions.
    /// For testing purposes only.
    /// </summary>
    public class NullPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Returns the singleton instance of this payment processor.
        /// </summary>
        public static readonly NullPaymentProcessor Instance = new NullPaymentProcessor();

        /// <summary>
        /// The name of the processor.
        /// </summary>
        public string ProcessorName { get { return @"None"; } }

        /// <summary>
        /// The payment method associated with this processor.
        /// </summary>
        public string PaymentMethod { get { return @"None"; } }
        
        /// <summary>
        /// Authorizes the specified order.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <returns></returns>
        public Transaction Authorize(LicenseOrder order)
        {
            // Every call succeeds with fresh random ids, the current time and the order total, and
            // no money moves.
            return new Transaction(
                TransactionType.Authorization,
                new ProcessorTransactionId(Guid.NewGuid().ToString()),
                order.ReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                PaymentMethod,
                order.Notes,
                ProcessorName,
                @"SUCCESS",
                null
                );
        }

        /// <summary>
        /// Charges the specified order.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="approval">The approval transaction.</param>
        /// <returns></returns>
        public Transaction Charge(LicenseOrder order, Transaction approval = null)
        {
            // approval is ignored; the result differs from an authorization only in its type.
            return new Transaction(
                TransactionType.Charge,
                new ProcessorTransactionId(Guid.NewGuid().ToString()),
                order.ReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                PaymentMethod,
                order.Notes,
                ProcessorName,
                @"SUCCESS",
                null
                );
        }

        /// <summary>
        /// Refunds the specified transaction.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <param name="order">The order.</param>
        /// <returns></returns>
        public Transaction Refund(Transaction transaction, LicenseOrder order)
        {
            // The reference number comes from transaction, but the amount and notes come from
            // order, so both must be non-null.
            return new Transaction(
                TransactionType.Refund,
                new ProcessorTransactionId(Guid.NewGuid().ToString()),
                transaction.OrderReferenceNumber,
                Guid.NewGuid().ToString(),
                DateTimeOffset.Now,
                order.Total,
                PaymentMethod,
                order.Notes,
                ProcessorName,
                @"SUCCESS",
                null
                );
        }

        /// <summary>
        /// Lookups the order by specified details.
        /// </summary>
        /// <param name="processorTransactionId">The processor transaction identifier.</param>
        /// <returns></returns>
        public Transaction Lookup(string processorTransactionId)
        {
            // Always null, because no transactions are recorded.
            return null;
        }

        /// <summary>
        /// Lookups up orders by date.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns></returns>
        public IEnumerable<Transaction> LookupTransactions(DateTimeOffset start, DateTimeOffset? end)
        {
            // Always empty for any range, including a null end.
            return Enumerable.Empty<Transaction>();
        }

        /// <summary>
        /// Applicable only to subscription purchases.  Gets 
        /// the status on a given subscription purchase transaction.
        /// </summary>
        /// <param name="subscriptionPurchase">The subscription purchase transaction.</param>
        /// <returns></returns>
        public SubscriptionStatus GetSubscriptionStatus(Transaction subscriptionPurchase)
        {
            // Always Unknown, because this processor keeps no subscription state.
            return SubscriptionStatus.Unknown;
        }
    }
}

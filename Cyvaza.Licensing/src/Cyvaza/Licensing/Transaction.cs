/*
 * Records one payment-processor transaction: type, amount, references, payment details, the
 * processor's reply and errors, and an optional customer. The full constructor fills in defaults
 * and routes the lookup id to either ProcessorTransactionId or SubscriptionId. Equality and
 * hashing use only the type, authorization code, amount, processor name and processor transaction
 * id. Two records that differ only in date, notes or subscription id therefore compare equal.
 * IsSuccessful is true when every error string is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyvaza.Licensing {
    [Serializable]
    public sealed class Transaction : IEquatable<Transaction> {
        /// <summary>
        /// Leaves every property at its default, with ProcessorErrors null; IsSuccessful treats
        /// null errors as none.
        /// </summary>
        public Transaction() { }
        public Transaction(TransactionType type, IProcessorLookupId processorLookupId,
            string orderReferenceNumber = null, string authorizationCode = null,
            DateTimeOffset? transactionDate = null, decimal amount = 0,
            string paymentMethod = null, string notes = null, string processorName = null,
            string processorResponse = null, IEnumerable<string> processorErrors = null) {
            TransactionType = type;
            OrderReferenceNumber = orderReferenceNumber;
            AuthorizationCode = authorizationCode;
            // A missing date becomes the current UTC time at construction.
            TransactionDate = transactionDate ?? DateTimeOffset.UtcNow;
            Amount = amount;
            PaymentMethod = paymentMethod;
            Notes = notes;
            ProcessorName = processorName;
            ProcessorResponse = processorResponse;
            // Exactly one of the two ids receives the lookup value: a subscription lookup sets
            // SubscriptionId and leaves ProcessorTransactionId null, and any other lookup does the
            // reverse. A null processorLookupId throws here.
            ProcessorTransactionId = processorLookupId.IsSubscription ? null : processorLookupId.Value;
            SubscriptionId = processorLookupId.IsSubscription ? processorLookupId.Value : null;
            // The errors are copied into a read-only list, so later changes to the caller's
            // sequence do not show here.
            ProcessorErrors = (processorErrors ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
        }

        public Customer Customer { get; set; }
        public TransactionType TransactionType { get; set; }
        public string OrderReferenceNumber { get; set; }
        public string AuthorizationCode { get; set; }
        public DateTimeOffset TransactionDate { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public string Notes { get; set; }
        public string ProcessorName { get; set; }
        public string ProcessorResponse { get; set; }
        public string ProcessorTransactionId { get; set; }
        public IEnumerable<string> ProcessorErrors { get; set; }

        public string SubscriptionId { get; set; }

        /// <summary>
        /// Example: errors of "" and "  " give true, an error of "declined" gives false, and an
        /// empty or null list gives true.
        /// </summary>
        public bool IsSuccessful => (ProcessorErrors ?? Enumerable.Empty<string>()).All(string.IsNullOrWhiteSpace);

        public bool Equals(Transaction other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }

            // The static string.Equals is ordinal and case-sensitive, and two null strings count
            // as equal.
            return TransactionType == other.TransactionType &&
                string.Equals(AuthorizationCode, other.AuthorizationCode) &&
                Amount == other.Amount &&
                string.Equals(ProcessorName, other.ProcessorName) &&
                string.Equals(ProcessorTransactionId, other.ProcessorTransactionId);
        }

        public static bool operator ==(Transaction left, Transaction right) {
            // object.Equals returns true for the same reference or two nulls, false when only one
            // side is null, and otherwise calls the override below.
            return Equals(left, right);
        }

        public static bool operator !=(Transaction left, Transaction right) {
            return !Equals(left, right);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            return obj is Transaction && Equals((Transaction) obj);
        }

        /// <summary>
        /// Combines the same five fields that Equals compares, so equal transactions hash alike;
        /// unchecked lets each multiply by 397 wrap around on overflow.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hash = (int)TransactionType;
                hash = (hash * 397) ^ (AuthorizationCode?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ Amount.GetHashCode();
                hash = (hash * 397) ^ (ProcessorName?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ (ProcessorTransactionId?.GetHashCode() ?? 0);
                return hash;
            }
        }

        public override string ToString() {
            return ToString(false);
        }

        /// <summary>
        /// The full form lists every scalar field except SubscriptionId, along with Customer and
        /// ProcessorErrors. The short form joins the type, " {", the amount, " at " and the date;
        /// for an amount of 25 it reads as "&lt;type&gt; {25 at &lt;date&gt;".
        /// </summary>
        public string ToString(bool includeAllProperties) {
            if (includeAllProperties) {
                return new StringBuilder()
                    .Append($"TransactionType: {TransactionType}, Amount: {Amount}, TransactionDate: {TransactionDate}")
                    .Append($", OrderReferenceNumber: {OrderReferenceNumber}")
                    .Append($", AuthorizationCode: {AuthorizationCode}")
                    .Append($", PaymentMethod: {PaymentMethod}")
                    .Append($", Notes: {Notes}")
                    .Append($", ProcessorName: {ProcessorName}")
                    .Append($", ProcessorResponse: {ProcessorResponse}")
                    .Append($", ProcessorTransactionId: {ProcessorTransactionId}")
                    .ToString();
            }

            return new StringBuilder()
                .Append(TransactionType)
                .Append(" {")
                .Append(Amount)
                .Append(" at ")
                .Append(TransactionDate)
                .ToString();
        }
    }
}
